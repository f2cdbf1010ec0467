/*
 * Decodes the licence block as a 36-byte code-paged authority name, a one-byte nation code and a
 * 16-byte ASCII number: 36 + 1 + 16 = 53 bytes.
 */
namespace CardReader.Reading.sections
{
    /// <summary>
    /// EF_Driving_Licence_Info
    /// </summary>
    public class DrivingLicenceInfo
    {
        public string DrivingLicenceIssuingAuthority { get; }
        public byte DrivingLicenceIssuingNation { get; }
        public string DrivingLicenceNumber { get; }

        public DrivingLicenceInfo(byte[] data)
        {
            DrivingLicenceIssuingAuthority = DDDFile.ReadName(data, 0, 36);
            DrivingLicenceIssuingNation = data[36];
            DrivingLicenceNumber = DDDFile.ReadAscii(data, 37, 16);
        }
    }
}
