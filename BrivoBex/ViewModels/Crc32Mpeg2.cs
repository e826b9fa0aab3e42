/*
 * Computes a 32-bit CRC over a byte array after padding it with 0xFF to a multiple of four bytes
 * and reversing the byte order inside each 4-byte word. The public method prepares the bytes.
 * ComputeChecksum then runs a table-driven, top-bit-first CRC seeded with 0xFFFFFFFF and with no
 * final XOR, rebuilding the table through GenerateCrcTable on every call.
 */
using System;

namespace BrivoBex.ViewModels
{
    public class Crc32Mpeg2
    {
        /// <summary>
        /// For i = 1 the bit reaches bit 31 after seven shifts, and the eighth shift leaves 0 ^
        /// 0x04C11DB7, so table[1] is the polynomial itself and table[0] is 0.
        /// </summary>
        private static uint[] GenerateCrcTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var value = i << 24;
                for (var j = 0; j < 8; j++)
                {
                    if ((value & 0x80000000) != 0)
                    {
                        value = (value << 1) ^ 0x04C11DB7;
                    }
                    else
                    {
                        value <<= 1;
                    }
                }
                table[i] = value;
            }
            return table;
        }

        private static uint ComputeChecksum(byte[] data)
        {
            var crcTable = GenerateCrcTable();
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                // The top byte of the running CRC is XORed with the next input byte to pick the
                // table entry. An empty array returns the seed 0xFFFFFFFF unchanged.
                var index = (crc >> 24 ^ b) & 0xFF;
                crc = (crc << 8) ^ crcTable[index];
            }
            return crc;
        }

        /// <summary>
        /// 对data进行alignment-word处理后CRC32_MPEG2计算
        /// </summary>
        /// <param name="realdata"></param>
        /// <returns></returns>
        public static uint ComputeCrc32Mpeg2LittleEndian(byte[] realdata)
        {
            // 对data进行alignment-word处理
            var alignedData = realdata;
            var remain = alignedData.Length % 4;
            if (remain != 0)
            {
                // A 6-byte input has remain 2, so two 0xFF bytes are appended to make 8. The swap
                // loop below reads four bytes at a time and needs that multiple of four.
                var padding = 4 - remain;
                var paddedData = new byte[alignedData.Length + padding];
                Buffer.BlockCopy(alignedData, 0, paddedData, 0, alignedData.Length);
                for (var i = 0; i < padding; i++)
                {
                    paddedData[alignedData.Length + i] = 0xFF;
                }
                alignedData = paddedData;
            }

            // 将alignFieldData由小端模式转成大端模式
            var bigEndianData = new byte[alignedData.Length];
            for (var i = 0; i < alignedData.Length; i += 4)
            {
                bigEndianData[i] = alignedData[i + 3];
                bigEndianData[i + 1] = alignedData[i + 2];
                bigEndianData[i + 2] = alignedData[i + 1];
                bigEndianData[i + 3] = alignedData[i];
            }

            // 计算大端模式的CRC校验和
            var checksum = ComputeChecksum(bigEndianData);

            return checksum;
        }
    }
}
