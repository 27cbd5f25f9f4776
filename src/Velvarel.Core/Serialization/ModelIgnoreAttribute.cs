using System;

namespace Velvarel.Core.Serialization
{
    /// <summary>
    /// Indicates that the field or property should be ignored while serializing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public class ModelIgnoreAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelIgnoreAttribute"/> class.
        /// </summary>
        public ModelIgnoreAttribute()
        {
        }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public short Id { get; set; }
    }
}
