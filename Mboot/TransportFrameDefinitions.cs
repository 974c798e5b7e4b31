namespace Mboot
{
    /// <summary>
    /// Frame defination in SUT-case
    /// </summary>
    public enum TransportFrameDefinitions
    {   //         Frame field content (Extended)
		ENCRYPTED = 0x45, // [  'E'   ][  'X'   ][  'T'   ][  'E'   ][  'Z' | 'X' | 'Y']	[Start - character]
		PLAIN     = 0x50, // [  'P'   ][  'L'   ][  'A'   ][  'I'   ][  'Z' | 'X' | 'Y']	[Start - character]
		/// <summary>
		/// Script commands share the plain type byte.
		/// </summary>
		SCRIPT_COMMAND = PLAIN,

        /// <summary>
        /// These are byte positions inside a frame, not type bytes.
        /// </summary>
        TYPE = 0,
		LEVEL = 1,
		LENGTH_H  = 2,
		LENGTH_L  = 3,
		DATA = 4
	}
}
