namespace Mboot
{
    /// <summary>
    /// Numbers match Commands member for member, but 8, 50 and 66 have no member here, so casting
    /// them gives an unnamed value.
    /// </summary>
    public enum GeneralFrameCommands
    { 
        BL_COMMAND_RESET_BLOCK_NUMBER = 1,	// method 1			
        B_COMMAND_START_LOADER,			// method 2			
        B_COMMAND_EXIT_BOOTLOADER,			// method 3			
        BL_COMMAND_ERASE,					// method 4			
        BL_COMMAND_OPEN_RELAY,				// method 5			
        BL_COMMAND_CLOSE_RELAY,				// method 6			
        BL_COMMAND_WRITE,					// method 7			

        B_COMMAND_GET_BOOT_INFO = 30,		// method 30		
        B_COMMAND_GET_DEVICE,				// method 31		
        B_COMMAND_GET_BAUD_RATE,			// method 32		

        B_COMMAND_SET_KEY = 60,			// method 60		
        B_COMMAND_SET_BAUD_RATE,		// method 61		
        B_COMMAND_SET_RESPONSE_LEVEL,	// method 62		
        BL_COMMAND_SET_CIPHER,			// method 63		
        BL_COMMAND_SET_MEMORY_AREA,		// method 64		
        BL_COMMAND_SET_FILE_NAME		// method 65		
    }
}
