/*
 * Numeric bootloader command codes in ranges: 1-8 actions, 30-32 queries, 50 a single check, 60-66
 * settings.
 */
namespace Mboot
{
    public enum Commands
    {
        BL_COMMAND_RESET_BLOCK_NUMBER = 1,	// method 1			
        BL_COMMAND_START_LOADER,			// method 2			
        BL_COMMAND_EXIT_BOOTLOADER,			// method 3			
        BL_COMMAND_ERASE,					// method 4			
        BL_COMMAND_OPEN_RELAY,				// method 5			
        BL_COMMAND_CLOSE_RELAY,				// method 6			
        BL_COMMAND_WRITE,					// method 7			
        BL_COMMAND_READ,					// method 8

        /// <summary>
        /// The explicit value restarts numbering, so GET_DEVICE is 31 and GET_BAUD_RATE is 32;
        /// inserting a member above them would shift both.
        /// </summary>
        BL_COMMAND_GET_BOOT_INFO = 30,		// method 30		
        BL_COMMAND_GET_DEVICE,				// method 31		
        BL_COMMAND_GET_BAUD_RATE,			// method 32		

        BL_COMMAND_IS_VALID_BAUD_RATE = 50,

        /// <summary>
        /// Numbering restarts at 60, so SET_ENCRYPTED_RESPONSES becomes 66.
        /// </summary>
        BL_COMMAND_SET_KEY = 60,			// method 60		
        BL_COMMAND_SET_BAUD_RATE,			// method 61		
        BL_COMMAND_SET_RESPONSE_LEVEL,		// method 62		
        BL_COMMAND_SET_CIPHER,				// method 63		
        BL_COMMAND_SET_MEMORY_AREA,			// method 64		
        BL_COMMAND_SET_FILENAME,			// method 65		
        BL_COMMAND_SET_ENCRYPTED_RESPONSES, // method 66
    }
}
