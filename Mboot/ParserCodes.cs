/*
 * Parser outcomes: negatives mean failure, zero an incomplete frame, one a complete frame.
 */
namespace Mboot
{
    public enum ParserCodes
    { 
        CommandFrameNotSupported = -3,
        CRCError = -2,
        FrameError = -1,
        FrameNotComplete = 0,
        FrameOK = 1

    }
}
