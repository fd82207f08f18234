namespace Flasher.UI.Avalon.Extensions
{
    internal static class ByteArrayExtensions
    {
        /// <summary>
        /// XOR of the first count bytes, the checksum that ends a DS2 frame.
        /// </summary>
        internal static byte Xor(this byte[] data, int count)
        {
            byte xor = 0;
            for (int i = 0; i < count; i++)
            {
                xor ^= data[i];
            }

            return xor;
        }

        /// <summary>
        /// The value as count bytes, most significant first, as the unit takes addresses and
        /// lengths.
        /// </summary>
        internal static byte[] ToBigEndian(this int value, int count)
        {
            var bytes = new byte[count];
            for (int i = count - 1; i >= 0; i--, value >>= 8)
            {
                bytes[i] = (byte)value;
            }

            return bytes;
        }
    }
}
