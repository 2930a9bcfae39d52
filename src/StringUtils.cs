using System;

namespace OmniaWCMService
{
    /// <summary>
    /// Hex text as web clients send packets and as Header and Body go back to them.
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// "0A1b" gives { 0x0A, 0x1B }; text that is not an even number of hex digits throws
        /// FormatException.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            if (hex.Length % 2 != 0)
                throw new FormatException("odd number of hex digits");

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)((HexDigit(hex[2 * i]) << 4) | HexDigit(hex[2 * i + 1]));
            return bytes;
        }

        /// <summary>
        /// { 0x0A, 0x1B } gives "0A1B".
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        private static int HexDigit(char c)
        {
            int value = "0123456789ABCDEF".IndexOf(char.ToUpperInvariant(c));
            if (value < 0)
                throw new FormatException("'" + c + "' is not a hex digit");
            return value;
        }
    }
}
