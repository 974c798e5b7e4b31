using System;
using System.Collections.Generic;
using CommUtils;
using HMI;

namespace EMI
{
    /// <summary>
    /// The drive's file system, data tables and variables over HMI.
    /// FILE_OBJECT requests start with an operation code: 1 open (mode, path; result: handle),
    /// 2 close (handle), 3 write (handle, position 4 bytes, length 2 bytes, data),
    /// 4 directory list (READ_NX; first entry 2 bytes, path; result: names from that entry on, one a
    /// line, folders ending in '/'), 5 mkdir (path), 6 rmdir (path), 7 delete (path).
    /// DATATABLE_OBJECT: READ_NX with 1 and three numbers of 2 bytes; result: row count, 4 bytes.
    /// PARAMETER_ACCESS_OBJECT: READ_NX with a count and three numbers of 2 bytes per variable;
    /// result per variable: type (IECDataTypes), length, value bytes (low byte first).
    /// </summary>
    public class ExternalMessageInterface2 : ExternalMessageInterface
    {
        #region Operation codes
        private const byte FILE_OPEN = 1;
        private const byte FILE_CLOSE = 2;
        private const byte FILE_WRITE = 3;
        private const byte FILE_DIRLIST = 4;
        private const byte FILE_MKDIR = 5;
        private const byte FILE_RMDIR = 6;
        private const byte FILE_DELETE = 7;
        private const byte DATATABLE_ROWCOUNT = 1;
        /// <summary>
        /// Operation code, handle, 4-byte position and 2-byte length: 1 + 1 + 4 + 2 = 8 bytes
        /// before the data.
        /// </summary>
        private const int WRITE_HEADER_SIZE = 8;
        #endregion

        public ExternalMessageInterface2(HMIMain hmi)
            : base(hmi)
        {
        }

        #region File object
        /// <summary>
        /// Opens a file; mode 2 creates it, or empties it, for writing.
        /// </summary>
        public bool OpenFile(int mode, string path, ref byte handle, ref byte error)
        {
            // The payload is the operation code, the mode, then the path bytes.
            byte[] result = Request(HMIPrimitives.WRITE_NX_R, HMIGlobalObjects.FILE_OBJECT,
                Join(new byte[] { FILE_OPEN, (byte)mode }, GetText(path)), ref error);
            // An empty answer carries no handle, so handle keeps its old value.
            if (result == null || result.Length < 1)
            {
                return false;
            }
            handle = result[0];
            return true;
        }

        /// <summary>
        /// Writes length bytes of data at position, in as many messages as MaxMessageDataSize needs.
        /// </summary>
        public bool WriteFile(int handle, uint length, uint position, byte[] data, ref byte error)
        {
            // Each message carries the 8-byte header, and the length field has 2 bytes, so a chunk
            // is capped at 0xFFFF. Example: MaxMessageDataSize 240 gives 232-byte chunks, and 1000
            // bytes go out as 4 × 232 + 72. The size is zero when a message cannot hold the
            // header.
            uint chunkSize = m_HMI.MaxMessageDataSize > WRITE_HEADER_SIZE ? Math.Min(m_HMI.MaxMessageDataSize - WRITE_HEADER_SIZE, 0xFFFF) : 0;
            if (chunkSize == 0)
            {
                // No request was sent, so error is set here rather than by Request.
                error = 22;
                ReportError("Message size too small to write a file.", EMIErrorType.Critical);
                return false;
            }
            uint done = 0;
            // Length 0 sends nothing and returns true. data must hold at least length bytes, or
            // Array.Copy throws.
            while (done < length)
            {
                uint size = Math.Min(chunkSize, length - done);
                byte[] request = new byte[WRITE_HEADER_SIZE + size];
                request[0] = FILE_WRITE;
                request[1] = (byte)handle;
                // Each chunk carries its absolute position: position plus the bytes already sent.
                PutNumber(request, 2, position + done, 4);
                PutNumber(request, 6, size, 2);
                Array.Copy(data, done, request, WRITE_HEADER_SIZE, size);
                // Stops at the first failed chunk; the chunks before it have already been sent.
                if (Request(HMIPrimitives.WRITE_NX_R, HMIGlobalObjects.FILE_OBJECT, request, ref error) == null)
                {
                    return false;
                }
                done += size;
            }
            return true;
        }

