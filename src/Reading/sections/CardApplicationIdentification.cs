/*
 * Decodes the 10-byte application identification block at fixed offsets. Single bytes are taken as
 * they stand, and two-byte counts are read big-endian through DDDFile.ReadUInt.
 */
namespace CardReader.Reading.sections
{
    /// <summary>
    /// EF_Application_Identification
    /// </summary>
    public class CardApplicationIdentification
    {
        public byte TypeOfTachographCardId { get; }
        public int CardStructureVersion { get; }
        public byte NoOfEventsPerType { get; }
        public byte NoOfFaultsPerType { get; }
        public int ActivityStructureLength { get; }
        public int NoOfCardVehicleRecords { get; }
        public byte NoOfCardPlaceRecords { get; }

        /// <summary>
        /// Needs at least 10 bytes. A shorter block throws IndexOutOfRangeException, which DDDFile
        /// turns into a message naming the file.
        /// </summary>
        public CardApplicationIdentification(byte[] data)
        {
            TypeOfTachographCardId = data[0];
            CardStructureVersion = (int)DDDFile.ReadUInt(data, 1, 2);
            NoOfEventsPerType = data[3];
            NoOfFaultsPerType = data[4];
            // In the test dumps this is 60, the size of the activity ring.
            ActivityStructureLength = (int)DDDFile.ReadUInt(data, 5, 2);
            NoOfCardVehicleRecords = (int)DDDFile.ReadUInt(data, 7, 2);
            NoOfCardPlaceRecords = data[9];
        }
    }
}
