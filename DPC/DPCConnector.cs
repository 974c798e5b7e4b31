/*
 * Reads a tree of typed properties out of a device memory image through an IMemoryConnection, and
 * edits that image in place. The tree is parsed once, on the first access to RootProperty, and
 * then cached. Parsing reads the memory header and entry table, validates their checksum, then
 * walks properties recursively from the offset given by the entry whose ID is 2. Each public
 * command finds its target either by ID (FindFirstChild under the root) or by an ID path from the
 * root. It then hands the target to a private overload, which validates it, opens the connection,
 * writes the serialized bytes, closes the connection in a finally block and updates the cached
 * tree to match memory. Every write is serialized with m_header.LittleEndian, and m_header is set
 * by that first parse.
 */
using System;
using System.Collections.Generic;

namespace DPC
{
    /// <summary>
    /// The tree is reparsed only while m_rootProperty is null, so after the first successful read,
    /// changes made to memory by anything other than this instance are not seen.
    /// </summary>
    public class DPCConnector : IPropertyListener
    {
        /// <summary>
        /// Progress text. Empty means idle, and Status then reports "Waiting..".
        /// </summary>
        private string m_status = string.Empty;
        private CommInterfaces.IMemoryConnection m_connection;
        /// <summary>
        /// Cached parsed tree. It is null before the first read and after a failed parse, and it is
        /// replaced outright when the root itself is overwritten.
        /// </summary>
        private Property m_rootProperty;
        /// <summary>
        /// Parsed memory header. Its LittleEndian flag selects the byte order for every property
        /// serialization and parse.
        /// </summary>
        private MemoryHeader m_header;
        private CommUtils.IECTypeConverter m_IECTypeConverter = new CommUtils.IECTypeConverter();

        /// <summary>
        /// Required data length of a protected list: 40 * 7 = 280 bytes.
        /// </summary>
        private const UInt16 m_ProtectedListDataLength = 40 * 7;
        private const UInt16 m_MacPropertyDataLength = 16;
        private const Byte m_UUIDDataLength = 16;
        /// <summary>
        /// Every property starts with an 8-byte header, so its data, or its first child, begins 8
        /// bytes after its own address.
        /// </summary>
        private const Byte m_PropertyHeaderLength = 8;
        /// <summary>
        /// The two header layouts differ in size. ParseAllPropertiesFromMemory always reads the
        /// larger one first and uses only the first 10 bytes for a 16-bit layout.
        /// </summary>
        private const Byte m_16bitMemoryHeaderLength = 10;
        private const Byte m_32bitMemoryHeaderLength = 12;
        /// <summary>
        /// Size of one entry-table record in the 16-bit and 32-bit layouts. Entry decodes these two
        /// sizes.
        /// </summary>
        private const Byte m_16bitMemoryEntryLength = 4;
        private const Byte m_32bitMemoryEntryLength = 8;

        /// <summary>
        /// When true, appends and overwrites read the written bytes back and log every byte that
        /// differs.
        /// </summary>
        private bool programmersDebug = false;
        /// <summary>
        /// Set during parsing to the address of the entry table, which sits immediately after the
        /// header.
        /// </summary>
        private UInt32 entryStart;
        /// <summary>
        /// Set during parsing to the size of one entry record. It is also used as the stride
        /// between records.
        /// </summary>
        private UInt32 entryArraySize;

        // Events

        public event DPCConnectorDebugInfoEventDelegate DPCConnectorInfoEvent;

        // Constructors

        public DPCConnector(CommInterfaces.IMemoryConnection connection)
        {
            // Only stores the connection. Nothing is read until RootProperty is first accessed.
            m_connection = connection;
        }

        // DPC public methods

        // Get commands

        public void FindProperty(Property property)
        {
            // Prints one "-" per ancestor level after a "`" marker. For a property whose parent P
            // has the root R as its parent, current starts at P, prints "-", moves to R, prints
            // "-", then stops because R has no parent, which gives "`--". The root itself prints
            // only the ID line.
            Property current = property.Parent;

            if (current != null)
                Console.Write("`");

            // The loop condition never changes inside the loop. Only the break on a parentless
            // ancestor ends it.
            while (property.Parent != null)
            {
                Console.Write("-");
                if (current.Parent == null)
                    break;
                current = current.Parent;
            }

            Console.WriteLine("property.ID " + property.ID.ToString() + ", type " + property.Type.ToString());
        }

        public void FindPropertyData(string data)
        {
            Console.WriteLine(" data: " + data);
        }

        public bool TestRegEx(string regex, UInt16 ID)
        {
            // The lookup by ID goes through RootProperty, so it parses memory on first use. The
            // private overload returns false when nothing is found.
            Property property = RootProperty.FindFirstChild(ID);

            return TestRegEx(regex, property);
        }

