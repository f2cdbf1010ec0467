/*
 * Splits the vehicles-used block into fixed 31-byte records after a two-byte pointer, which is not
 * read. Only records with a first-use time are kept. VehicleRecord decodes one record at the
 * offset it is given.
 */
using System;
using System.Collections.Generic;

namespace CardReader.Reading.sections
{
    /// <summary>
    /// EF_Vehicles_Used: указатель на самую новую запись и записи по 31 байту.
    /// </summary>
    public class VehiclesUsed
    {
        /// <summary>
        /// В порядке файла, без пустых записей (vehicleFirstUse = 0)
        /// </summary>
        public List<VehicleRecord> Records { get; } = new List<VehicleRecord>();

        public VehiclesUsed(byte[] data)
        {
            // A trailing part shorter than 31 bytes is ignored. For example, 2 + 3×31 = 95 bytes
            // gives records at offsets 2, 33 and 64.
            for (int offset = 2; offset + 31 <= data.Length; offset += 31)
            {
                // offset + 6 is the first-use time, and a zero there marks an empty slot.
                if (DDDFile.ReadUInt(data, offset + 6, 4) != 0)
                    Records.Add(new VehicleRecord(data, offset));
            }
        }
    }

    public class VehicleRecord
    {
        public int OdometerBegin { get; }
        public int OdometerEnd { get; }
        public DateTime? FirstUse { get; }
        public DateTime? LastUse { get; }
        public byte RegistrationNation { get; }
        public string RegistrationNumber { get; }

        /// <summary>
        /// The record uses 3 + 3 odometer bytes, 4 + 4 time bytes, 1 nation byte and a 14-byte
        /// name, 29 bytes in all; the last 2 of the 31 are not read.
        /// </summary>
        public VehicleRecord(byte[] data, int offset)
        {
            OdometerBegin = (int)DDDFile.ReadUInt(data, offset, 3);
            OdometerEnd = (int)DDDFile.ReadUInt(data, offset + 3, 3);
            FirstUse = DDDFile.ReadTimeReal(data, offset + 6);
            LastUse = DDDFile.ReadTimeReal(data, offset + 10);
            RegistrationNation = data[offset + 14];
            RegistrationNumber = DDDFile.ReadName(data, offset + 15, 14);
        }
    }
}
