/*
 * Models one node in a tree of binary records. Each record has an 8-byte header (id, type, length,
 * checksum) followed by either value bytes or child records. Values are held as strings in
 * DataList. SetPropertyData turns raw bytes into those strings, and GetPropertyAsArray turns them
 * back into bytes through IECTypeConverter. List types serialize their children recursively and
 * carry no checksum; other types get an internet checksum in header bytes 6-7. Length comes from
 * the header or setter, or is computed from the data when zero, and PT_UINT24 lengths are padded
 * to Multiple.
 */
using System;
using System.Collections.Generic;
using CommUtils;
using System.Globalization;
using DCTUtils.EventReporting;

namespace DPC
{
    public class Property
    {
        /// <summary>
        /// Every record begins with 8 header bytes, and every length in this class counts them.
        /// </summary>
        protected const UInt16 m_headerlength = 8; //header length = 8 bytes
        UInt16 m_id; //id (16 bits)
        UInt16 m_type; //type (16 bits)
        UInt16 m_length; //length (16 bits)
        protected UInt32 m_offset; //offset is counted from the total data (offset 0 starts after memory header)
        UInt16 m_Checksum; //internet checksum (16 bits)

        Property m_parent; //parent (null if not parent)
        List<Property> m_children = new List<Property>(); //children properties (empty if not a parent)
        /// <summary>
        /// Holds one string per value. Array and IP types use every entry, while scalar types read
        /// only index 0.
        /// </summary>
        List<string> m_dataList = new List<string>(); //string that contains current value in ascii form

        string m_name = string.Empty;
        string m_description = string.Empty;
        string m_command = string.Empty;
        string m_condition = string.Empty;
        /// <summary>
        /// Padding unit for PT_UINT24 data in AddMultiple. A value of 1 means no padding.
        /// </summary>
        byte m_multiple = 1;
        IECTypeConverter m_IECTypeConverter = new IECTypeConverter();
        /// <summary>
        /// Cloned from the installed UI culture and forced to a "." decimal separator, so scaled
        /// values parse and print with a dot whatever the locale.
        /// </summary>
        NumberFormatInfo m_numberFormatInfo;

        #region Constructors

        public Property()
        {
            CultureInfo culture = CultureInfo.InstalledUICulture;
            m_numberFormatInfo = (NumberFormatInfo)culture.NumberFormat.Clone();
            m_numberFormatInfo.NumberDecimalSeparator = ".";
        }

        /// <summary>
        /// Reads the 8-byte header. Each 16-bit field is reversed in the caller's array when
        /// littleEndian is set, so the big-endian reads below work for both orders. For example,
        /// bytes 00 05 00 0A 00 10 .. give ID 5, type 10 and length 16. Any other array length
        /// throws.
        /// </summary>
        public Property(Property parent, byte[] headerData, bool littleEndian, UInt32 addressInMemory)
            : this()
        {
            m_parent = parent;
            m_offset = addressInMemory;

            if (headerData.Length != m_headerlength)
            {
                throw new Exception("Invalid Property header data.");
            }

            if (littleEndian)
            {
                SwitchEndianity.Swap(0, 1, headerData);
                SwitchEndianity.Swap(2, 3, headerData);
                SwitchEndianity.Swap(4, 5, headerData);
                SwitchEndianity.Swap(6, 7, headerData);
            }

            m_id = (UInt16)(headerData[1] + (headerData[0] << (1 * 8)));
            m_type = (UInt16)(headerData[3] + (headerData[2] << (1 * 8)));
            m_length = (UInt16)(headerData[5] + (headerData[4] << (1 * 8)));
            m_Checksum = (UInt16)(headerData[7] + (headerData[6] << (1 * 8)));
        }
        #endregion Constructors

        #region Helper functions

