/*
 * Parses an enum member from its string form, returning the enum's default value for null or empty
 * input.
 */
using Velvarel.Core.Threading;
using System;
using System.Diagnostics.Contracts;

namespace Velvarel.Core
{
    public static class StringExtensions
    {
        public static T ToEnum<T>(this string value) where T : struct
        {
            if (string.IsNullOrEmpty(value))
                return default(T);

            return (T)Enum.Parse(typeof(T), value);
        }
    }
}
