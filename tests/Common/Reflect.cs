/*
 * Reads private fields or properties and calls private methods of the forms under test, so a test
 * can play a form's events without showing it.
 */
using System.Reflection;

namespace Tests
{
    /// <summary>Reaches the private controls and handlers of the product's forms, as the form's own events do.</summary>
    public static class Reflect
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object target, string name)
        {
            var type = target.GetType();
            // Walks the base types because a non-public field declared on a base class is not
            // returned by GetField on the derived type.
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, All);
                if (f != null) return (T)f.GetValue(f.IsStatic ? null : target);
            }
            return (T)type.GetProperty(name, All).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // Rethrows the inner exception so Assert.Throws in a test sees the handler's own
            // exception type, not TargetInvocationException.
            try { return target.GetType().GetMethod(name, All).Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Passes the form itself as sender and EventArgs.Empty, the usual signature of a WinForms
        /// event handler.
        /// </summary>
        public static object Raise(object target, string handler) => Call(target, handler, target, System.EventArgs.Empty);
    }
}