        /// <summary>
        /// Computes the bytes needed for the current content, header included. A list adds each
        /// child's Length, which recurses through the subtree. A non-list with no data needs only
        /// the 8 header bytes. Scalar types add one IEC size however many strings are held, array
        /// types add one subtype size per string, and unknown types add nothing.
        /// </summary>
        UInt16 CalculatePropertyLength()
        {
            UInt16 length = m_headerlength; //lenght of the property data length + header

            //check if it is parent
            if ((m_type == (UInt16)PropertyType.PT_LIST) || (m_type == (UInt16)PropertyType.PT_PREMT_LIST))
            {
                foreach (Property property in Children)
                {
                    length += property.Length;
                }
            }
            else
            {
                if (m_dataList.Count < 1)
                {
                    return length;
                }

                //otherwise it is not parent. we have to count data as well.
                switch (m_type)
                {
                    case (UInt16)PropertyType.PT_NONE: //none property
                        break;
                    case (UInt16)PropertyType.PT_END_OF_LIST: //list without further content
                        break;
                    case (UInt16)PropertyType.PT_UINT24:
                        byte[] tmp = null;
                        m_IECTypeConverter.ConvertToType(m_dataList[0], (int)PropertyType.PT_UINT24, ref tmp);
                        // The converter's output plus one byte, for example a 5-byte result needs
                        // 6 bytes of data.
                        length += (UInt16)(tmp.Length + 1); //+1 because first byte goes missing in conversion
                        break;
                    case (UInt16)PropertyType.PT_BINARY: //binary data
                        //add size of the amount of data. not amount of ascii characters
                        length += (UInt16)(m_dataList[0].Length / 2); //two characters is one byte
                        break;
                    case (UInt16)PropertyType.PT_DATE_TIME: //date and time
                    case (UInt16)PropertyType.PT_IP_ADDRESS:
                    case (UInt16)PropertyType.PT_INT8_ARRAY:
                    case (UInt16)PropertyType.PT_INT16_ARRAY:
                    case (UInt16)PropertyType.PT_UINT16_ARRAY:
                    case (UInt16)PropertyType.PT_INT32_ARRAY:
                    case (UInt16)PropertyType.PT_UINT8_ARRAY: //array of unsigned integer
                        foreach (string value in DataList)
                        {
                            length += (UInt16)m_IECTypeConverter.GetIECSize(m_IECTypeConverter.GetSubType((int)m_type));
                        }
                        break;
                    case (UInt16)PropertyType.PT_STR_ASCII_FIXED_LEN: //string ascii fixed length
                    case (UInt16)PropertyType.PT_UINT8: //unsigned integer 8 bits
                    case (UInt16)PropertyType.PT_INT8: //signed integer 8 bits
                    case (UInt16)PropertyType.PT_UINT16: //unsigned integer 16 bits
                    case (UInt16)PropertyType.PT_INT16: //signed integer 16 bits
                    case (UInt16)PropertyType.PT_UINT32: //unsigned integer 32 bits
                    case (UInt16)PropertyType.PT_INT32: //signed integer 32 bits
                    case (UInt16)PropertyType.PT_FLOAT: //float
                    case (UInt16)PropertyType.PT_SCALED: //scaled float
                    case (UInt16)PropertyType.PT_TIME:
                        length += (UInt16)m_IECTypeConverter.GetIECSize((int)m_type);
                        break;
                    default:
                        break;
                }
            }

            return length;
        }

        /// <summary>
        /// For PT_UINT24 with Multiple &gt; 1, rounds the data part (length minus header) up to a
        /// multiple of Multiple, then adds the header back. For example, length 13 with Multiple 4
        /// gives data 5, padded to 8, so the result is 16. With Multiple 16 the data 5 becomes 16,
        /// giving 24. Zero data bytes stay at 8.
        /// </summary>
        UInt16 AddMultiple(UInt16 length)
        {
            if (Type == (UInt16)PropertyType.PT_UINT24)
            {
                if (Multiple != 1) // Add multiple only for ShortString
                {
                    length = (UInt16)(length - m_headerlength);
                    if ((length % Multiple) != 0)
                    {
                        if (Multiple >= length)
                        {
                            length = Multiple;
                        }
                        else
                        {
                            length = (UInt16)(length + (Multiple - (length % Multiple)));
                        }
                    }
                    length = (UInt16)(length + m_headerlength);
                }
            }
            return length;
        }

        /// <summary>
        /// Throws when the reserved Length is smaller than the computed need. When m_length is 0,
        /// Length is derived from that same computation and padded upward, so the check passes.
        /// </summary>
        void ValidateLength()
        {
            if (Length < CalculatePropertyLength())
            {
                throw new Exception("Not enough space reserved for property ID " + ID.ToString() + " data. Reserved " + (Length - m_headerlength).ToString() + " bytes, needed " + (CalculatePropertyLength() - m_headerlength).ToString() + " bytes.");
            }
        }

        private byte[] GetPropertyData(bool littleEndian)
        {
            return StringListToBinaryData(m_dataList, littleEndian);
        }

        /// <summary>
        /// Writes each field high byte first, then reverses each pair for little-endian output. The
        /// checksum bytes stay zero so a checksum can be summed over this header and inserted
        /// afterwards. Length goes through the property, so it may be computed and padded.
        /// </summary>
        private byte[] GetPropertyHeader(bool littleEndian)
        {
            byte[] propertyHeader = new byte[m_headerlength];

            propertyHeader[0] = (byte)(m_id >> 8);
            propertyHeader[1] = (byte)(m_id);
            propertyHeader[2] = (byte)(m_type >> 8);
            propertyHeader[3] = (byte)(m_type);
            propertyHeader[4] = (byte)(Length >> 8);
            propertyHeader[5] = (byte)(Length);
            propertyHeader[6] = 0x00;
            propertyHeader[7] = 0x00;

            if (littleEndian)
            {
                SwitchEndianity.Swap(0, 1, propertyHeader);
                SwitchEndianity.Swap(2, 3, propertyHeader);
                SwitchEndianity.Swap(4, 5, propertyHeader);
                SwitchEndianity.Swap(6, 7, propertyHeader);
            }

            return propertyHeader;
        }

