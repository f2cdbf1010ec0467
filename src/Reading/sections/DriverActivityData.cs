using System;
using System.Collections.Generic;

namespace CardReader.Reading.sections
{
    /// <summary>
    /// EF_Driver_Activity_Data: два указателя и кольцевой буфер суточных записей.
    /// Запись или её поле, дошедшие до конца буфера, продолжаются с его начала.
    /// </summary>
    public class DriverActivityData
    {
        /// <summary>
        /// От самой старой записи к самой новой.
        /// </summary>
        public List<ActivityDay> Days { get; } = new List<ActivityDay>();

        public DriverActivityData(byte[] data)
        {
            int oldest = (int)DDDFile.ReadUInt(data, 0, 2);
            int newest = (int)DDDFile.ReadUInt(data, 2, 2);
            int size = data.Length - 4;
            if (oldest >= size || newest >= size)
                throw new Exception("Указатель записи деятельности за пределами буфера");

            byte[] Ring(int position, int count)
            {
                byte[] result = new byte[count];
                for (int k = 0; k < count; k++)
                    result[k] = data[4 + (position + k) % size];
                return result;
            }

            int p = oldest;
            while (true)
            {
                int length = (int)DDDFile.ReadUInt(Ring(p, 4), 2, 2);
                // Карта без деятельности хранит буфер из нулей
                if (length < 12)
                    break;
                if (Days.Count == size / 12)
                    throw new Exception("Записи деятельности не доходят до самой новой");
                Days.Add(new ActivityDay(Ring(p, length)));
                if (p == newest)
                    break;
                p = (p + length) % size;
            }
        }
    }

    /// <summary>
    /// Суточная запись деятельности
    /// </summary>
    public class ActivityDay
    {
        public DateTime? Date { get; }
        public int DayDistance { get; }
        public List<ActivityChange> Changes { get; } = new List<ActivityChange>();

        public ActivityDay(byte[] record)
        {
            Date = DDDFile.ReadTimeReal(record, 4);
            DayDistance = (int)DDDFile.ReadUInt(record, 10, 2);
            for (int i = 12; i + 1 < record.Length; i += 2)
                Changes.Add(new ActivityChange((int)DDDFile.ReadUInt(record, i, 2)));
            // Последняя смена деятельности за сутки длится до 24:00
            for (int i = 0; i < Changes.Count; i++)
                Changes[i].End = i + 1 < Changes.Count ? Changes[i + 1].Start : 1440;
        }
    }

    /// <summary>
    /// ActivityChangeInfo: 16 бит scpaattttttttttt
    /// </summary>
    public class ActivityChange
    {
        public ReaderType Slot { get; }
        public DrivingStateType DrivingState { get; }
        public CardStateType Card { get; }
        public ActivityType Activity { get; }
        /// <summary>
        /// Минута суток (UTC), с которой началась деятельность
        /// </summary>
        public int Start { get; }
        public int End { get; set; }

        public ActivityChange(int value)
        {
            Slot = (ReaderType)(value >> 15);
            DrivingState = (DrivingStateType)((value >> 13) & 0x03);
            Card = (CardStateType)((value >> 13) & 0x01);
            Activity = (ActivityType)((value >> 11) & 0x03);
            Start = value & 0x07FF;
        }
    }
}
