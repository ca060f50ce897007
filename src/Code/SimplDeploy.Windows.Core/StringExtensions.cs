/*
 * String helpers: HasValue is false for null, empty or whitespace text. RemoveLeft("abcdef", 2)
 * gives "cdef" and RemoveRight("abcdef", 2) gives "abcd"; a count above the length throws
 * ArgumentOutOfRangeException.
 */
namespace SimplDeploy
{
    public static class StringExtensions
    {
        public static bool HasValue(this string str)
        {
            return !string.IsNullOrWhiteSpace(str);
        }

        public static string RemoveLeft(this string str, int count)
        {
            return str.Substring(count);
        }

        public static string RemoveRight(this string str, int count)
        {
            return str.Substring(0, str.Length - count);
        }
    }
}