        /// <summary>
        /// Produces exactly Length bytes with the checksum field zeroed. A list packs its
        /// children's complete arrays back to back after the header and leaves any unused tail as
        /// zeros. A non-list appends the bytes from StringListToBinaryData. Every copy is checked
        /// against the reserved size first, and overflow throws with the property ID.
        /// </summary>
        private byte[] GetPropertyArrayWithNoChecksum(bool littleEndian)
        {
            byte[] propertyByteArray = new byte[Length];
            byte[] dataArr = null;
            byte[] headerArr = GetPropertyHeader(littleEndian);

            List<byte[]> subpropertyList = new List<byte[]>();
            UInt32 subpropertyLength = 0;
            byte[] subpropertyArr = null;

            //list without further content doesn't have any data or other properties. it has only header.
            if ((Type == (UInt16)PropertyType.PT_LIST) || (Type == (UInt16)PropertyType.PT_PREMT_LIST))
            {
                foreach (Property subproperty in Children)
                {
                    subpropertyList.Add(subproperty.GetPropertyAsArray(littleEndian));
                    // Each child array carries its own checksum, which is included in this list's
                    // bytes.
                    subpropertyLength += (UInt32)subproperty.GetPropertyAsArray(littleEndian).Length;
                }

                // Children must fit in Length minus the header. For example, Length 40 leaves 32
                // bytes for the children.
                if (subpropertyLength > (Length - headerArr.Length))
                {
                    throw new Exception("Not enough memory space reserved for property ID " + ID.ToString() + ".");
                }

                subpropertyArr = new byte[Length - headerArr.Length];

                //add subproperty arrays to subpropertyArr
                UInt32 address = 0;
                for (int i = 0; i < subpropertyList.Count; i++)
                {
                    Array.Copy(subpropertyList[i], 0, subpropertyArr, address, subpropertyList[i].Length);
                    address += (UInt32)subpropertyList[i].Length;
                }
            }
            else
            {
                dataArr = GetPropertyData(littleEndian);
            }

            if ((subpropertyArr == null) && (dataArr == null)) //no data and no subproperties
            {
                if (headerArr.Length > propertyByteArray.Length)
                {
                    throw new Exception("Not enough memory space reserved for property ID " + ID.ToString() + ".");
                }
                Array.Copy(headerArr, 0, propertyByteArray, 0, headerArr.Length);
            }
            else if (dataArr == null) //subproperties, but no data.
            {
                if (headerArr.Length + subpropertyArr.Length > propertyByteArray.Length)
                {
                    throw new Exception("Not enough memory space reserved for property ID " + ID.ToString() + ".");
                }
                Array.Copy(headerArr, 0, propertyByteArray, 0, headerArr.Length);
                Array.Copy(subpropertyArr, 0, propertyByteArray, headerArr.Length, subpropertyArr.Length);
            }
            else if (subpropertyArr == null) //data, but no subproperties
            {
                if (headerArr.Length + dataArr.Length > propertyByteArray.Length)
                {
                    throw new Exception("Not enough memory space reserved for property ID " + ID.ToString() + ".");
                }
                Array.Copy(headerArr, 0, propertyByteArray, 0, headerArr.Length);
                Array.Copy(dataArr, 0, propertyByteArray, headerArr.Length, dataArr.Length);
            }
            else
            {
                throw new Exception("Property contains data and subproperties!");
            }

            return propertyByteArray;
        }

