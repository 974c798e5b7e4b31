using System;

namespace Mboot
{
    /// <summary>
    /// Class for mapping the error codes to text.
    /// </summary>
    public static class MbootErrors
    {
        /// <summary>
        /// Returns the correct error text based on the error number.
        /// </summary>
        /// <param name="number">The error number.</param> 
        /// <returns name="str">the error text.</returns>
        public static string GetErrorText(int number)
        {
            // Only two codes get custom text. Any other number uses its Responses name, and a
            // number with no matching member prints as digits, for example "42 = 42".
            switch (number)
            {
                case (int)Responses.BL_ERROR_BAD_CHECKSUM:
                    return "Error Bad Checksum = " + number;
                case (int)Responses.BL_ERROR_BUFFER_OVERFLOW:
                    return "Error Buffer Overflow = " + number;
                default:
                    return ((Responses)number).ToString() + " = " + number;
            }
        }
    }
}
