/*
 * Mixes frame type codes, which equal the ASCII letters in their names, with field positions 0 to
 * 8 in a general frame.
 */
namespace Mboot
{
    /// <summary>
    /// Represents possible frame types
    /// </summary>
    public enum GeneralFrameDefinitions
    { 
        FRAME_TYPE_A = 0x41,
	    FRAME_TYPE_B = 0x42,
	    FRAME_TYPE_C = 0x43,
	    FRAME_TYPE_D = 0x44,

        FRAME_TYPE_Z = 0x5A,
        FRAME_TYPE_Y = 0x59,
        FRAME_TYPE_X = 0x58,

	    FRAME_START = 0,

	    FRAME_LEVEL = 1,

	    FRAME_LENGTH_H = 2,
	    FRAME_LENGTH_L = 3,

	    FRAME_NUMBER = 4,

	    FRAME_COMMAND = 5,

	    /// <summary>
	    /// Position 6, between command and data length, has no name.
	    /// </summary>
	    FRAME_DATA_LENGTH = 7,
	    FRAME_DATA_START = 8
    }
}
