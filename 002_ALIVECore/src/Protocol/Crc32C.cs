/*
 * Computes a CRC-32C checksum over a byte range with a 256-entry lookup table that is built once
 * when the type initialises, consuming one input byte per step.
 */
using System;

namespace ALIVE.Core.Protocol
{
    /// <summary>
    /// CRC-32C (Castagnoli). Protects the envelope against corruption, not
    /// against tampering.
    /// </summary>
    public static class Crc32C
    {
        private const uint Polynomial = 0x82F63B78u;

        private static readonly uint[] Table = BuildTable();

        public static uint Compute(byte[] data, int offset, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (offset < 0 || count < 0 || offset > data.Length - count)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            // The register starts at all ones and is inverted at the end, so leading zero bytes
            // still change the result and an empty range returns 0.
            uint crc = 0xFFFFFFFFu;
            int end = offset + count;
            for (int i = offset; i < end; i++)
            {
                crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }

            return ~crc;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Reflected form: shift right, and XOR in the polynomial whenever the bit
                    // shifted out was 1.
                    value = (value & 1u) != 0u ? Polynomial ^ (value >> 1) : value >> 1;
                }

                table[i] = value;
            }

            return table;
        }
    }
}
