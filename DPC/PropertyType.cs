using CommUtils;

namespace DPC
{
    /// <summary>
    /// Type codes of properties, as stored in the property headers in memory. The numbers are those of
    /// CommUtils.IEC61131Types, because Property hands them to CommUtils.IECTypeConverter and BatchParser
    /// names them with it.
    /// </summary>
    public enum PropertyType
    {
        /// <summary>
        /// Each member takes its number from IEC61131Types, so a cast hands the code straight to
        /// the converter. Renumbering a member here breaks that match.
        /// </summary>
        PT_BINARY = IEC61131Types.t_binary,
        PT_INT8 = IEC61131Types.t_sint,
        PT_INT16 = IEC61131Types.t_int,
        PT_INT32 = IEC61131Types.t_dint,
        PT_UINT8 = IEC61131Types.t_usint,
        PT_UINT16 = IEC61131Types.t_uint,
        PT_UINT32 = IEC61131Types.t_udint,
        PT_FLOAT = IEC61131Types.t_real,
        PT_STR_ASCII_FIXED_LEN = IEC61131Types.t_string,
        /// <summary>Zero-terminated short string (Property treats it so, whatever the name).</summary>
        PT_UINT24 = IEC61131Types.t_short_string,
        PT_SCALED = IEC61131Types.t_scaled,
        PT_TIME = IEC61131Types.t_time,
        PT_UUID = IEC61131Types.t_uuid,
        PT_DATE_TIME = IEC61131Types.t_date_time,
        PT_IP_ADDRESS = IEC61131Types.t_ip_address,
        PT_UINT8_ARRAY = IEC61131Types.t_byte_arr,
        PT_UINT16_ARRAY = IEC61131Types.t_word_arr,
        PT_INT8_ARRAY = IEC61131Types.t_sint_arr,
        PT_INT16_ARRAY = IEC61131Types.t_int_arr,
        PT_INT32_ARRAY = IEC61131Types.t_dint_arr,
        PT_LIST = IEC61131Types.t_list,
        PT_PREMT_LIST = IEC61131Types.t_list_prot,
        PT_END_OF_LIST = IEC61131Types.t_list_end,
        /// <summary>
        /// PT_NONE is also the IEC61131Types code, so an untyped header reads back as the library's
        /// none type.
        /// </summary>
        PT_NONE = IEC61131Types.t_none
    }
}