        public bool TestRegEx(string regex, UInt16[] IDPath)
        {
            Property property = FindProperty(IDPath);

            return TestRegEx(regex, property);
        }

        /// <summary>
        /// Looks up by ID anywhere under the root. The path overload below instead treats erased
        /// properties as missing, because FindProperty rejects them.
        /// </summary>
        public bool DoesPropertyExist(UInt16 propertyID)
        {
            Property property = RootProperty.FindFirstChild(propertyID);

            if (property != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool DoesPropertyExist(UInt16[] IDPath)
        {
            Property property = FindProperty(IDPath);

            if (property != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Set commands

        public void AppendProperty(Property property, UInt16 parentID)
        {
            try
            {
                Property parent = RootProperty.FindFirstChild(parentID);
                if (parent == null)
                    throw new Exception("Can't add property (ID " + property.ID.ToString() + "), because parent (ID " + parentID.ToString() + ") not found.");

                AppendProperty(property, parent);
            }
            catch (Exception e)
            {
                throw new Exception("Append command failed. " + e.Message);
            }
        }

        public void AppendProperty(Property property, UInt16[] parentIDPath)
        {
            try
            {
                Property parent = FindProperty(parentIDPath);
                if (parent == null)
                    throw new Exception("Can't add property (ID " + property.ID.ToString() + "), because parent not found.");

                AppendProperty(property, parent);
            }
            catch (Exception e)
            {
                throw new Exception("Append command failed. " + e.Message);
            }
        }

        /// <summary>
        /// Appends by overwriting the parent's end-of-list record. The new property is written at
        /// the old terminator's address, and a fresh terminator is written right after it. For
        /// example, with the end-of-list at 200 and a 24-byte property, the property occupies bytes
        /// 200 to 223 and the new end-of-list goes to 224. The root (ID 0) can never be appended.
        /// </summary>
        private void AppendProperty(Property property, Property parent)
        {
            if (property.ID == 0)
                throw new Exception("It's forbidden to append root property.");

            // GetPropertySpace must hold the whole record, header included. Otherwise the method
            // throws without touching memory.
            if (parent.GetPropertySpace() >= property.Length)
            {
                // A protected list must have exactly 280 data bytes, and its first child (the MAC)
                // must have 16. SignProperty relies on this same layout.
                if (property.Type == DataType.DATATYPE_PROTECTED_LIST)
                {
                    if (property.DataLength != m_ProtectedListDataLength)
                        throw new Exception("Protected list data length is not valid.");

                    if (property.GetSubList()[0].DataLength != m_MacPropertyDataLength)
                        throw new Exception("Protected lists MAC property data length is not valid.");
                }

                UpdateStatus("Appending property ID " + property.ID.ToString() + " to parent property ID " + parent.ID.ToString() + ".");

                m_connection.open();

                try
                {
                    // The terminator is detached from the cached parent first, so that AddChild
                    // later places the new property before the terminator is re-added as the last
                    // child.
                    Property eol = parent.GetEndOfListChild();

                    try
                    {
                        parent.RemoveChild(eol);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Can't add property to parent. " + e.Message);
                    }

                    byte[] newProperty = property.GetPropertyAsArray(m_header.LittleEndian);

                    // Gives the new property, and recursively all its children, addresses starting
                    // at the old terminator's address before anything is written.
                    FixPropertyAddresses(ref property, eol.AddressInMemory);

                    LogDebugInfo("Writing " + newProperty.Length + " bytes to address " + property.AddressInMemory + ".");
                    m_connection.write(property.AddressInMemory, (uint)newProperty.Length, newProperty);

                    if (programmersDebug)
                    {
                        // read the written property back
                        byte[] expect = newProperty;
                        byte[] actual = new byte[expect.Length];

                        LogDebugInfo("Reading " + actual.Length + " bytes from address " + property.AddressInMemory + ".");
                        m_connection.read(property.AddressInMemory, (uint)actual.Length, actual);

                        // compare read with write
                        for (int i = 0; i < expect.Length; i++)
                        {
                            if (expect[i] != actual[i])
                                LogDebugInfo("######## Append - Memory read-write mismatch! Byte at address " + (property.AddressInMemory + i) + " is " + actual[i] + ", should be " + expect[i] + ".");
                        }
                    }

                    property.Parent = parent;
                    parent.AddChild(property);

                    // The terminator moves to the first byte after the new record.
                    eol.AddressInMemory = property.AddressInMemory + property.Length;

                    newProperty = eol.GetPropertyAsArray(m_header.LittleEndian);

                    LogDebugInfo("Writing new end of list property to parent ID " + parent.ID + ".");
                    LogDebugInfo("Writing " + newProperty.Length + " bytes to address " + eol.AddressInMemory + ".");
                    m_connection.write(eol.AddressInMemory, (uint)newProperty.Length, newProperty);

                    parent.AddChild(eol);
                }
                finally
                {
                    m_connection.close();
                }

                UpdateStatus("");
            }
            else
                throw new Exception("Can't add property (ID " + property.ID.ToString() + "), because parent (ID " + parent.ID.ToString() + ") hasn't got sufficient space.");
        }

        /// <summary>
        /// Lays children out back to back after the 8-byte header, recursing into lists. For
        /// example, with the root at 100 and children of lengths 12 and 20, the first child gets
        /// 108 and the second gets 120. If the second is a list, its first child gets 128. Non-list
        /// children take only an address, and their own children are not visited.
        /// </summary>
        private void FixPropertyAddresses(ref Property rootProperty, UInt32 AddressInMemory)
        {
            UInt32 offset = m_PropertyHeaderLength;

            rootProperty.AddressInMemory = AddressInMemory;

            foreach (Property child in rootProperty.Children)
            {
                Property property;
                property = child;

                if (property.Type != DataType.DATATYPE_LIST && property.Type != DataType.DATATYPE_PROTECTED_LIST)
                {
                    property.AddressInMemory = AddressInMemory + offset;
                }
                else
                {
                    FixPropertyAddresses(ref property, AddressInMemory + offset);
                }
                offset += property.Length;
            }
        }

        /// <summary>
        /// The lookup by ID may return null. The private overload turns that into an "already
        /// erased or does not exist" error, and the message is prefixed "Erase command failed.".
        /// </summary>
        public void EraseProperty(UInt16 propertyID)
        {
            try
            {
                Property property = RootProperty.FindFirstChild(propertyID);
                EraseProperty(property);
            }
            catch (Exception e)
            {
                throw new Exception("Erase command failed. " + e.Message);
            }
        }

        public void EraseProperty(UInt16[] IDPath)
        {
            try
            {
                Property property = FindProperty(IDPath);
                EraseProperty(property);
            }
            catch (Exception e)
            {
                throw new Exception("Erase command failed. " + e.Message);
            }
        }

        /// <summary>
        /// Erasing rewrites the record in place as DATATYPE_ERASED with its original Length.
        /// Parsing then skips the erased record by that Length and still finds the next sibling at
        /// the same address. End-of-list records cannot be erased, because the list walk stops at
        /// them.
        /// </summary>
        private void EraseProperty(Property property)
        {
            if (property == null)
                throw new Exception("Property has already been erased or does not exist.");

            if (property.Type == DataType.DATATYPE_END_OF_LIST)
                throw new Exception("Can't erase end of lists.");

            if (property != null)
            {
                UInt16 length = property.Length;

                // Length is saved before and restored after the change of type and the clearing of
                // children and data, so the erased record keeps spanning the same bytes.
                property.Type = DataType.DATATYPE_ERASED;
                property.Children.Clear();
                property.DataList.Clear();
                property.Length = length;
            }

            UpdateStatus("Erasing property ID " + property.ID.ToString() + ".");

            m_connection.open();

            try
            {
                byte[] erasedProperty = property.GetPropertyAsArray(m_header.LittleEndian);
                LogDebugInfo("Writing " + erasedProperty.Length + " bytes to address " + property.AddressInMemory + ".");
                m_connection.write(property.AddressInMemory, (uint)erasedProperty.Length, erasedProperty);
            }
            finally
            {
                m_connection.close();
            }

            UpdateStatus("");
        }

        // Checks

        public bool DoesEqualPropertyExist(Property property)
        {
            // A null argument throws. Otherwise the root performs the comparison, which parses
            // memory on first use.
            if (property == null)
                throw new Exception("Equality compare failed. No property set.");

            return RootProperty.FindEqualChild(property);
        }

        // Privileged commands

        public Property GetProperty(UInt16 ID)
        {
            // Returns the cached Property object itself, not a copy, so changes to it affect the
            // tree and are written only by later commands.
            return RootProperty.FindFirstChild(ID);
        }

        public Property GetProperty(UInt16[] IDPath)
        {
            return FindProperty(IDPath);
        }

        /// <summary>
        /// Overwrites the property with this ID if it exists. Otherwise the property is appended
        /// directly under the root.
        /// </summary>
        public void SetPropertyData(Property property, UInt16 ID)
        {
            try
            {
                Property overWrite = RootProperty.FindFirstChild(ID);
                if (overWrite != null)
                {
                    SetPropertyData(property, overWrite);
                }
                else
                {
                    LogDebugInfo("Property not found. Trying to append to root property.");
                    AppendProperty(property, RootProperty);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Set command failed. " + e.Message);
            }
        }

        /// <summary>
        /// Falls back to appending under the path minus its last ID. For example, a missing [0,5,9]
        /// is appended to [0,5]. An empty path fails inside FindProperty and is reported as "Set
        /// command failed.".
        /// </summary>
        public void SetPropertyData(Property property, UInt16[] IDPath)
        {
            try
            {
                Property overWrite = FindProperty(IDPath);

                if (overWrite != null)
                {
                    SetPropertyData(property, overWrite);
                }
                else
                {
                    LogDebugInfo("Property not found. Trying to append.");
                    UInt16[] parentPath = new UInt16[IDPath.Length - 1];
                    for (int i = 0; i < parentPath.Length; i++)
                    {
                        parentPath[i] = IDPath[i];
                    }
                    AppendProperty(property, parentPath);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Set command failed. " + e.Message);
            }
        }

        /// <summary>
        /// Overwrites a record in place. IDs must match, the root may only be replaced by a list,
        /// and both total length and data length must fit in the old record.
        /// </summary>
        private void SetPropertyData(Property property, Property overWrite)
        {
            if (overWrite == null)
                throw new Exception("Property ID " + overWrite.ID + " not found.");

            if (property.ID != overWrite.ID)
                throw new Exception("It's not permitted to overwrite property ID " + overWrite.ID + " with property ID " + property.ID + ".");

            if (overWrite.ID == 0 && property.Type != DataType.DATATYPE_LIST)
                throw new Exception("It's not permitted to overwrite root property with property type " + property.Type + ".");

            if (overWrite.Length < property.Length)
                throw new Exception("Property hasn't got sufficient space.");

            if (overWrite.DataLength < property.DataLength)
                throw new Exception("Property hasn't got sufficient space.");

            UpdateStatus("Overwriting property ID " + property.ID.ToString() + " data.");
            m_connection.open();

            try
            {
                // The replacement takes over the old record's address, and its children are
                // re-addressed from there.
                FixPropertyAddresses(ref property, overWrite.AddressInMemory);

                // Length is forced to the old record's length, so the write covers the same span
                // and the next sibling stays where parsing expects it. For example, a 20-byte
                // replacement for a 32-byte record is written as 32 bytes.
                property.Length = overWrite.Length;
                property.Parent = overWrite.Parent;

                LogDebugInfo("Writing " + property.Length + " bytes to address " + property.AddressInMemory + ".");
                m_connection.write(property.AddressInMemory, (uint)property.Length, property.GetPropertyAsArray(m_header.LittleEndian));

                if (programmersDebug)
                {
                    // read the written property back
                    byte[] expect = property.GetPropertyAsArray(m_header.LittleEndian);
                    byte[] actual = new byte[expect.Length];

                    LogDebugInfo("Reading " + actual.Length + " bytes from address " + property.AddressInMemory + ".");
                    m_connection.read(property.AddressInMemory, (uint)actual.Length, actual);

                    // compare read with write
                    for (int i = 0; i < expect.Length; i++)
                    {
                        if (expect[i] != actual[i])
                            LogDebugInfo("######## Set - Memory read-write mismatch! Byte at address " + (property.AddressInMemory + i) + " is " + actual[i] + ", should be " + expect[i] + ".");
                    }
                }

                // The cache is updated only after the write succeeds. Replacing ID 0 swaps the
                // whole cached tree.
                if (overWrite.ID == 0)
                {
                    m_rootProperty = property;
                }
                else
                {
                    RootProperty.OverwriteChild(property, overWrite);
                }
            }
            finally
            {
                m_connection.close();
            }

            UpdateStatus("");
        }

        public void SignProperty(UInt16 ID)
        {
            try
            {
                Property signed = RootProperty.FindFirstChild(ID);
                SignProperty(signed);
            }
            catch (Exception e)
            {
                throw new Exception("Sign command failed. " + e.Message);
            }
        }

        public void SignProperty(UInt16[] IDPath)
        {
            try
            {
                Property signed = FindProperty(IDPath);
                SignProperty(signed);
            }
            catch (Exception e)
            {
                throw new Exception("Sign command failed. " + e.Message);
            }
        }

        /// <summary>
        /// Signs the 256 bytes of a protected list that follow its MAC child. For a list at address
        /// A, the MAC child's header sits at A+8 and its 16 MAC bytes at A+16. The signed data
        /// starts at A+8+8+16 = A+32 and is 280-8-16 = 256 bytes long.
        /// </summary>
        private void SignProperty(Property signed)
        {
            if (signed == null)
                throw new Exception("Property does not exist.");

            if (signed.Type != DataType.DATATYPE_PROTECTED_LIST)
                throw new Exception("Property type is not protected list.");

            if (signed.DataLength != m_ProtectedListDataLength)
                throw new Exception("Invalid length.");

            if (signed.Children[0].DataLength != m_MacPropertyDataLength)
                throw new Exception("Invalid Mac-Property length.");

            UpdateStatus("Signing property ID " + signed.ID.ToString() + ".");

            m_connection.open();
            try
            {
                m_connection.sign(signed.AddressInMemory + 2 * m_PropertyHeaderLength + m_MacPropertyDataLength, (UInt32)(m_ProtectedListDataLength - m_PropertyHeaderLength - m_MacPropertyDataLength), signed.AddressInMemory + 2 * m_PropertyHeaderLength);
            }
            finally
            {
                m_connection.close();
            }

            UpdateStatus("");
        }

        /// <summary>
        /// Both overloads replace the UUID value with a new random Guid and write it back. Failures
        /// are prefixed "Uuid command failed.".
        /// </summary>
        public void GenerateUUID(UInt16[] IDPath)
        {
            try
            {
                Property uuid = FindProperty(IDPath);
                GenerateUUID(uuid);
            }
            catch (Exception e)
            {
                throw new Exception("Uuid command failed. " + e.Message);
            }
        }

        public void GenerateUUID(UInt16 ID)
        {
            try
            {
                Property uuid = RootProperty.FindFirstChild(ID);
                GenerateUUID(uuid);
            }
            catch (Exception e)
            {
                throw new Exception("Uuid command failed. " + e.Message);
            }
        }

        public void Rebuild(UInt16[] IDPath)
        {
            try
            {
                Property property = FindProperty(IDPath);
                Rebuild(property);
            }
            catch (Exception e)
            {
                throw new Exception("Rebuild command failed. " + e.Message);
            }
        }

        public void Rebuild(UInt16 ID)
        {
            try
            {
                Property property = RootProperty.FindFirstChild(ID);
                Rebuild(property);
            }
            catch (Exception e)
            {
                throw new Exception("Rebuild command failed. " + e.Message);
            }
        }

        /// <summary>
        /// Compacts a list. Erased children are dropped from the cached tree, then the property
        /// overwrites itself, so the ID and length checks in SetPropertyData always pass for a
        /// non-null property. Remaining children, including the end-of-list, are re-addressed back
        /// to back from the list's own address.
        /// </summary>
        public void Rebuild(Property property)
        {
            UpdateStatus("Rebuilding property ID " + property.ID.ToString() + ".");
            RemoveErased(ref property);
            SetPropertyData(property, property);
        }

        /// <summary>
        /// Removes erased children from the cached tree only; memory is unchanged. Lists are
        /// cleaned recursively before their own type is checked.
        /// </summary>
        public void RemoveErased(ref Property parent)
        {
            for (int i = 0; i < parent.Children.Count; i++)
            {
                Property child = parent.Children[i];

                if (child.Type == DataType.DATATYPE_LIST || child.Type == DataType.DATATYPE_PROTECTED_LIST)
                {
                    RemoveErased(ref child);
                }

                if (child.Type == DataType.DATATYPE_ERASED)
                {
                    parent.Children.Remove(child);
                    // Steps back after a removal so the child that slid into index i is not
                    // skipped.
                    i--;
                }
            }
        }

        public void Truncate(UInt16[] IDPath)
        {
            try
            {
                Property property = FindProperty(IDPath);
                Truncate(property);
            }
            catch (Exception e)
            {
                throw new Exception("Truncate command failed. " + e.Message);
            }
        }

        public void Truncate(UInt16 ID)
        {
            try
            {
                Property property = RootProperty.FindFirstChild(ID);
                Truncate(property);
            }
            catch (Exception e)
            {
                throw new Exception("Truncate command failed. " + e.Message);
            }
        }

        /// <summary>
        /// Cuts a list at the given property. That property and every later sibling, including the
        /// old terminator, are dropped from the cache, and a new end-of-list is written at the
        /// property's address. For example, with children [A,B,C,EOL] and B given, start is 1 and
        /// the count is 4-1 = 3, which removes B, C and EOL and leaves [A, new EOL].
        /// </summary>
        public void Truncate(Property property)
        {
            if (property == null)
                throw new Exception("Property does not exist.");

            UpdateStatus("Truncating propeties in list, starting from property ID " + property.ID + ".");

            if (property.Parent == null)
                throw new Exception("Property parent does not exist.");

            if (property.Parent.Type != DataType.DATATYPE_LIST && property.Parent.Type != DataType.DATATYPE_PROTECTED_LIST)
                throw new Exception("Property parent is not a list.");

            int start = property.Parent.Children.IndexOf(property);
            int end = property.Parent.Children.Count - (property.Parent.Children.IndexOf(property));
            // The cached children are removed before the connection is opened. A failed write
            // therefore still leaves them removed from the cache.
            property.Parent.Children.RemoveRange(start, end);

            m_connection.open();

            try
            {
                Property endOfListProperty = new EndOfListProperty(property.Parent);
                endOfListProperty.AddressInMemory = property.AddressInMemory;

                byte[] endOfListAsByteArray = endOfListProperty.GetPropertyAsArray(m_header.LittleEndian);

                LogDebugInfo("Writing new end of list property to parent ID " + property.Parent.ID + ".");
                LogDebugInfo("Writing " + endOfListAsByteArray.Length + " bytes to address " + endOfListProperty.AddressInMemory + ".");
                m_connection.write(endOfListProperty.AddressInMemory, (uint)endOfListAsByteArray.Length, endOfListAsByteArray);

                property.Parent.Children.Add(endOfListProperty);
            }
            finally
            {
                m_connection.close();
            }
            UpdateStatus("");
        }

        /// <summary>
        /// Only a DATATYPE_UUID property with exactly 16 data bytes is accepted. The new value is
        /// stored in the cache as the Guid's string form, and GetPropertyAsArray turns it into the
        /// written bytes.
        /// </summary>
        private void GenerateUUID(Property uuid)
        {
            if (uuid == null)
                throw new Exception("Property does not exist.");

            if (uuid.Type != DataType.DATATYPE_UUID)
                throw new Exception("Property type is not Uuid.");

            if (uuid.DataLength != m_UUIDDataLength)
                throw new Exception("Invalid length.");

            uuid.DataList[0] = Guid.NewGuid().ToString();

            UpdateStatus("Generating GUID to property ID " + uuid.ID.ToString() + ".");

            m_connection.open();

            try
            {
                byte[] uuidArray = uuid.GetPropertyAsArray(m_header.LittleEndian);
                LogDebugInfo("Writing " + uuidArray.Length + " bytes to address " + uuid.AddressInMemory + ".");
                m_connection.write(uuid.AddressInMemory, (uint)uuidArray.Length, uuidArray);
            }
            finally
            {
                m_connection.close();
            }

            UpdateStatus("");
        }

        // DPC private methods

        private bool TestRegEx(string regex, Property property)
        {
            // A missing property, or a string property with no data, yields false. A property of
            // any other type throws instead.
            if (property == null)
                return false;

            if (property.Type != DataType.DATATYPE_STRING)
                throw new Exception("Property is not string-type.");

            if (property.DataList.Count < 1)
                return false;

            // The pattern is compiled on every call and matched against the first data item only.
            // An invalid pattern throws from the Regex constructor.
            System.Text.RegularExpressions.Regex regExpr = new System.Text.RegularExpressions.Regex(regex);
            bool matches = regExpr.IsMatch(property.DataList[0]);

            if (matches)
            {
                LogDebugInfo("Regular expression match with string: " + property.DataList[0].ToString() + ", pattern: " + regex + " succeeded.");
            }
            else
            {
                LogDebugInfo("Regular expression match with string: " + property.DataList[0].ToString() + ", pattern: " + regex + " failed.");
            }

            return matches;
        }

        private void UpdateStatus(string newStatus)
        {
            // An empty status only resets the state and is not logged.
            if (newStatus != string.Empty)
            {
                LogDebugInfo(newStatus);
            }

            m_status = newStatus;
        }

        /// <summary>
        /// Parses the whole memory image into rootProperty. The header is read from address 0, the
        /// entry table sits right after it, and the header plus entries are checksum-validated
        /// together. The device property tree is then parsed from the offset of entry ID 2. Any
        /// failure sets rootProperty to null and throws "Failed to parse memory.", and the
        /// connection is closed in every case.
        /// </summary>
        private void ParseAllPropertiesFromMemory(ref Property rootProperty)
        {
            byte[] memoryHeaderBytes = null;
            byte[] memoryValidationBytes = null;
            byte[] entryBytes = null;
            byte[] memoryValidationHeaderBytes = null;

            UpdateStatus("Parsing memory...");
            try
            {
                // Read and parse the memory header.

                UpdateStatus("Parsing memory header.");
                m_connection.open();

                // Always reads 12 bytes, because the layout, and so the real header length, is
                // known only after MemoryHeader parses them.
                memoryHeaderBytes = new byte[m_32bitMemoryHeaderLength];
                try
                {
                    m_connection.read(0, (uint)memoryHeaderBytes.Length, memoryHeaderBytes);

                    // copy header data for checksum validation
                    memoryValidationHeaderBytes = new byte[memoryHeaderBytes.Length];
                    Array.Copy(memoryHeaderBytes, memoryValidationHeaderBytes, memoryHeaderBytes.Length);
                    m_header = new MemoryHeader(memoryHeaderBytes);
                    LogDebugInfo("Memory header entries " + m_header.Entries + ", size " + m_header.MemorySize + " bytes, 16bit: " + m_header.Version16Bit.ToString() + ".");
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to read memory header. " + e.Message);
                }

                // Read the memory entries.

                if (m_header.Version16Bit)
                {
                    // The buffer is reused for the entry table: Entries records of 4 or 8 bytes.
                    // For example, 3 entries in the 32-bit layout make 24 bytes read from address
                    // 12.
                    memoryHeaderBytes = new byte[m_header.Entries * m_16bitMemoryEntryLength];

                    entryStart = m_16bitMemoryHeaderLength;
                    entryArraySize = m_16bitMemoryEntryLength;
                }
                else if (!m_header.Version16Bit)
                {
                    memoryHeaderBytes = new byte[m_header.Entries * m_32bitMemoryEntryLength];

                    entryStart = m_32bitMemoryHeaderLength;
                    entryArraySize = m_32bitMemoryEntryLength;
                }

                try
                {
                    // read memory entry bytes
                    m_connection.read(entryStart, (uint)memoryHeaderBytes.Length, memoryHeaderBytes);

                    // copy the entrys to another array for validation use
                    entryBytes = new byte[memoryHeaderBytes.Length];
                    Array.Copy(memoryHeaderBytes, entryBytes, memoryHeaderBytes.Length);
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to read from memory. " + e.Message);
                }

                // Combine header and entries for the checksum calculation.

                if (m_header.Version16Bit)
                {
                    // The checksum input is the header (10 or 12 bytes) followed by the entry
                    // bytes. With 3 entries in the 32-bit layout this gives 12 + 24 = 36 bytes.
                    memoryValidationBytes = new byte[m_16bitMemoryHeaderLength + entryBytes.Length];
                    Array.Copy(memoryValidationHeaderBytes, memoryValidationBytes, m_16bitMemoryHeaderLength);
                    Array.Copy(entryBytes, 0, memoryValidationBytes, m_16bitMemoryHeaderLength, entryBytes.Length);
                }
                else
                {
                    memoryValidationBytes = new byte[m_32bitMemoryHeaderLength + entryBytes.Length];
                    Array.Copy(memoryValidationHeaderBytes, memoryValidationBytes, m_32bitMemoryHeaderLength);
                    Array.Copy(entryBytes, 0, memoryValidationBytes, m_32bitMemoryHeaderLength, entryBytes.Length);
                }

                // validate checksum

                m_header.ValidateChecksum(memoryValidationBytes);

                // Parse memory entries

                UpdateStatus("Parsing memory entries.");

                List<Entry> entries = new List<Entry>();
                for (int i = 0; i < m_header.Entries; i++)
                {
                    try
                    {
                        // Record i starts at i times the record size within entryBytes.
                        entries.Add(new Entry((uint)(i * entryArraySize), entryArraySize, entryBytes, m_header.LittleEndian));
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Failed to read entry data. " + e.Message);
                    }
                }

                // If no entry has ID 2, parsing starts at address 0. If several do, the last one
                // wins.
                UInt32 deviceStart = 0;

                foreach (Entry entry in entries)
                {
                    if (entry.ID == 2)
                    {
                        deviceStart = entry.Offset;
                    }
                }

                // Parse properties from memory

                UpdateStatus("Parsing properties from memory.");

                rootProperty = null;
                ParseDeviceProperties(ref rootProperty, deviceStart, m_header.LittleEndian);
                UpdateStatus("");
            }
            catch (Exception e)
            {
                // no partial tree stays cached: the next read parses again
                rootProperty = null;
                throw new Exception("Failed to parse memory. " + e.Message);
            }
            finally
            {
                m_connection.close();
            }
        }

        /// <summary>
        /// Parses one property at startAddress and attaches it to parentProperty, or makes it the
        /// root when parentProperty is null. Lists recurse into their first child at
        /// startAddress+8. After a non-terminator property inside a list, the method recurses again
        /// to the next sibling at startAddress+Length, so one list's siblings are chained through
        /// recursion until its end-of-list is reached.
        /// </summary>
        private void ParseDeviceProperties(ref Property parentProperty, UInt32 startAddress, bool littleEndian)
        {
            byte[] propertyBytes;

            try
            {
                propertyBytes = new byte[m_PropertyHeaderLength];
                m_connection.read(startAddress, (uint)propertyBytes.Length, propertyBytes);

                Property property = new Property(parentProperty, propertyBytes, littleEndian, startAddress);

                if (parentProperty == null)
                {
                    parentProperty = property;
                }
                else
                {
                    parentProperty.Children.Add(property);
                }

                // A terminator ends the sibling chain at once, with no logging, checksum check or
                // further recursion.
                if (property.Type == DataType.DATATYPE_END_OF_LIST)
                {
                    return;
                }

                LogDebugInfo("Found new property, ID " + property.ID.ToString() + ", parent ID " + parentProperty.ID.ToString() + ", datatype " + property.Type.ToString() + ", length " + property.Length.ToString() + ".");

                switch (property.Type)
                {
                    case DataType.DATATYPE_LIST:
                        ParseDeviceProperties(ref property, startAddress + m_PropertyHeaderLength, littleEndian);
                        break;

                    case DataType.DATATYPE_PROTECTED_LIST:
                        ParseDeviceProperties(ref property, startAddress + m_PropertyHeaderLength, littleEndian);
                        break;

                    case DataType.DATATYPE_ERASED:
                        break;

                    case DataType.DATATYPE_END_OF_LIST:
                        break;

                    default:

                        // Every other type carries DataLength data bytes right after its 8-byte
                        // header.
                        propertyBytes = new byte[property.DataLength];
                        m_connection.read(property.AddressInMemory + m_PropertyHeaderLength, (uint)propertyBytes.Length, propertyBytes);
                        property.SetPropertyData(propertyBytes, littleEndian);
                        break;
                }

                // A checksum mismatch aborts the whole parse, and the message includes both the
                // calculated and the received values.
                if (!property.ValidateChecksum(littleEndian))
                    throw new Exception("Property ID " + property.ID.ToString() + " Checksum validation failed. Checksum calculated from data: " + property.CalculatedChecksum(littleEndian).ToString() + ", received Checksum: " + property.ReceivedChecksum(littleEndian).ToString() + ".");

                // For the root, parentProperty is the root itself. After its children are parsed
                // it already holds an end-of-list child, so no sibling is read after the root.
                if ((parentProperty.Type == DataType.DATATYPE_LIST || parentProperty.Type == DataType.DATATYPE_PROTECTED_LIST))
                {
                    if (parentProperty.GetEndOfListChild() == null)
                    {
                        ParseDeviceProperties(ref parentProperty, startAddress + property.Length, littleEndian);
                    }
                }
            }
            catch (Exception e)
            {
                string exceptionStart = "Failed to parse property, parent ID " + (parentProperty != null ? parentProperty.ID.ToString() : "none") + ". ";

                // The prefix is added once per parent. An inner failure that already carries this
                // same parent's prefix is rethrown unchanged, while failures from deeper lists
                // keep their own prefixes.
                if (e.Message.Contains(exceptionStart))
                {
                    throw new Exception(e.Message);
                }
                else
                {
                    throw new Exception(exceptionStart + e.Message);
                }

            }
        }

        /// <summary>
        /// Walks an ID path from the root. The first ID must equal the root's ID, and each
        /// following ID selects a child through GetChild. A missing or erased step returns null.
        /// For example, [0,3,7] returns child 7 of child 3 of root 0, and [0] returns the root.
        /// </summary>
        private Property FindProperty(UInt16[] IDPath)
        {
            Property property;

            if (IDPath[0] == RootProperty.ID)
            {
                property = RootProperty;
            }
            else
            {
                return null;
            }

            for (int i = 1; i < IDPath.Length; i++)
            {
                Property tmpProperty = property.GetChild(IDPath[i]);

                if (tmpProperty != null && tmpProperty.Type != DataType.DATATYPE_ERASED)
                {
                    property = tmpProperty;
                }
                else
                {
                    return null;
                }
            }
            return property;
        }

        /// <summary>
        /// Messages are dropped when nothing is subscribed.
        /// </summary>
        private void LogDebugInfo(string info)
        {
            if(DPCConnectorInfoEvent != null)
            DPCConnectorInfoEvent(this, "DPCConnector info: " + info);
        }

        // Get and set methods

        public Property RootProperty
        {
            get
            {
                // Lazy parse. A failed parse throws here and leaves the cache null, so the next
                // access tries again.
                if (m_rootProperty == null)
                    ParseAllPropertiesFromMemory(ref m_rootProperty);

                return m_rootProperty;
            }
        }

        public string Status
        {
            get
            {
                // The empty string is reported as "Waiting..".
                if (m_status == string.Empty)
                    return "Waiting..";
                else
                    return m_status;
            }
        }
    }
}
