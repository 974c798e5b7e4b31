/*
 * Converts values of the IEC61131Types codes between text and bytes in BitConverter order, and
 * maps type codes to sizes, element types and names. The text-to-bytes ConvertToType parses with
 * the invariant culture and turns every parse error or overflow into false. ValidateValue wraps
 * that conversion to build an error text from GetIECName. The bytes-to-text ConvertToType uses
 * GetIECSize to pad or cut fixed-size values before reading them. The Names table is indexed by
 * type code and is shared by GetIECName and GetIECNumber.
 */
using System;
using System.Globalization;
using System.Text;

namespace CommUtils
{
    /// <summary>
    /// Converts values between their text form and their bytes (little-endian) for the
    /// types of IEC61131Types, and gives the sizes, element types and XML names of the types.
    /// </summary>
    [Serializable]
    public class IECTypeConverter
    {
        /// <summary>
        /// The invariant culture makes "1.5" parse and print the same under every user locale; a
        /// culture with a decimal comma would otherwise misread it.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>Converts a value given as text to its bytes; false when the text does not fit the type.</summary>
        public bool ConvertToType(string value, int iecType, ref byte[] result)
        {
            try
            {
                // Each case either sets result and returns true, or returns false and leaves
                // result as it was.
                switch ((IEC61131Types)iecType)
                {
                    case IEC61131Types.t_bool:
                        // Accepts 0, 1, true and false in any case, with surrounding spaces: "
                        // TRUE " gives {1}.
                        string flag = value.Trim().ToLowerInvariant();
                        if (flag != "0" && flag != "1" && flag != "true" && flag != "false")
                            return false;
                        result = new byte[] { (byte)(flag == "1" || flag == "true" ? 1 : 0) };
                        return true;
                    case IEC61131Types.t_sint:
                        // The value is parsed as sbyte and then cast, so "-1" gives 0xFF, while
                        // "200" overflows and ends in the catch as false.
                        result = new byte[] { (byte)sbyte.Parse(value, NumberStyles.Integer, Invariant) };
                        return true;
                    case IEC61131Types.t_usint:
                        result = new byte[] { byte.Parse(value, NumberStyles.Integer, Invariant) };
                        return true;
                    case IEC61131Types.t_int:
                        // For example, "258" gives {0x02, 0x01}.
                        result = BitConverter.GetBytes(short.Parse(value, NumberStyles.Integer, Invariant));
                        return true;
                    case IEC61131Types.t_uint:
                        result = BitConverter.GetBytes(ushort.Parse(value, NumberStyles.Integer, Invariant));
                        return true;
                    case IEC61131Types.t_dint:
                        result = BitConverter.GetBytes(int.Parse(value, NumberStyles.Integer, Invariant));
                        return true;
                    case IEC61131Types.t_udint:
                        result = BitConverter.GetBytes(uint.Parse(value, NumberStyles.Integer, Invariant));
                        return true;
                    case IEC61131Types.t_scaled:
                        // A decimal text is rounded to a whole number without scaling: "12.7" is
                        // stored as 13. Under checked, a value outside the int range throws and so
                        // returns false.
                        result = BitConverter.GetBytes(checked((int)ParseWhole(value)));
                        return true;
                    case IEC61131Types.t_time:
                        // A negative value, or one above uint.MaxValue, throws under checked and
                        // so returns false.
                        result = BitConverter.GetBytes(checked((uint)ParseWhole(value)));
                        return true;
                    case IEC61131Types.t_real:
                        result = BitConverter.GetBytes(float.Parse(value, NumberStyles.Float, Invariant));
                        return true;
                    case IEC61131Types.t_string:
                    case IEC61131Types.t_wstring:
                    case IEC61131Types.t_short_string:
                        // Each character becomes one byte, and no terminating zero is appended.
                        result = Encoding.GetEncoding("iso-8859-1").GetBytes(value);
                        return true;
                    case IEC61131Types.t_binary:
                        // The text holds two hex digits per byte, so an odd length cannot form
                        // whole bytes. "0A1F" gives {0x0A, 0x1F}, an empty text gives an empty
                        // array, and a non-hex digit throws and returns false.
                        if (value.Length % 2 != 0)
                            return false;
                        result = new byte[value.Length / 2];
                        for (int i = 0; i < result.Length; i++)
                            result[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber, Invariant);
                        return true;
                    case IEC61131Types.t_uuid:
                        // The Guid byte layout written here is the same one that new Guid(byte[])
                        // reads back in the other overload.
                        result = new Guid(value).ToByteArray();
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                // Covers a null value as well as every format and overflow error.
                return false;
            }
        }

        /// <summary>Converts the bytes of a value to its text; false when the bytes do not fit the type.</summary>
        public bool ConvertToType(byte[] data, int iecType, ref string result)
        {
            try
            {
                IEC61131Types type = (IEC61131Types)iecType;
                // Strings, binary data and arrays have size 0 and are read as given.
                int size = GetIECSize(iecType);
                byte[] bytes = data;
                if (size > 0)
                {
                    // Numbers shorter than their type are filled up with zeros.
                    bytes = new byte[Math.Max(size, 8)];
                    // Only the first size bytes are taken, so longer data is cut: {0x01, 0x02,
                    // 0x03} read as t_int gives 513.
                    Array.Copy(data, bytes, Math.Min(data.Length, size));
                }

                switch (type)
                {
                    case IEC61131Types.t_bool:
                        // Any nonzero byte reads as "1".
                        result = bytes[0] != 0 ? "1" : "0";
                        return true;
                    case IEC61131Types.t_sint:
                        result = ((sbyte)bytes[0]).ToString(Invariant);
                        return true;
                    case IEC61131Types.t_usint:
                        result = bytes[0].ToString(Invariant);
                        return true;
                    case IEC61131Types.t_int:
                        result = BitConverter.ToInt16(bytes, 0).ToString(Invariant);
                        return true;
                    case IEC61131Types.t_uint:
                        result = BitConverter.ToUInt16(bytes, 0).ToString(Invariant);
                        return true;
                    case IEC61131Types.t_dint:
                    case IEC61131Types.t_scaled:
                        // A scaled value is read back as the whole stored int, mirroring the
                        // unscaled write above.
                        result = BitConverter.ToInt32(bytes, 0).ToString(Invariant);
                        return true;
                    case IEC61131Types.t_udint:
                    case IEC61131Types.t_time:
                        result = BitConverter.ToUInt32(bytes, 0).ToString(Invariant);
                        return true;
                    case IEC61131Types.t_real:
                        // The "R" format gives text that parses back to the same float.
                        result = BitConverter.ToSingle(bytes, 0).ToString("R", Invariant);
                        return true;
                    case IEC61131Types.t_string:
                    case IEC61131Types.t_wstring:
                    case IEC61131Types.t_short_string:
                        // The text ends at the first zero byte, or at the end of the data if there
                        // is none: {0x41, 0x42, 0, 0x43} gives "AB".
                        int length = Array.IndexOf(bytes, (byte)0);
                        result = Encoding.GetEncoding("iso-8859-1").GetString(bytes, 0, length < 0 ? bytes.Length : length);
                        return true;
                    case IEC61131Types.t_binary:
                        StringBuilder hex = new StringBuilder();
                        foreach (byte b in bytes)
                            hex.Append(b.ToString("X2"));
                        result = hex.ToString();
                        return true;
                    case IEC61131Types.t_uuid:
                        byte[] guid = new byte[16];
                        // GetIECSize pads the buffer to 16 bytes, so shorter data yields a GUID
                        // whose trailing bytes are zero.
                        Array.Copy(bytes, guid, Math.Min(bytes.Length, 16));
                        result = new Guid(guid).ToString();
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Checks that value fits the type; result receives the converted bytes.</summary>
        public bool ValidateValue(int iecType, string value, ref object result, out string error)
        {
            byte[] bytes = null;
            // A null value is rejected before conversion; the error quotes the value and names the
            // type.
            if (value == null || !ConvertToType(value, iecType, ref bytes))
            {
                error = "'" + value + "' is not a valid " + GetIECName(iecType) + " value.";
                return false;
            }
            // The converted bytes are handed back boxed as object.
            result = bytes;
            error = string.Empty;
            return true;
        }

        /// <summary>Size in bytes of one value of the type; 0 for types of no fixed size.</summary>
        public int GetIECSize(int iecType)
        {
            switch ((IEC61131Types)iecType)
            {
                case IEC61131Types.t_bool:
                case IEC61131Types.t_sint:
                case IEC61131Types.t_usint:
                    return 1;
                case IEC61131Types.t_int:
                case IEC61131Types.t_uint:
                    return 2;
                case IEC61131Types.t_dint:
                case IEC61131Types.t_udint:
                case IEC61131Types.t_real:
                case IEC61131Types.t_scaled:
                case IEC61131Types.t_time:
                    return 4;
                case IEC61131Types.t_uuid:
                    return 16;
                default:
                    // Strings, binary data, arrays, lists and unknown codes all return 0, which
                    // makes the bytes-to-text conversion take the data unchanged.
                    return 0;
            }
        }

        /// <summary>Element type of an array type; the type itself for any other.</summary>
        public int GetSubType(int arrayIecType)
        {
            switch ((IEC61131Types)arrayIecType)
            {
                case IEC61131Types.t_bool_arr: return (int)IEC61131Types.t_bool;
                case IEC61131Types.t_byte_arr:
                case IEC61131Types.t_ip_address: return (int)IEC61131Types.t_usint;
                case IEC61131Types.t_word_arr:
                case IEC61131Types.t_date_time: return (int)IEC61131Types.t_uint;
                case IEC61131Types.t_dword_arr: return (int)IEC61131Types.t_udint;
                case IEC61131Types.t_sint_arr: return (int)IEC61131Types.t_sint;
                case IEC61131Types.t_int_arr: return (int)IEC61131Types.t_int;
                case IEC61131Types.t_dint_arr: return (int)IEC61131Types.t_dint;
                // For example, t_ip_address gives t_usint and t_date_time gives t_uint. Non-array
                // codes are returned unchanged.
                default: return arrayIecType;
            }
        }

        /// <summary>
        /// Entry i names type code i. The null entries mark the unused codes 15 to 19 and 29, and
        /// the table has 34 entries.
        /// </summary>
        private static readonly string[] Names =
        {
            "Binary", "Bool", "SInt", "Int", "DInt", "USInt", "UInt", "UDInt", "Real", "String",
            "WString", "ShortString", "Scaled", "Time", "Uuid", null, null, null, null, null,
            "DateTime", "IPAddress", "BoolArray", "ByteArray", "WordArray", "DWordArray", "SIntArray", "IntArray", "DIntArray", null,
            "List", "ProtectedList", "EndOfList", "None"
        };

        /// <summary>Name of the type as an element of DPC batch files.</summary>
        public string GetIECName(int iecType)
        {
            // A code with no name gets a generated one: 17 gives "Unknown17" and -1 gives
            // "Unknown-1".
            if (iecType < 0 || iecType >= Names.Length || Names[iecType] == null)
                return "Unknown" + iecType.ToString(Invariant);
            return Names[iecType];
        }

        /// <summary>Type of a name given by GetIECName; -1 for an unknown name.</summary>
        public int GetIECNumber(string iecName)
        {
            // The match is exact and case-sensitive, so "bool" is not found and gives -1.
            return Array.IndexOf(Names, iecName);
        }

        /// <summary>Seconds since 1970-01-01 00:00:00 UTC of a date and time given as text.</summary>
        public double ConvertToUnixTime(string dateTime)
        {
            // Text without a zone is taken as UTC, and text with an offset is converted to UTC:
            // "1970-01-02 00:00:00" gives 86400.
            DateTime time = DateTime.Parse(dateTime, Invariant, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return (time - UnixEpoch).TotalSeconds;
        }

        /// <summary>Date and time (UTC, yyyy-MM-dd HH:mm:ss) of seconds since 1970.</summary>
        public string ConvertToDateTime(double unixTime)
        {
            // 86400 gives "1970-01-02 00:00:00"; the format drops fractions of a second.
            return UnixEpoch.AddSeconds(unixTime).ToString(DateTimeFormat, Invariant);
        }

        private static double ParseWhole(string value)
        {
            // Math.Round rounds halves to the even number, so "2.5" gives 2 and "3.5" gives 4.
            return Math.Round(double.Parse(value, NumberStyles.Float, Invariant), 0);
        }
    }
}
