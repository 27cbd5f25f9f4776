namespace Velvarel.Core.Serialization
{
    /// <summary>
    /// The type of a serialized value, written ahead of fields, list elements and map entries.
    /// Several names stand for the same type; the serializers use them interchangeably.
    /// </summary>
    public enum ModelType : byte
    {
        /// <summary>
        /// These numbers are written to the stream, so existing values must not change. Aliases
        /// share a value, so ToString may print any of the aliases. Stop ends a struct's field
        /// list.
        /// </summary>
        Stop = 0,
        End = Stop,
        Boolean = 1,
        Byte = 2,
        UInt8 = Byte,
        I8 = Byte,
        SByte = 3,
        Int16 = 4,
        UInt16 = 5,
        Int32 = 6,
        I32 = Int32,
        UInt32 = 7,
        Int64 = 8,
        I64 = Int64,
        UInt64 = 9,
        Single = 10,
        Double = 11,
        Decimal = 12,
        Char = 13,
        String = 14,
        Bytes = 15,
        ByteArray = Bytes,
        DateTime = 16,
        Date = DateTime,
        Guid = 17,
        IPEndPoint = 18,
        Struct = 19,
        STRUCT = Struct,
        Object = Struct,
        Id = Struct,
        OverlayId = Struct,
        List = 20,
        Collection = 21,
        Map = 22,
        Dictionary = Map
    }
}
