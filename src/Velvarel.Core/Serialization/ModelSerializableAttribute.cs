using System;

namespace Velvarel.Core.Serialization
{
    /// <summary>
    /// Indicates that the object can be serialized using the IModelSerializer interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = true)]
    public class ModelSerializableAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelSerializableAttribute"/> class.
        /// </summary>
        public ModelSerializableAttribute()
        {
        }
    }
}
