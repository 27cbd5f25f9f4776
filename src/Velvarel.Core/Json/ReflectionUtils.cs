using System;

namespace Velvarel.Core.Json
{
    /// <summary>
    /// Type checks used by the JSON converters.
    /// </summary>
    public static class ReflectionUtils
    {
        /// <summary>
        /// Whether a value of the type can be null: a reference type or a <see cref="Nullable{T}"/>.
        /// </summary>
        public static bool IsNullableType(Type type)
        {
            // Example: string gives true, int gives false, int? gives true.
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        }
    }
}
