/*
 * Maps each of the five card files the reader uses to its two-byte file identifier and a data
 * length. DDDFile.ReadSection matches dump blocks against these path bytes.
 */
using System.Collections.Generic;

namespace CardReader.Reading
{
    /// <summary>
    /// Файлы карты водителя: путь (FID) и длина данных. Для циклических файлов - наибольшая длина.
    /// </summary>
    public class CardReader
    {
        /// <summary>
        /// One card file, where path holds the two FID bytes high byte first and length is the data
        /// size in bytes.
        /// </summary>
        public class Section
        {
            public byte[] path;
            public int length;
        }

        /// <summary>
        /// DDDFile.Files indexes this dictionary by its own keys, so every key there must exist
        /// here.
        /// </summary>
        public static readonly Dictionary<string, Section> DataSections = new Dictionary<string, Section>
        {
            { "EF_Application_Identification", new Section { path = new byte[] { 0x05, 0x01 }, length = 10 } },
            { "EF_Identification", new Section { path = new byte[] { 0x05, 0x20 }, length = 143 } },
            { "EF_Driving_Licence_info", new Section { path = new byte[] { 0x05, 0x21 }, length = 53 } },
            { "EF_Driver_Activity_Data", new Section { path = new byte[] { 0x05, 0x04 }, length = 13780 } },
            { "EF_Vehicles_Used", new Section { path = new byte[] { 0x05, 0x05 }, length = 6202 } },
        };
    }
}
