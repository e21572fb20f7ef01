// Stand-in for AutoMate's utility library (AutoMate.Utilities.v10): checksums of local files.
using System;
using System.IO;
using System.IO.Hashing;
using System.Security.Cryptography;

namespace AutoMate.Utilities.v10.Checksum
{
    /// <summary>
    ///     The kinds of checksum, named as the FTP HASH command names them.
    /// </summary>
    public enum ChecksumTypes
    {
        CRC,
        MD5,
        SHA1,
        SHA256
    }

    public static class FileChecksum
    {
        /// <summary>
        ///     The checksum of a file as uppercase hex, as an FTP server gives it for the same bytes.
        /// </summary>
        public static string GetFileChecksum(string path, ChecksumTypes type)
        {
            using (var stream = File.OpenRead(path))
            {
                switch (type)
                {
                    case ChecksumTypes.CRC:
                        var crc = new Crc32();
                        crc.Append(stream);
                        return crc.GetCurrentHashAsUInt32().ToString("X8");
                    case ChecksumTypes.MD5:
                        return Convert.ToHexString(MD5.HashData(stream));
                    case ChecksumTypes.SHA1:
                        return Convert.ToHexString(SHA1.HashData(stream));
                    default:
                        return Convert.ToHexString(SHA256.HashData(stream));
                }
            }
        }
    }
}
