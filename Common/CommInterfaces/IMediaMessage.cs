namespace CommInterfaces
{
    /// <summary>
    /// A message handed to a data link for sending.
    /// </summary>
    public interface IMediaMessage
    {
        /// <summary>
        /// The bytes a data link sends; a message offers nothing else.
        /// </summary>
        byte[] DataField { get; }
    }
}