        /// <summary>
        /// Converts the strings into a zero-filled buffer of Length - 8 bytes. The buffer is null
        /// for lists or when Length is only the header. With no data, or for none and end-of-list
        /// types, the empty buffer is returned. When a conversion returns false, the code leaves
        /// the switch and returns the buffer unchanged. Every exception, including an Array.Copy
        /// into a missing or short buffer, is rethrown with the property ID.
        /// </summary>
        private byte[] StringListToBinaryData(List<string> dataList, bool littleEndian)
        {
            byte[] value = null;
            byte[] dataByteArr = null;
            double dVal = 0;
            UInt16 count = 0;

            //length can be either 0 or at least the header length (checksum is also included into data)
            if (((Type != (UInt16)PropertyType.PT_LIST) && (Type != (UInt16)PropertyType.PT_PREMT_LIST)) &&
                ((Length - m_headerlength) > 0))
            {
                dataByteArr = new byte[Length - m_headerlength];
            }

            try
            {
                //if dataList is empty, there is no data, so return empty dataByteArr
                if (dataList.Count < 1)
                {
                    return dataByteArr;
                }

                switch (m_type)
                {
                    case (UInt16)PropertyType.PT_NONE: //none property
                    case (UInt16)PropertyType.PT_END_OF_LIST: //list without further content
                        return dataByteArr;
                    case (UInt16)PropertyType.PT_TIME: //time
                        dVal = m_IECTypeConverter.ConvertToUnixTime(dataList[0]);
                        dVal = Math.Round(dVal, 0); //value cant have decimals
                        if (m_IECTypeConverter.ConvertToType(dVal.ToString(), (int)m_type, ref value))
                        {
                            if (!littleEndian)
                            {
                                // For big-endian output the value's bytes are reversed across its
                                // IEC size.
                                SwitchEndianity.Swap(0, (UInt32)(m_IECTypeConverter.GetIECSize((int)m_type) - 1), value);
                            }
                            Array.Copy(value, dataByteArr, value.Length);
                            return dataByteArr;
                        }
                        break;
                    case (UInt16)PropertyType.PT_SCALED: //scaled float
                        // Scaled values are stored as integers times 10^4. For example, "12.34567"
                        // becomes 123456.7, which rounds to 123457 before conversion.
                        dVal = double.Parse(dataList[0], m_numberFormatInfo) * (Math.Pow(10, 4));
                        dVal = Math.Round(dVal, 0); //value cant have decimals
                        if (m_IECTypeConverter.ConvertToType(dVal.ToString(), (int)m_type, ref value))
                        {
                            if (!littleEndian)
                            {
                                SwitchEndianity.Swap(0, (UInt32)(m_IECTypeConverter.GetIECSize((int)m_type) - 1), value);
                            }
                            Array.Copy(value, dataByteArr, value.Length);
                            return dataByteArr;
                        }
                        break;
                    // Each entry is scaled by 10^4 and rounded like PT_SCALED, then written at
                    // offset count. An entry whose conversion fails adds no bytes, and the later
                    // entries move up.
                    case (UInt16)PropertyType.PT_UINT8_ARRAY: //array of unsigned integer
                        foreach (string data in dataList)
                        {
                            dVal = double.Parse(data, m_numberFormatInfo) * (Math.Pow(10, 4));
                            dVal = Math.Round(dVal, 0);
                            if (m_IECTypeConverter.ConvertToType(dVal.ToString(), m_IECTypeConverter.GetSubType((int)m_type), ref value))
                            {
                                if (!littleEndian)
                                {
                                    SwitchEndianity.Swap(0, (UInt32)(m_IECTypeConverter.GetIECSize(m_IECTypeConverter.GetSubType((int)m_type)) - 1), value);
                                }
                                Array.Copy(value, 0, dataByteArr, count, value.Length);
                                count = (UInt16)(count + value.Length);
                            }
                        }
                        return dataByteArr;
                    case (UInt16)PropertyType.PT_STR_ASCII_FIXED_LEN: //string ascii fixed length
                    case (UInt16)PropertyType.PT_UINT8: //unsigned integer 8 bits
                    case (UInt16)PropertyType.PT_INT8: //signed integer 8 bits
                    case (UInt16)PropertyType.PT_UINT16: //unsigned integer 16 bits
                    case (UInt16)PropertyType.PT_INT16: //signed integer 16 bits
                    case (UInt16)PropertyType.PT_UINT32: //unsigned integer 32 bits
                    case (UInt16)PropertyType.PT_INT32: //signed integer 32 bits
                    case (UInt16)PropertyType.PT_FLOAT: //float
                        if (m_IECTypeConverter.ConvertToType(dataList[0], (int)m_type, ref value))
                        {
                            // ASCII text keeps its byte order. Only the numeric types are reversed
                            // for big-endian output.
                            if ((!littleEndian) && (m_type != (UInt16)PropertyType.PT_STR_ASCII_FIXED_LEN))
                            {
                                SwitchEndianity.Swap(0, (UInt32)(m_IECTypeConverter.GetIECSize((int)m_type) - 1), value);
                            }
                            Array.Copy(value, dataByteArr, value.Length);
                            return dataByteArr;
                        }
                        break;
                    case (UInt16)PropertyType.PT_BINARY: //binary data
                        // Two hex digits per byte, so "0AFF" becomes {0x0A, 0xFF}. An odd digit
                        // count throws.
                        if ((m_dataList[0].Length % 2) != 0) //if it is not even number
                        {
                            throw new Exception("Invalid binary data. Data length odd.");
                        }

                        byte[] tmpByteArr = new byte[dataList[0].Length / 2];
                        for (int i = 0; i < tmpByteArr.Length; i++)
                        {
                            tmpByteArr[i] = byte.Parse((dataList[0].Substring(i * 2, 2)), System.Globalization.NumberStyles.HexNumber);
                        }
                        Array.Copy(tmpByteArr, 0, dataByteArr, 0, tmpByteArr.Length);
                        return dataByteArr;
                    case (UInt16)PropertyType.PT_UINT24:
                    // These types are copied as returned by the converter, with no byte-order
                    // reversal.
                    case (UInt16)PropertyType.PT_UUID:
                        if (m_IECTypeConverter.ConvertToType(dataList[0], (int)m_type, ref value))
                        {
                            Array.Copy(value, dataByteArr, value.Length);
                            return dataByteArr;
                        }
                        break;
                    case (UInt16)PropertyType.PT_DATE_TIME: //date and time
                    case (UInt16)PropertyType.PT_IP_ADDRESS:
                    case (UInt16)PropertyType.PT_INT8_ARRAY:
                    case (UInt16)PropertyType.PT_INT16_ARRAY:
                    case (UInt16)PropertyType.PT_UINT16_ARRAY:
                    case (UInt16)PropertyType.PT_INT32_ARRAY:
                        // Entries are written one subtype size apart in list order. Failed
                        // conversions are skipped without taking space.
                        foreach (string data in dataList)
                        {
                            if (m_IECTypeConverter.ConvertToType(data, m_IECTypeConverter.GetSubType((int)m_type), ref value))
                            {
                                if (!littleEndian)
                                {
                                    SwitchEndianity.Swap(0, (UInt32)(m_IECTypeConverter.GetIECSize(m_IECTypeConverter.GetSubType((int)m_type)) - 1), value);
                                }
                                Array.Copy(value, 0, dataByteArr, count, value.Length);
                                count = (UInt16)(count + value.Length);
                            }
                        }
                        return dataByteArr;
                    default:
                        throw new Exception("Unknown property data type " + m_type.ToString() + ".");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse property ID " + ID.ToString() + " data from ascii to binary. " + ex.Message);
            }
            return dataByteArr;
        }

        /// <summary>
        /// Inverse of StringListToBinaryData. An empty array gives an empty list. For big-endian
        /// input, byte order is reversed in the caller's array (or in per-element copies for
        /// arrays) before conversion. A false conversion result throws with the property ID, and
        /// every exception is rewrapped once more as a parsing failure.
        /// </summary>
        private List<string> BinaryDataToStringList(byte[] data, bool littleEndian)
        {
            try
            {
                List<string> valList = new List<string>();
                string value = string.Empty;

                bool ret = false;

                if (data.Length == 0)
                {
                    return valList;
                }

                switch (m_type)
                {
                    case (UInt16)PropertyType.PT_NONE: //none property
                    case (UInt16)PropertyType.PT_END_OF_LIST: //list without further content
                        return valList;
                    case (UInt16)PropertyType.PT_TIME: //time
                        if (!littleEndian)
                        {
                            SwitchEndianity.Swap(0, (UInt32)(m_IECTypeConverter.GetIECSize((int)m_type) - 1), data);
                        }

                        if (m_IECTypeConverter.ConvertToType(data, (int)m_type, ref value))
                        {
                            // The converted number is rounded to whole units before being turned
                            // into date-time text.
                            double res = Math.Round(Convert.ToDouble(value), 0);
                            valList.Add(m_IECTypeConverter.ConvertToDateTime(res));
                            ret = true;
                        }
                        break;
                    case (UInt16)PropertyType.PT_SCALED: //scaled float
                        if (!littleEndian)
                        {
                            SwitchEndianity.Swap(0, (UInt32)(m_IECTypeConverter.GetIECSize((int)m_type) - 1), data);
                        }

                        if (m_IECTypeConverter.ConvertToType(data, (int)m_type, ref value))
                        {
                            //must divide with 10^4 , since value is allways scaled up by 10^4
                            double res = (Convert.ToDouble(value)) / Math.Pow(10, 4);
                            res = Math.Round(res, 4); //round after division
                            value = res.ToString(m_numberFormatInfo);
                            valList.Add(value);
                            ret = true;
                        }
                        break;
                    case (UInt16)PropertyType.PT_UINT8_ARRAY: //array of unsigned integer
                        ret = true;
                        // The element count is data length divided by the subtype size, so a
                        // trailing partial element is ignored. If any element fails to convert,
                        // the whole call throws.
                        for (int i = 0; i < (data.Length / m_IECTypeConverter.GetIECSize(m_IECTypeConverter.GetSubType((int)m_type))); i++)
                        {
                            byte[] tmpData = new byte[m_IECTypeConverter.GetIECSize(m_IECTypeConverter.GetSubType((int)m_type))];
                            Array.Copy(data, i * tmpData.Length, tmpData, 0, tmpData.Length);

                            if (!littleEndian)
                            {
                                SwitchEndianity.Swap(0, (UInt32)(tmpData.Length - 1), tmpData);
                            }

                            if (m_IECTypeConverter.ConvertToType(tmpData, m_IECTypeConverter.GetSubType((int)m_type), ref value))
                            {
                                //must divide with 10^4 , since value is allways scaled up by 10^4
                                double res = (Convert.ToDouble(value)) / Math.Pow(10, 4);
                                res = Math.Round(res, 4); //round after division
                                value = res.ToString(m_numberFormatInfo);
                                valList.Add(value);
                            }
                            else
                            {
                                ret = false;
                                break;
                            }
                        }
                        break;
                    case (UInt16)PropertyType.PT_STR_ASCII_FIXED_LEN: //string ascii fixed length
                    case (UInt16)PropertyType.PT_UINT8: //unsigned integer 8 bits
                    case (UInt16)PropertyType.PT_INT8: //signed integer 8 bits
                    case (UInt16)PropertyType.PT_UINT16: //unsigned integer 16 bits
                    case (UInt16)PropertyType.PT_INT16: //signed integer 16 bits
                    case (UInt16)PropertyType.PT_UINT32: //unsigned integer 32 bits
                    case (UInt16)PropertyType.PT_INT32: //signed integer 32 bits
                    case (UInt16)PropertyType.PT_FLOAT: //float
                        if ((!littleEndian) && (m_type != (UInt16)PropertyType.PT_STR_ASCII_FIXED_LEN))
                        {
                            SwitchEndianity.Swap(0, (UInt32)(m_IECTypeConverter.GetIECSize((int)m_type) - 1), data);
                        }

                        if (m_IECTypeConverter.ConvertToType(data, (int)m_type, ref value))
                        {
                            valList.Add(value);
                            ret = true;
                        }
                        break;
                    case (UInt16)PropertyType.PT_BINARY: //binary data
                        for (int i = 0; i < data.Length; i++)
                        {
                            // Uppercase hex with two digits per byte, for example {0x0A, 0xFF}
                            // gives "0AFF".
                            value = value + data[i].ToString("X2");
                        }
                        valList.Add(value);
                        ret = true;
                        break;
                    case (UInt16)PropertyType.PT_UINT24:
                    case (UInt16)PropertyType.PT_UUID:
                        int length = 0;
                        for (int i = 0; i < data.Length; i++)
                        {
                            if (data[i] == 0x00)
                            {
                                length = i;
                                break;
                            }
                        }
                        byte[] tmpData3 = new byte[length];
                        Array.Copy(data, 0, tmpData3, 0, tmpData3.Length);

                        if ( (m_IECTypeConverter.ConvertToType(data, (int)m_type, ref value) ))
                        {
                            valList.Add(value);
                            ret = true;
                        }
                        break;
                    case (UInt16)PropertyType.PT_DATE_TIME: //date and time
                    case (UInt16)PropertyType.PT_IP_ADDRESS:
                    case (UInt16)PropertyType.PT_INT8_ARRAY:
                    case (UInt16)PropertyType.PT_INT16_ARRAY:
                    case (UInt16)PropertyType.PT_UINT16_ARRAY:
                    case (UInt16)PropertyType.PT_INT32_ARRAY:
                        ret = true;
                        for (int i = 0; i < (data.Length / m_IECTypeConverter.GetIECSize(m_IECTypeConverter.GetSubType((int)m_type))); i++)
                        {
                            byte[] tmpData2 = new byte[m_IECTypeConverter.GetIECSize(m_IECTypeConverter.GetSubType((int)m_type))];
                            Array.Copy(data, i * tmpData2.Length, tmpData2, 0, tmpData2.Length);
                            if (!littleEndian)
                            {
                                SwitchEndianity.Swap(0, (UInt32)(tmpData2.Length - 1), tmpData2);
                            }

                            if (m_IECTypeConverter.ConvertToType(tmpData2, m_IECTypeConverter.GetSubType((int)m_type), ref value))
                            {
                                valList.Add(value);
                            }
                            else
                            {
                                ret = false;
                                break;
                            }
                        }
                        break;
                    default:
                        // An unknown type is logged as an event and kept as uppercase hex text, so
                        // reading a record does not fail on it.
                        EventStorage.AddEvent(new DCTEvent(DCTUtils.EventDefinitionManager.GetDefinitionText("DPC_PROPERTY").Replace("#TYPE#", m_type.ToString()), DCTEvent.EventType.SimpleEvent));
                        for (int i = 0; i < data.Length; i++)
                        {
                            value = value + data[i].ToString("X2");
                        }
                        valList.Add(value);
                        ret = true;
                        break;
                }

                if (!ret)
                {
                    throw new Exception("Failed to parse property ID " + ID.ToString() + " data from binary to ascii!");
                }

                return valList;
            }
            catch (Exception ex)
            {
                throw new Exception("Property data parsing failed. " + ex.Message);
            }
        }
        #endregion Helper functions

        #region Public functions

        /// <summary>
        /// Lists always pass. For other types the bytes are rebuilt from the current strings, the
        /// header's checksum is inserted in the same byte order used for reading, and the sum must
        /// come to 0xFFFF. The result is therefore only true if the string round-trip reproduces
        /// the original bytes.
        /// </summary>
        public bool ValidateChecksum(bool littleEndian)
        {
            if ((Type == (UInt16)PropertyType.PT_LIST) || (Type == (UInt16)PropertyType.PT_PREMT_LIST))
            {
                return true;
            }

            byte[] propertyByteArray = GetPropertyArrayWithNoChecksum(littleEndian);
            propertyByteArray[6] = (Byte)(m_Checksum >> 8);
            propertyByteArray[7] = (Byte)m_Checksum;

            if (littleEndian)
            {
                SwitchEndianity.Swap(6, 7, propertyByteArray);
            }

            if (InternetChecksum.ValidateChecksum(propertyByteArray))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pre-order walk: the property itself, then each of its data strings, then the children in
        /// order, recursively.
        /// </summary>
        public void Traverse(IPropertyListener listener)
        {
            listener.FindProperty(this);

            foreach (string data in DataList)
            {
                listener.FindPropertyData(data);
            }

            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].Traverse(listener);
            }
        }

