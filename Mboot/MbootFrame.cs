using CommInterfaces;

namespace Mboot
{
    /// <summary>
    /// An internal frame class used to create and store an MbootFrame.
    /// This class is only intended for internal use and therefore cannot be seen outside this assembly.
    /// </summary>
    internal class MbootFrame : IMediaMessage
    {
        private byte[] m_data;

        /// <summary>
        /// Constructor that takes a data field as a parameter and creates an MbootFrame object with it.
        /// </summary>
        /// <param name="DataField"></param>
        public MbootFrame(byte[] DataField)
        {
            // The array is stored by reference, not copied, so later writes by the caller to it
            // show up in this frame.
            m_data = DataField;
        }

        /// <summary>
        /// Gets or sets the data field
        /// </summary>
        public byte[] DataField
        {
            get
            {
                return m_data;
            }
            // This replaces the reference without a copy or a null check.
            set
            {
                m_data = value;
            }
        }
    }
}
