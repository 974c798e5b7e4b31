/*
 * Control byte values matching the ASCII codes their names denote.
 */
namespace Mboot
{
    public enum ProtocolSpecificCharacters
    {
        ACK = 0x06,
        NAK = 0x15,
        DLE = 0x10,
        SYN = 0x16,
        DC1 = 0x11,
        DC2 = 0x12
    }
}
