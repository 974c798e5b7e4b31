namespace CommUtils
{
    /// <summary>
    /// Types of the variables the drive returns over HMI; the numbers are those of IEC61131Types.
    /// </summary>
    public enum IECDataTypes
    {
        /// <summary>
        /// The values must stay equal to IEC61131Types, so that an int cast of a member is a valid
        /// IECTypeConverter type code.
        /// </summary>
        BOOL = IEC61131Types.t_bool,
        SINT = IEC61131Types.t_sint,
        INT = IEC61131Types.t_int,
        DINT = IEC61131Types.t_dint,
        USINT = IEC61131Types.t_usint,
        UINT = IEC61131Types.t_uint,
        UDINT = IEC61131Types.t_udint,
        REAL = IEC61131Types.t_real,
        STRING = IEC61131Types.t_string
    }
}