        /// <summary>
        /// Visits the property, then the children from last to first, recursively. Data strings are
        /// not reported.
        /// </summary>
        public void TraverseBackwards(IPropertyListener listener)
        {
            listener.FindProperty(this);

            for (int i = Children.Count - 1; i >= 0; i--)
            {
                Children[i].TraverseBackwards(listener);
            }
        }

        /// <summary>
        /// Replaces, by reference, every occurrence of destination anywhere below this node with
        /// source. Each child's subtree is searched before the child itself may be swapped out. The
        /// source's Parent is left unchanged.
        /// </summary>
        public void OverwriteChild(Property source, Property destination)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].OverwriteChild(source, destination);

                if (Children[i] == destination)
                {
                    Children[i] = source;
                }
            }
        }

        /// <summary>
        /// Depth-first search for this node or a descendant with the same ID whose IsEqual
        /// comparison matches.
        /// </summary>
        public bool FindEqualChild(Property opponent)
        {
            if ((ID == opponent.ID) && (IsEqual(opponent)))
            {
                return true;
            }

            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i].FindEqualChild(opponent))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pre-order search that returns the first match. A node of type PT_NONE is never returned,
        /// but its children are still searched.
        /// </summary>
        public Property FindFirstChild(UInt16 PropertyID)
        {
            if ((ID == PropertyID) && (Type != (UInt16)PropertyType.PT_NONE) )
            {
                return this;
            }

            for (int i = 0; i < Children.Count; i++)
            {
                Property ret = Children[i].FindFirstChild(PropertyID);

                if (ret != null)
                {
                    return ret;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the node before its children, so an ancestor wins over its descendants. Children
        /// are tried from last to first.
        /// </summary>
        public Property FindLastChild(UInt16 PropertyID)
        {
            if ((ID == PropertyID) && (Type != (UInt16)PropertyType.PT_NONE) )
            {
                return this;
            }

            for (int i = Children.Count - 1; i >= 0; i--)
            {
                Property ret = Children[i].FindLastChild(PropertyID);

                if (ret != null)
                {
                    return ret;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches direct children only and returns the first ID match of any type, or null.
        /// </summary>
        public Property GetChild(UInt16 PropertyID)
        {
            foreach (Property property in Children)
            {
                if (property.ID == PropertyID)
                {
                    return property;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches by ID, not by reference, and removes only the last matching direct child. Throws
        /// if there is none, and the message names EndOfList whatever was searched for.
        /// </summary>
        public void RemoveChild(Property Child)
        {
            bool found = false;
            for (int i = m_children.Count - 1; i >= 0; i--)
            {
                if (m_children[i].ID == Child.ID)
                {
                    m_children.RemoveAt(i);
                    found = true;
                    break;
                }
            }

            if(!found)
            {
                throw new Exception ("EndOfList not found.");
            }
        }

        public void AddChild(Property newChild)
        {
            m_children.Add(newChild);
        }

        public void AddData(string newData)
        {
            m_dataList.Add(newData);
        }

        public List<Property> GetSubList()
        {
            if ((Type != (UInt16)PropertyType.PT_LIST) && (Type != (UInt16)PropertyType.PT_PREMT_LIST))
            {
                throw new Exception("Property is not list type.");
            }

            // Returns the live list, so changes made by the caller change this property's
            // children.
            return m_children;
        }

        public UInt16 GetPropertySpace()
        {
            UInt16 length = (UInt16)(Length - m_headerlength);

            // Free space in a list is Length - 8 minus the children's lengths. For example, Length
            // 100 with children of 20 and 30 leaves 42. The subtraction is unsigned 16-bit.
            if ((Type == (UInt16)PropertyType.PT_LIST) || (Type == (UInt16)PropertyType.PT_PREMT_LIST))
            {
                for (int i = 0; i < Children.Count; i++)
                {
                    length -= Children[i].Length;
                }

                return length;
            }

            //we don't have to return lenght - property length, since data is keept as integer and string,
            //it isn't 1:1 ascii:binary. This is why we return "length" and use Length of the property, set to it;

            length -= (UInt16)(GetPropertyData(true).Length);
            return length;
        }

        public Property GetEndOfListChild()
        {
            if ((Type == (UInt16)PropertyType.PT_LIST) || (Type == (UInt16)PropertyType.PT_PREMT_LIST))
            {
                // Returned only when the last child is an end-of-list. Otherwise the result is
                // null.
                if ((Children.Count != 0) && (Children[(Children.Count - 1)].Type == (UInt16)PropertyType.PT_END_OF_LIST))
                {
                    return Children[(Children.Count - 1)];
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces DataList with strings parsed from data. For big-endian input the passed array
        /// may be reversed in place.
        /// </summary>
        public void SetPropertyData(byte[] data, bool littleEndian)
        {
            m_dataList = BinaryDataToStringList(data, littleEndian);
        }
        #endregion Public functions

        #region GetFunctions

        /// <summary>
        /// Two PT_UINT24 properties compare by ID and data strings only, so differences in padding
        /// or Multiple are ignored. Any other pair compares full big-endian serializations: header,
        /// checksum and, for lists, the whole subtree. Serialization can throw.
        /// </summary>
        public bool IsEqual(Property opponent)
        {
            if (Type == (UInt16)PropertyType.PT_UINT24 && opponent.Type == (UInt16)PropertyType.PT_UINT24)
            {
                if (ID != opponent.ID)
                {
                    return false;
                }

                return IsDataEqual(opponent);
            }

            byte[] a = opponent.GetPropertyAsArray(false);
            byte[] b = GetPropertyAsArray(false);

            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < b.Length; i++)
            {
                if (b[i] != a[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The string lists must match entry by entry, in order, using ordinal equality.
        /// </summary>
        bool IsDataEqual(Property opponent)
        {
            if (DataList.Count != opponent.DataList.Count)
            {
                return false;
            }

            for (int i = 0; i < DataList.Count; i++)
            {
                if (!DataList[i].Equals(opponent.DataList[i]))
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Lists are returned with checksum bytes of zero. For other types the checksum is summed
        /// over the array with a zeroed field and stored high byte first, matching how the sum
        /// reads the bytes, so the sum over the finished array comes to 0xFFFF. ValidateLength then
        /// checks that the reserved length is large enough.
        /// </summary>
        public byte[] GetPropertyAsArray(bool littleEndian)
        {
            byte[] propertyByteArray = GetPropertyArrayWithNoChecksum(littleEndian);

            if ((Type == (UInt16)PropertyType.PT_LIST) || (Type == (UInt16)PropertyType.PT_PREMT_LIST))
            {
                return propertyByteArray;
            }

            UInt16 checksum = InternetChecksum.CalculateChecksum(propertyByteArray);
            propertyByteArray[6] = (Byte)(checksum >> 8);
            propertyByteArray[7] = (Byte)checksum;

            ValidateLength();

            if (!InternetChecksum.ValidateChecksum(propertyByteArray))
            {
                throw new Exception("Checksum validation failed after generation. Something wrong with Internet Checksum calculation!");
            }

            return propertyByteArray;
        }

        /// <summary>
        /// Returns 0 for lists, otherwise the checksum that GetPropertyAsArray would store.
        /// </summary>
        public UInt16 CalculatedChecksum(bool littleEndian)
        {
            byte[] propertyByteArray = GetPropertyArrayWithNoChecksum(littleEndian);

            if ((Type == (UInt16)PropertyType.PT_LIST) || (Type == (UInt16)PropertyType.PT_PREMT_LIST))
            {
                return 0;
            }

            return InternetChecksum.CalculateChecksum(propertyByteArray);
        }

        /// <summary>
        /// Returns the checksum parsed from the header. When littleEndian is set its bytes are
        /// swapped, for example 0x1234 gives 0x3412.
        /// </summary>
        public UInt16 ReceivedChecksum(bool littleEndian)
        {
            UInt16 recChecksum = m_Checksum;

            if (littleEndian)
            {
                recChecksum = (UInt16)(((m_Checksum & 0xFF00) >> 8) + ((m_Checksum & 0x00FF) << 8));
            }

            return recChecksum;

        }

        #endregion GetFunctions

        #region Variables

        public UInt16 ID
        {
            get { return m_id; }
            set { m_id = value; }
        }

        public UInt16 Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        /// <summary>
        /// A stored length of 0 means the length is computed from the content. In both cases the
        /// result is padded by AddMultiple, so it can exceed the value that was set.
        /// </summary>
        public UInt16 Length
        {
            get
            {
                if (m_length == 0)
                {
                    return AddMultiple(CalculatePropertyLength());
                }
                else
                {
                    return AddMultiple(m_length);
                }
            }
            set
            {
                m_length = value;
            }
        }

        public UInt16 DataLength
        {
            get { return (UInt16)(Length - m_headerlength); }
        }

        /// <summary>
        /// The data length without the header. Setting 20 stores 28. Reading goes through the
        /// padded Length, so a PT_UINT24 with Multiple 4 set to 5 reads back 8.
        /// </summary>
        public UInt16 XMLLength
        {
            get { return (UInt16)(Length - m_headerlength); }
            set { Length = (UInt16)(value + m_headerlength); }
        }

        /// <summary>
        /// Virtual so the end-of-list subclass can derive its address from its siblings.
        /// </summary>
        public virtual UInt32 AddressInMemory
        {
            get { return m_offset; }
            set { m_offset = value; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        public string Command
        {
            get { return m_command; }
            set { m_command = value; }
        }

        public string Condition
        {
            get { return m_condition; }
            set { m_condition = value; }
        }

        public List<Property> Children
        {
            get { return m_children; }
        }

        public List<string> DataList
        {
            get { return m_dataList; }
            set { m_dataList = value; }
        }

        public Property Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        public byte Multiple
        {
            get { return m_multiple; }
            set
            {
                // Zero is rejected because AddMultiple takes the remainder modulo Multiple.
                if (value == (byte)0x00)
                {
                    throw new Exception("Can't use 0 as string multiple.");
                }
                m_multiple = value;
            }
        }
        #endregion Variables
    }
}
