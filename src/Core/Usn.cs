/*
 * Decodes raw NTFS USN change journal records from a byte buffer into UsnRecord objects and labels
 * their reason bits. Parse reads records placed back to back between offset and end, using fixed
 * field offsets for versions 2 and 3. Classify maps a record's Reason to "deleted", "renamed" or
 * "".
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WarpSentinel.Core
{
    /// <summary>One USN journal record: file and parent references, time (FILETIME), reason bits and name.</summary>
    public sealed class UsnRecord
    {
        /// <summary>
        /// For version 3 records only the first 8 bytes of each 16-byte reference are kept (fields
        /// at offsets 8 and 24).
        /// </summary>
        public ulong Frn, ParentFrn;
        /// <summary>
        /// Raw FILETIME value; it is not converted here.
        /// </summary>
        public long TimeStamp;
        public uint Reason;
        public string Name = "";
    }

    // Rekordy dziennika zmian USN (NTFS) i ich podział na powody.
    public static class UsnParser
    {
        public const uint ReasonFileDelete = 0x0000_0200;
        public const uint ReasonRenameOldName = 0x0000_1000;
        public const uint ReasonClose = 0x8000_0000;

        // Rekordy w wersji 2 i 3; pozostałe wersje są pomijane.
        public static int Parse(byte[] buf, int offset, int end, List<UsnRecord> output)
        {
            // Appends to output without clearing it and returns how many records this call added.
            int count = 0;
            int pos = offset;
            while (pos + 8 <= end)
            {
                int recLen = BitConverter.ToInt32(buf, pos);
                // Stops at the first record shorter than 60 bytes or running past end; this also
                // keeps a zero length from looping forever.
                if (recLen < 60 || pos + recLen > end) break;
                ushort major = BitConverter.ToUInt16(buf, pos + 4);

                var rec = new UsnRecord();
                int nameLen, nameOff;
                // Version 3 records need 76 bytes for their name fields; shorter ones and other
                // versions are stepped over by recLen.
                if (major == 2 && recLen >= 60)
                {
                    rec.Frn = BitConverter.ToUInt64(buf, pos + 8);
                    rec.ParentFrn = BitConverter.ToUInt64(buf, pos + 16);
                    rec.TimeStamp = BitConverter.ToInt64(buf, pos + 32);
                    rec.Reason = BitConverter.ToUInt32(buf, pos + 40);
                    nameLen = BitConverter.ToUInt16(buf, pos + 56);
                    nameOff = BitConverter.ToUInt16(buf, pos + 58);
                }
                else if (major == 3 && recLen >= 76)
                {
                    rec.Frn = BitConverter.ToUInt64(buf, pos + 8);
                    rec.ParentFrn = BitConverter.ToUInt64(buf, pos + 24);
                    rec.TimeStamp = BitConverter.ToInt64(buf, pos + 48);
                    rec.Reason = BitConverter.ToUInt32(buf, pos + 56);
                    nameLen = BitConverter.ToUInt16(buf, pos + 72);
                    nameOff = BitConverter.ToUInt16(buf, pos + 74);
                }
                else { pos += recLen; continue; }

                // nameLen is in bytes of UTF-16, so 20 gives 10 characters. Records whose name is
                // empty or lies outside the record are dropped and not counted.
                if (nameOff + nameLen <= recLen && nameLen > 0)
                {
                    rec.Name = Encoding.Unicode.GetString(buf, pos + nameOff, nameLen);
                    output.Add(rec);
                    count++;
                }
                pos += recLen;
            }
            return count;
        }

        // Usunięcie liczy się dopiero razem z zamknięciem (CLOSE); zmiana nazwy po starej nazwie.
        public static string Classify(uint reason)
        {
            // 0x80000200 gives "deleted", while 0x200 alone gives "". Delete is tested before
            // rename, so 0x80001200 also gives "deleted"; 0x1000 gives "renamed".
            if ((reason & ReasonFileDelete) != 0 && (reason & ReasonClose) != 0) return "deleted";
            if ((reason & ReasonRenameOldName) != 0) return "renamed";
            return "";
        }
    }
}
