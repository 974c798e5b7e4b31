namespace CommUtils
{
    /// <summary>
    /// The one numbering of data types: DPC property types, script command parameter types
    /// and HMI variable types all take their codes from here.
    /// </summary>
    public enum IEC61131Types
    {
        /// <summary>
        /// Codes are handled as ints, and IECTypeConverter indexes its name table with them, so
        /// existing values must not change. Codes 15-19 and 29 are unused.
        /// </summary>
        t_binary = 0,        // raw bytes
        t_bool = 1,
        t_sint = 2,          // 8-bit signed
        t_int = 3,           // 16-bit signed
        t_dint = 4,          // 32-bit signed
        t_usint = 5,         // 8-bit unsigned
        t_uint = 6,          // 16-bit unsigned
        t_udint = 7,         // 32-bit unsigned
        t_real = 8,          // 32-bit float
        t_string = 9,        // fixed length ASCII string
        t_wstring = 10,      // zero-terminated string
        t_short_string = 11, // zero-terminated short string
        t_scaled = 12,       // value * 10^4 as 32-bit signed
        t_time = 13,         // Unix time as 32-bit unsigned
        t_uuid = 14,         // 16 bytes
        /// <summary>
        /// Array types: IECTypeConverter.GetSubType gives their element type.
        /// </summary>
        t_date_time = 20,    // array of 16-bit unsigned
        t_ip_address = 21,   // array of bytes
        t_bool_arr = 22,
        t_byte_arr = 23,
        t_word_arr = 24,
        t_dword_arr = 25,
        t_sint_arr = 26,
        t_int_arr = 27,
        t_dint_arr = 28,
        t_list = 30,
        t_list_prot = 31,
        t_list_end = 32,
        t_none = 33
    }
}
