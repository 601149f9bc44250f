/*
 * Builds a new array one byte longer, with the given byte placed before a copy of the data.
 */
using System;

namespace VeldaNix.Licenses
{

    internal static class LicenseUtils
    {
        internal static byte[] Concat(byte first, byte[] data)
        {
            // Empty data gives a one-byte array.
            byte[] result = new byte[data.Length + 1];
            result[0] = first;
            Array.Copy(data, 0, result, 1, data.Length);

            return result;
        }
    }
}
