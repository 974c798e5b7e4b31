/*
 * Sequential positions 0 to 4 for command frame fields, type through data.
 */
namespace Mboot
{
    public enum CommandFrameDefinitions
    {
        TYPE = 0,
        COMMAND_H,
        COMMAND_L,
        DATA_LENGTH,
        DATA
    }
}
