using CommUtils;

namespace CommInterfaces
{
    /// <summary>
    /// Type codes of script command parameters; the numbers are those of CommUtils.IEC61131Types.
    /// </summary>
    public enum IEC1131Types
    {
        /// <summary>
        /// The values match IEC61131Types, so a cast between the two enums keeps the type: binary
        /// 0, bool 1, wstring 10.
        /// </summary>
        ARRAY_OF_BYTES = IEC61131Types.t_binary,
        BIT = IEC61131Types.t_bool,
        WSTRING = IEC61131Types.t_wstring
    }
}
