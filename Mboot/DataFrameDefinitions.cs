/*
 * Field positions; the gaps leave four slots for the address and two for the length.
 */
namespace Mboot
{
    public enum DataFrameDefinitions
    { 
        TYPE = 0,
        BLOCK_NUMBER = 1,
        ADDRESS = 2,
        DATA_LENGTH = 6,
        DATA = 8
    }
}
