// Stands in for the maker's common library (appupdatercommon), which no registry serves:
// reads the timestamp of a file's Authenticode signature from the file itself.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace appupdatercommon.helpers
{
    public static class WinCrypt
    {
        // DER encodings of the object identifiers 1.2.840.113549.1.9.6 (countersignature) and 1.2.840.113549.1.9.5 (signingTime).
        private static readonly byte[] CounterSignatureOid = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x09, 0x06 };
        private static readonly byte[] SigningTimeOid = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x09, 0x05 };
        private const byte UtcTimeTag = 0x17;

        /// <summary>
        /// Returns the UTC signing time of the timestamp countersignature in the signed file,
        /// or DateTime.MinValue when its signature has no timestamp.
        /// </summary>
        public static DateTime GetTimestamp(string file)
        {
            byte[] signature = ReadSignature(File.ReadAllBytes(file));
            int at = signature == null ? -1 : IndexOf(signature, CounterSignatureOid, 0);
            if (at >= 0)
            {
                at = IndexOf(signature, SigningTimeOid, at);
            }
            if (at < 0)
            {
                return DateTime.MinValue;
            }
            // The attribute's values follow the identifier: a SET holding one UTCTime or GeneralizedTime.
            int time = at + SigningTimeOid.Length + 2;
            string text = Encoding.ASCII.GetString(signature, time + 2, signature[time + 1]);
            return DateTime.ParseExact(text, signature[time] == UtcTimeTag ? "yyMMddHHmmss'Z'" : "yyyyMMddHHmmss'Z'",
                                       CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Returns the PKCS #7 signed data of a PE file's certificate table, or null when the file has none.
        /// </summary>
        private static byte[] ReadSignature(byte[] image)
        {
            // The PE header's offset is at 0x3C. Its optional header follows the 4-byte signature and the 20-byte
            // file header; the data directories start 96 bytes into it (112 for PE32+, magic 0x20B), and the
            // fifth directory gives the certificate table's file offset and size.
            int optionalHeader = BitConverter.ToInt32(image, 0x3C) + 24;
            int directory = optionalHeader + (BitConverter.ToUInt16(image, optionalHeader) == 0x20B ? 112 : 96) + 4 * 8;
            int offset = BitConverter.ToInt32(image, directory);
            int size = BitConverter.ToInt32(image, directory + 4);
            if (size <= 8)
            {
                return null;
            }
            // Each entry is a WIN_CERTIFICATE: length (4 bytes), revision (2), type (2), then the signed data.
            var signature = new byte[size - 8];
            Array.Copy(image, offset + 8, signature, 0, signature.Length);
            return signature;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
