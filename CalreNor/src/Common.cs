/*
 * Declares an empty class Common with only a parameterless constructor.
 */
namespace CalreNor
{
    public class Common
    {
        public Common() { }
    }
}
