namespace Mboot
{
    /// <summary>
    /// Represents possible responses received from the COMPONENT
    /// after sending bootloader commands
    /// </summary>
    public enum Responses
    { 
		//standard responses
        BL_RESPONSE_OK = 100,
        /// <summary>
        /// Response codes start at 100, clear of error codes 0 to 3 and exceptions 50 to 60.
        /// </summary>
        BL_RESPONSE_ERROR = 101,
        BL_RESPONSE_BOOT_INFO = 102,
        BL_RESPONSE_DEVICE = 103,
		BL_RESPONSE_BLOCK_OK = 104,
        BL_RESPONSE_RESETTING = 105,
        BL_RESPONSE_BAUD_RATE = 106,
        BL_RESPONSE_READ = 107,
    

		//list of error codes which could be received as a result of
		//ReceiveState_X (was BL_ERROR)						
		BL_NO_ERROR = 0,

		// critical errors after which
		// processor must be reseted
		BL_ERROR_UNKNOWN = 1,
		BL_ERROR_BAD_CHECKSUM = 2,
		BL_ERROR_BUFFER_OVERFLOW = 3,


		// recoverable errors
		BL_EXCEPTION_UNKNOWN_TRANSPORT_FRAME = 50,
		/// <summary>
		/// These count up from 50 by order, ending at 60; inserting a member renumbers everything
		/// after it.
		/// </summary>
		BL_EXCEPTION_UNKNOWN_APPLICATION_FRAME,
		BL_EXCEPTION_NOT_IMPLEMENTED,
		BL_EXCEPTION_RECEIVE_TIMEOUT,
		BL_EXCEPTION_ERROR_BLOCK_SIZE,
		BL_EXCEPTION_BLOCK_NUMBER,
		BL_EXCEPTION_NOT_RELAYING,
        BL_EXCEPTION_BAD_CRC,
        BL_EXCEPTION_ILLEGAL_ARGUMENT,
        BL_EXCEPTION_OPERATION_FAILED,
        BL_EXCEPTION_SEQURITY_VIOLATION
	}
}
