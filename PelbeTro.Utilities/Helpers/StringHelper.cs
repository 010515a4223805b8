using System;

namespace PelbeTro.Utilities.Helpers
{
    /// <summary>
    /// String helpers.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Splits <paramref name="text"/> around each <paramref name="separator"/>, leaving out the
        /// empty parts: "db://" gives { "db" } and "db://a/b" gives { "db", "a/b" }.
        /// </summary>
        public static string[] Split(string text, string separator)
        {
            return text.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
