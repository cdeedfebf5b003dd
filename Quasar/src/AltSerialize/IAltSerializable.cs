namespace AltSerialize
{
    /// <summary>
    /// Implemented by types that write and read their own state instead of relying on reflection.
    /// </summary>
    public interface IAltSerializable
    {
        /// <summary>
        /// Deserialize must read fields in exactly the order Serialize wrote them.
        /// </summary>
        void Serialize(AltSerializer serializer);
        void Deserialize(AltSerializer deserializer);
    }

    // This is a OR bit mask of the available flags.
    //
    // Bits chosen carefully just for simple printing
    //
    [System.Flags]
    public enum SerializeFlags
    {
        None = 0,
        SerializeMetaData = 1,
        SerializationCache = 2,

        /// <summary>
        /// Not part of All, so properties are serialized only when this flag is requested
        /// explicitly.
        /// </summary>
        SerializeProperties = 16,

        // default serialization of fields only
        All = None | SerializeMetaData | SerializationCache
    }

    /// <summary>
    /// Stored as one byte per serialized object. Array uses the top bit, so Invalid (255) can never
    /// appear as a valid combination.
    /// </summary>
    [System.Flags]
    internal enum SerializedObjectFlags : byte
    {
        None = 0,
        IsNull = 1,
        SetCache = 2,
        CachedItem = 4,
        PropertyName = 8,
        FieldName = 16,
        Type = 32,
        SystemType = 64,
        Array = 128,
        Invalid = 255
    };

}
