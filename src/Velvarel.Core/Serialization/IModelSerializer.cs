namespace Velvarel.Core.Serialization
{
    /// <summary>
    /// Reads and writes instances of one model type.
    /// </summary>
    public interface IModelSerializer
    {
        /// <summary>
        /// Deserialize fills an instance the caller already created instead of returning a new one.
        /// </summary>
        void Deserialize(ModelReader reader, object instance);

        void Serialize(ModelWriter writer, object instance);
    }
}
