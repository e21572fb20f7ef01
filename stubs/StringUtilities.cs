// Stand-in for AutoMate's utility library (AutoMate.Utilities.v10): string helpers.
using System;

namespace AutoMate.Utilities.v10
{
    public static class StringUtilities
    {
        /// <summary>
        ///     Parses the name of an enum value, ignoring case; the fallback when the text names none.
        /// </summary>
        public static T StringToEnum<T>(string value, T fallback) where T : struct
        {
            return Enum.TryParse(value, true, out T result) && Enum.IsDefined(typeof(T), result) ? result : fallback;
        }
    }
}
