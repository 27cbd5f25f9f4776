namespace Velvarel.Core.Serialization
{
    // Information about a list: its element type and count.
    public struct ModelList
    {
        /// <summary>
        /// Type applies to all Count elements, because elements carry no type tag of their own.
        /// </summary>
        public ModelList(int count, ModelType type)
            : this()
        {
            this.Count = count;
            this.Type = type;
        }

        public int Count { get; set; }
        public ModelType Type { get; set; }
    }
}
