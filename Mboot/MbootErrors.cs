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
            switch (number)
            {
                case 2:
                    return "Error Bad Checksum = " + number;
                case 3:
                    return "Error Buffer Overflow = " + number;
                default:
                    return ((Responses)number).ToString() + " = " + number;
            }
        }
    }
}
