/*
 * Builds driver-card dumps byte by byte in the block layout DDDFile.Read parses. Each known file
 * is written as a data block followed by a 128-byte signature block, among zero-filled blocks the
 * reader must skip. Number writes big-endian integers, Name prefixes the code-page byte 5 and
 * pads, and Time writes seconds since 1970. Write stores a dump as a file for jobs that take a
 * path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CardReader.Tests
{
    /// <summary>
    /// Builds driver-card dumps in the layout of ../shared/ddd-format.md: two days of activity in a
    /// ring of 60 bytes starting at ringStart, and three vehicle records of which the second is empty.
    /// </summary>
    static class Dumps
    {
        public static byte[] Dump(string cardNumber, string surname, int ringStart)
        {
            // Field order and widths follow DriverIdentification, 143 bytes in all. The card
            // number must be exactly 16 ASCII characters to keep the later offsets.
            byte[] identification = Join(new byte[] { 58 }, Encoding.ASCII.GetBytes(cardNumber), Name("ГИБДД", 36),
                Time(2020, 1, 10), Time(2020, 1, 10), Time(2025, 1, 10), Name(surname, 36), Name("Иван", 36),
                new byte[] { 0x19, 0x85, 0x06, 0x15 }, Encoding.ASCII.GetBytes("ru"));
            // 36 + 1 + 16 = 53 bytes, the licence layout.
            byte[] licence = Join(Name("ГИБДД", 36), new byte[] { 58 }, Encoding.ASCII.GetBytes("7700123456".PadRight(16)));
            // ActivityChangeInfo: slot << 15 | driving status << 14 | card << 13 | activity << 11 | minute
            byte[] day1 = Day(0, Time(2024, 3, 1), 120, 0, 3 << 11 | 480, 1 << 14 | 2 << 11 | 600, 1 << 15 | 1 << 14 | 1 << 13 | 1 << 11 | 700);
            // Day 1 has four changes, so its record is 12 + 8 = 20 bytes, and day 2 points back by
            // that length.
            byte[] day2 = Day(day1.Length, Time(2024, 3, 2), 80, 0, 1 << 13 | 3 << 11 | 360);
            byte[] records = Join(day1, day2);
            byte[] ring = new byte[60];
            // Records are laid into the ring modulo 60. With ringStart 34, day 2 starts at 34 + 20
            // = 54 and its date fills ring bytes 58, 59, 0 and 1.
            for (int k = 0; k < records.Length; k++)
                ring[(ringStart + k) % ring.Length] = records[k];
            // The two pointers give the ring offsets of day 1 and day 2, e.g. 34 and (34 + 20) %
            // 60 = 54.
            byte[] activity = Join(Number(ringStart, 2), Number((ringStart + day1.Length) % ring.Length, 2), ring);
            // The leading 2 is the pointer word. The middle record is 31 zero bytes with no
            // first-use time, so VehiclesUsed drops it.
            byte[] vehicles = Join(Number(2, 2), Vehicle(1000, 1200, Time(2024, 3, 1, 8, 0), Time(2024, 3, 1, 18, 30), "A123BC77"),
                new byte[31], Vehicle(1200, 1280, Time(2024, 3, 2, 6, 0), Time(2024, 3, 2, 12, 0), "B456CD77"));
            // Five single bytes, then ring length 60 as ActivityStructureLength, 3 vehicle records
            // and one last byte, 10 bytes in all.
            byte[] application = Join(new byte[] { 1, 0, 1, 6, 6 }, Number(ring.Length, 2), Number(3, 2), new byte[] { 10 });
            // Blocks 0x0002, 0x0005, 0xC100, 0xC108 and file 0x050E match no known FID and exist
            // only to be skipped.
            return Join(Block(0x0002, 0, new byte[25]), Block(0x0005, 0, new byte[8]), File(0x0501, application),
                Block(0xC100, 0, new byte[194]), Block(0xC108, 0, new byte[194]), File(0x0520, identification),
                File(0x050E, new byte[4]), File(0x0521, licence), File(0x0504, activity), File(0x0505, vehicles));
        }

        public static string Write(string name, byte[] dump)
        {
            // Path.Combine throws when XDG_DATA_HOME is unset.
            string path = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), name);
            System.IO.File.WriteAllBytes(path, dump);
            return path;
        }

        static byte[] Day(int previousLength, byte[] date, int distance, params int[] changes)
        {
            // The record holds the previous record's length, this record's length of 12 + 2 per
            // change, the date, two fixed bytes, the distance and the changes.
            return Join(Number(previousLength, 2), Number(12 + 2 * changes.Length, 2), date, new byte[] { 0, 1 },
                Number(distance, 2), Join(changes.Select(c => Number(c, 2)).ToArray()));
        }

        static byte[] Vehicle(int begin, int end, byte[] firstUse, byte[] lastUse, string registration)
        {
            // The nation byte is 58. The next byte, 1, starts the 14-byte name and selects Latin-1
            // in ReadName, followed by 13 padded characters and 2 trailing bytes: 14 + 2 + 13 + 2
            // = 31.
            return Join(Number(begin, 3), Number(end, 3), firstUse, lastUse, new byte[] { 58, 1 },
                Encoding.ASCII.GetBytes(registration.PadRight(13)), new byte[] { 0, 1 });
        }

        static byte[] File(int fid, byte[] data)
        {
            // Every file gets a 128-byte type-1 signature block, which Read skips.
            return Join(Block(fid, 0, data), Block(fid, 1, new byte[128]));
        }

        static byte[] Block(int fid, byte type, byte[] data)
        {
            return Join(Number(fid, 2), new byte[] { type }, Number(data.Length, 2), data);
        }

        static byte[] Name(string text, int count)
        {
            // The text is written in ISO-8859-5 and padded to count - 1 characters. Longer text is
            // not cut and would shift later offsets.
            return Join(new byte[] { 5 }, Encoding.GetEncoding(28595).GetBytes(text.PadRight(count - 1)));
        }

        static byte[] Time(int year, int month, int day, int hour = 0, int minute = 0)
        {
            // Both DateTimes have unspecified kind, so the difference counts the time as UTC, as
            // ReadTimeReal reads it.
            return Number((long)(new DateTime(year, month, day, hour, minute, 0) - new DateTime(1970, 1, 1)).TotalSeconds, 4);
        }

        static byte[] Number(long value, int count)
        {
            // Writes the highest byte first, e.g. Number(300, 2) gives 01 2C. Bits beyond count
            // bytes are dropped.
            return Enumerable.Range(0, count).Select(i => (byte)(value >> (8 * (count - 1 - i)))).ToArray();
        }

        static byte[] Join(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
