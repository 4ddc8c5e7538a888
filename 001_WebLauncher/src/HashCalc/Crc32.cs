using System;
using System.IO;
using System.Security.Cryptography;

namespace WebLauncher.HashCalc
{
    /// <summary>
    /// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320), the checksum the update manifests
    /// carry for every file. The hash is the four bytes of the value, most significant first.
    /// </summary>
    public class Crc32 : HashAlgorithm
    {
        private static readonly uint[] Table = CreateTable();
        private uint _crc = uint.MaxValue;

        public Crc32()
        {
            HashSizeValue = 32;
        }

        public override void Initialize()
        {
            _crc = uint.MaxValue;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
                _crc = Table[(_crc ^ array[i]) & 0xFF] ^ (_crc >> 8);
        }

        protected override byte[] HashFinal()
        {
            uint value = ~_crc;
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>The hash as lower-case hex, the form the manifests use.</summary>
        public static string ToHex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>The hex CRC-32 of a file's content.</summary>
        public string Get(string path)
        {
            Initialize();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return ToHex(ComputeHash(stream));
        }

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
