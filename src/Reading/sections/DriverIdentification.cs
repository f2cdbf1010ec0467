/*
 * Decodes the identification block at fixed offsets. It uses ASCII for the card number and
 * language, ReadName for the code-paged names, TimeReal for the card dates and BCD for the birth
 * date.
 */
using System;

namespace CardReader.Reading.sections
{
    /// <summary>
    /// EF_Identification
    /// </summary>
    public class DriverIdentification
    {
        public byte CardIssuingMemberState { get; }
        public string CardNumber { get; }
        public string CardIssuingAuthorityName { get; }
        public DateTime? CardIssueDate { get; }
        public DateTime? CardValidityBegin { get; }
        public DateTime? CardExpiryDate { get; }
        public string CardHolderSurname { get; }
        public string CardHolderFirstNames { get; }
        public DateTime? CardHolderBirthDate { get; }
        public string CardHolderPreferredLanguage { get; }

        /// <summary>
        /// Fields are laid end to end: 1 + 16 + 36 + 3×4 + 36 + 36 + 4 + 2 = 143 bytes, the length
        /// in CardReader.DataSections.
        /// </summary>
        public DriverIdentification(byte[] data)
        {
            CardIssuingMemberState = data[0];
            CardNumber = DDDFile.ReadAscii(data, 1, 16);
            CardIssuingAuthorityName = DDDFile.ReadName(data, 17, 36);
            // Times stored as zero stay null and show as empty cells in the workbook.
            CardIssueDate = DDDFile.ReadTimeReal(data, 53);
            CardValidityBegin = DDDFile.ReadTimeReal(data, 57);
            CardExpiryDate = DDDFile.ReadTimeReal(data, 61);
            CardHolderSurname = DDDFile.ReadName(data, 65, 36);
            CardHolderFirstNames = DDDFile.ReadName(data, 101, 36);
            CardHolderBirthDate = DDDFile.ReadDatef(data, 137);
            CardHolderPreferredLanguage = DDDFile.ReadAscii(data, 141, 2);
        }
    }
}