        public bool CloseFile(int handle)
        {
            // The drive's error code is dropped, so callers only learn success or failure.
            byte error = 0;
            return Request(HMIPrimitives.WRITE_NX_R, HMIGlobalObjects.FILE_OBJECT, new byte[] { FILE_CLOSE, (byte)handle }, ref error) != null;
        }

        /// <summary>
        /// Lists a folder from entry number entry on: one name a line, folders end in '/';
        /// empty when there are no more entries.
        /// </summary>
        public bool DirList(int entry, string path, ref string content, ref byte error)
        {
            byte[] request = new byte[3];
            request[0] = FILE_DIRLIST;
            // The start entry travels in 2 bytes.
            PutNumber(request, 1, (uint)entry, 2);
            byte[] result = Request(HMIPrimitives.READ_NX, HMIGlobalObjects.FILE_OBJECT, Join(request, GetText(path)), ref error);
            if (result == null)
            {
                return false;
            }
            content = TextEncoding.GetString(result);
            return true;
        }

        public bool Mkdir(string path)
        {
            return PathRequest(FILE_MKDIR, path);
        }

        internal bool Rmdir(string path)
        {
            return PathRequest(FILE_RMDIR, path);
        }

        internal bool DeleteFile(string path)
        {
            return PathRequest(FILE_DELETE, path);
        }

        private bool PathRequest(byte operation, string path)
        {
            byte error = 0;
            return Request(HMIPrimitives.WRITE_NX_R, HMIGlobalObjects.FILE_OBJECT, Join(new byte[] { operation }, GetText(path)), ref error) != null;
        }
        #endregion

        #region Data table and variables
        /// <summary>
        /// Number of rows of a data table.
        /// </summary>
        public bool GetRowCount(int node, int table, int column, ref int rowCount)
        {
            byte[] request = new byte[7];
            request[0] = DATATABLE_ROWCOUNT;
            PutNumber(request, 1, (uint)node, 2);
            PutNumber(request, 3, (uint)table, 2);
            PutNumber(request, 5, (uint)column, 2);
            byte error = 0;
            byte[] result = Request(HMIPrimitives.READ_NX, HMIGlobalObjects.DATATABLE_OBJECT, request, ref error);
            // An answer shorter than 4 bytes counts as failure and leaves rowCount unchanged.
            if (result == null || result.Length < 4)
            {
                return false;
            }
            rowCount = (int)GetNumber(result, 0, 4);
            return true;
        }

        /// <summary>
        /// Reads variables; types and values get one entry per variable.
        /// </summary>
        public bool GetVariables(List<clsMtr> variables, out List<IECDataTypes> types, out List<byte[]> values)
        {
            // The lists exist before any request, so on failure the out values are empty, never
            // null.
            types = new List<IECDataTypes>();
            values = new List<byte[]>();
            // One count byte, then node, table and column in 2 bytes each per variable. Example: 3
            // variables give 1 + 18 = 19 bytes.
            byte[] request = new byte[1 + 6 * variables.Count];
            request[0] = (byte)variables.Count;
            for (int i = 0; i < variables.Count; i++)
            {
                PutNumber(request, 1 + 6 * i, (uint)variables[i].First, 2);
                PutNumber(request, 3 + 6 * i, (uint)variables[i].Second, 2);
                PutNumber(request, 5 + 6 * i, (uint)variables[i].Third, 2);
            }
            byte error = 0;
            byte[] result = Request(HMIPrimitives.READ_NX, HMIGlobalObjects.PARAMETER_ACCESS_OBJECT, request, ref error);
            if (result == null)
            {
                return false;
            }
            int offset = 0;
            for (int i = 0; i < variables.Count; i++)
            {
                // Each answer entry is a type byte, a length byte and that many value bytes. Both
                // the header and the value must fit in the answer, and the type must be an
                // IECDataTypes member. Example: a type byte, then 2, then two value bytes moves
                // offset on by 4.
                if (offset + 2 > result.Length || offset + 2 + result[offset + 1] > result.Length
                    || !Enum.IsDefined(typeof(IECDataTypes), (int)result[offset]))
                {
                    ReportError("Unreadable variable in the drive's answer.", EMIErrorType.Warning);
                    // Cleared so a caller never receives values for only some of the variables.
                    types.Clear();
                    values.Clear();
                    return false;
                }
                byte[] value = new byte[result[offset + 1]];
                Array.Copy(result, offset + 2, value, 0, value.Length);
                types.Add((IECDataTypes)result[offset]);
                values.Add(value);
                offset += 2 + value.Length;
            }
            return true;
        }
        #endregion
    }
}
