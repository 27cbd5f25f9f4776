namespace Velvarel.Core.Serialization
{
    // Information about a dictionary: its key and value types and count.
    public struct ModelDictionary
    {
        /// <summary>
        /// Key and Value give the type of every key and every value; Count is the number of
        /// entries.
        /// </summary>
        public ModelDictionary(int count, ModelType key, ModelType value)
            : this()
        {
            this.Count = count;
            this.Key = key;
            this.Value = value;
        }

        public int Count { get; set; }
        public ModelType Key { get; set; }
        public ModelType Value { get; set; }
    }
}
