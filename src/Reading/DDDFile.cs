/*
 * Parses a driver-card dump into its five known sections. Read walks the block list and hands each
 * data block to ReadSection. ReadSection finds the matching card file by FID through Files and
 * CardReader.DataSections, then builds that section. The static helpers decode the big-endian
 * integers, BCD dates, times and code-paged text that the section constructors read at fixed
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CardReader.Reading.sections;

namespace CardReader.Reading
{
    /// <summary>
    /// Файл выгрузки карты водителя (.ddd): блоки из FID, типа (00 - данные, 01 - подпись), длины и данных.
    /// Читаются пять файлов карты, остальные блоки и подписи пропускаются.
    /// </summary>
    public class DDDFile
    {
        /// <summary>
        /// Links each card file name to the section it fills. The FID comes from
        /// CardReader.DataSections under the same key.
        /// </summary>
        static readonly Dictionary<string, CardFileSectionTypes> Files = new Dictionary<string, CardFileSectionTypes>
        {
            { "EF_Application_Identification", CardFileSectionTypes.CardApplicationIdentification },
            { "EF_Identification", CardFileSectionTypes.DriverIdentification },
            { "EF_Driving_Licence_info", CardFileSectionTypes.DrivingLicenceInfo },
            { "EF_Driver_Activity_Data", CardFileSectionTypes.DriverActivityData },
            { "EF_Vehicles_Used", CardFileSectionTypes.VehiclesUsed },
        };

        /// <summary>
        /// Each section stays null when its block is absent; Read requires only
        /// DriverIdentification.
        /// </summary>
        public CardApplicationIdentification CardApplicationIdentification { get; private set; }
        public DriverIdentification DriverIdentification { get; private set; }
        public DrivingLicenceInfo DrivingLicenceInfo { get; private set; }
        public DriverActivityData DriverActivityData { get; private set; }
        public VehiclesUsed VehiclesUsed { get; private set; }

        public static DDDFile Read(byte[] bytes)
        {
            DDDFile file = new DDDFile();
            int pos = 0;
            // Each pass consumes one 5-byte header and its data: two FID bytes, a type byte and a
            // big-endian two-byte length.
            while (pos < bytes.Length)
            {
                if (pos + 5 > bytes.Length)
                    throw new Exception("Заголовок блока по смещению " + pos + " выходит за конец файла");
                // Example: the header 05 20 00 00 8F gives length 143, and the next block starts
                // 148 bytes further on.
                int length = (int)ReadUInt(bytes, pos + 3, 2);
                // A truncated last block throws here instead of reading past the array.
                if (pos + 5 + length > bytes.Length)
                    throw new Exception("Блок по смещению " + pos + " длиной " + length + " выходит за конец файла");
                // Only data blocks are parsed. Signatures and unknown blocks are passed over by
                // the pos step below.
                if (bytes[pos + 2] == 0x00)
                {
                    byte[] data = new byte[length];
                    Array.Copy(bytes, pos + 5, data, 0, length);
                    // A block with an unknown FID matches nothing in ReadSection, and a repeated
                    // FID overwrites the earlier section.
                    file.ReadSection(bytes[pos], bytes[pos + 1], data);
                }
                pos += 5 + length;
            }
            // A dump without identification is rejected even if other sections parsed.
            if (file.DriverIdentification == null)
                throw new Exception("В файле нет EF_Identification");
            return file;
        }

        void ReadSection(byte fid0, byte fid1, byte[] data)
        {
            foreach (KeyValuePair<string, CardFileSectionTypes> f in Files)
            {
                byte[] path = CardReader.DataSections[f.Key].path;
                // A block can match only one entry, since the five paths differ.
                if (path[0] != fid0 || path[1] != fid1)
                    continue;
                try
                {
                    switch (f.Value)
                    {
                        case CardFileSectionTypes.CardApplicationIdentification: CardApplicationIdentification = new CardApplicationIdentification(data); break;
                        case CardFileSectionTypes.DriverIdentification: DriverIdentification = new DriverIdentification(data); break;
                        case CardFileSectionTypes.DrivingLicenceInfo: DrivingLicenceInfo = new DrivingLicenceInfo(data); break;
                        case CardFileSectionTypes.DriverActivityData: DriverActivityData = new DriverActivityData(data); break;
                        case CardFileSectionTypes.VehiclesUsed: VehiclesUsed = new VehiclesUsed(data); break;
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // Section constructors index the array directly, so a block shorter than its
                    // layout ends here, reported under the card file's name.
                    throw new Exception("Файл " + f.Key + " короче, чем нужно");
                }
            }
        }

        /// <summary>
        /// Reads count bytes as a big-endian unsigned integer, e.g. 00 03 E8 gives 1000.
        /// </summary>
        internal static long ReadUInt(byte[] data, int offset, int count)
        {
            long value = 0;
            for (int i = 0; i < count; i++)
                value = value << 8 | data[offset + i];
            return value;
        }

        /// <summary>
        /// Each byte holds two decimal digits, high nibble first, e.g. 19 85 gives 1985. Nibbles
        /// are taken as digits as they stand.
        /// </summary>
        internal static int ReadBcd(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
                value = value * 100 + (data[offset + i] >> 4) * 10 + (data[offset + i] & 0x0F);
            return value;
        }

        /// <summary>
        /// TimeReal: секунды с 1970-01-01 UTC, 0 - не задано.
        /// </summary>
        internal static DateTime? ReadTimeReal(byte[] data, int offset)
        {
            long seconds = ReadUInt(data, offset, 4);
            if (seconds == 0)
                return null;
            // The result has DateTimeKind.Utc.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        /// <summary>
        /// Datef: yyyy mm dd в BCD, все нули - не задано.
        /// </summary>
        internal static DateTime? ReadDatef(byte[] data, int offset)
        {
            if (ReadUInt(data, offset, 4) == 0)
                return null;
            // Example: 19 85 06 15 gives 1985-06-15 with unspecified kind. An impossible value
            // such as month 13 makes the DateTime constructor throw.
            return new DateTime(ReadBcd(data, offset, 2), ReadBcd(data, offset + 2, 1), ReadBcd(data, offset + 3, 1));
        }

        /// <summary>
        /// Первый байт - часть ISO/IEC 8859 (1 - Latin-1, 5 - кириллица), затем текст, дополненный пробелами.
        /// </summary>
        internal static string ReadName(byte[] data, int offset, int count)
        {
            Encoding encoding;
            try
            {
                // 28590 plus the part number selects the ISO-8859 code page, e.g. part 5 gives
                // 28595.
                encoding = Encoding.GetEncoding(28590 + data[offset]);
            }
            catch (Exception)
            {
                // An unknown part number falls back to Latin-1.
                encoding = Encoding.GetEncoding(28591);
            }
            // count includes the code-page byte, so a 36-byte field yields 35 characters before
            // Trim drops the padding.
            return encoding.GetString(data, offset + 1, count - 1).Trim();
        }

        internal static string ReadAscii(byte[] data, int offset, int count)
        {
            // Trim drops padding spaces, and bytes above 127 decode as '?'.
            return Encoding.ASCII.GetString(data, offset, count).Trim();
        }
    }
}
