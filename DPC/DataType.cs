using System;

namespace DPC
{
    /// <summary>
    /// Property type codes as DPCConnector compares them with Property.Type (UInt16, so constants rather than an enum).
    /// </summary>
    public static class DataType
    {
        /// <summary>
        /// Both list types hold child properties instead of data. Their length is the header plus
        /// the sum of the children's lengths.
        /// </summary>
        public const UInt16 DATATYPE_LIST = (UInt16)PropertyType.PT_LIST;
        public const UInt16 DATATYPE_PROTECTED_LIST = (UInt16)PropertyType.PT_PREMT_LIST;
        /// <summary>
        /// End-of-list is a header-only child with ID 0xFFFF that closes a list (see
        /// EndOfListProperty).
        /// </summary>
        public const UInt16 DATATYPE_END_OF_LIST = (UInt16)PropertyType.PT_END_OF_LIST;

        /// <summary>An erased property is a "none" property: searches skip it.</summary>
        public const UInt16 DATATYPE_ERASED = (UInt16)PropertyType.PT_NONE;

        /// <summary>16 bytes, written from the text of a Guid.</summary>
        public const UInt16 DATATYPE_UUID = (UInt16)PropertyType.PT_UUID;

        /// <summary>The type "matches" conditions test: the zero-terminated short string.</summary>
        public const UInt16 DATATYPE_STRING = (UInt16)PropertyType.PT_UINT24;
    }
}
