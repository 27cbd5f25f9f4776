namespace Velvarel.Core.Serialization
{
    /// <summary>
    /// A model that reads and writes itself.
    /// </summary>
    public interface IModelSerializable
    {
        /// <summary>
        /// Read fills this existing instance and must consume exactly what Write produced, or later
        /// values in the stream are misread.
        /// </summary>
        void Read(ModelReader reader);

        void Write(ModelWriter writer);
    }
}
