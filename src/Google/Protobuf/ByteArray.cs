/*
 * Provides small byte array helpers: a copy that switches between Buffer.BlockCopy and a plain
 * loop depending on length, and an in-place reverse.
 */
using System;

namespace Google.Protobuf
{
    internal static class ByteArray
    {
        private const int CopyThreshold = 12;

        internal static void Copy(byte[] src, int srcOffset, byte[] dst, int dstOffset, int count)
        {
            // Counts above 12 use Buffer.BlockCopy; 12 or fewer are copied byte by byte, advancing
            // dstOffset in step with the source index.
            if (count > CopyThreshold)
            {
                Buffer.BlockCopy(src, srcOffset, dst, dstOffset, count);                
            }
            else
            {
                int stop = srcOffset + count;
                for (int i = srcOffset; i < stop; i++)
                {
                    dst[dstOffset++] = src[i];
                }
            }
        }

        /// <summary>
        /// Swaps bytes from both ends toward the middle: {1,2,3,4} becomes {4,3,2,1}, the middle
        /// byte of an odd-length array stays in place, and empty or one-byte arrays are unchanged.
        /// </summary>
        internal static void Reverse(byte[] bytes)
        {
            int i = 0;
            int j = bytes.Length - 1;
            while (i < j)
            {
                byte tmp = bytes[i];
                bytes[i] = bytes[j];
                bytes[j] = tmp;
                i++;
                j--;
            }
        }
    }
}
