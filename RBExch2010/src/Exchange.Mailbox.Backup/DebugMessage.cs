/*
 * Formats a trace line tagged with its TraceType, writes it to the trace listeners and returns it
 * as a message for the session's list.
 */
using System;

namespace Exchange.Mailbox.Backup
{
    public enum TraceType
    {
        Error,
        Debug,
        Session
    }

    /// <summary>One line of the session's message list.</summary>
    public class DebugMessage
    {
        public string Message { get; private set; }

        public static DebugMessage Trace(TraceType traceType, string message)
        {
            DebugMessage msg = new DebugMessage();
            // Trace(TraceType.Error, "x") gives "[Error] x" followed by a line break.
            msg.Message = "[" + traceType.ToString() + "] " + message + Environment.NewLine;
            System.Diagnostics.Trace.Write(msg.Message);
            return msg;
        }
    }
}
