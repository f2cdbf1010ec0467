/*
 * Turns a parsed card dump into an xlsx workbook held in memory, with three sheets. The driver
 * sheet has one field/value row per section property, the activity sheet one row per activity
 * change, and the vehicle sheet one row per vehicle record. Each sheet is a list of dictionaries
 * whose keys become the column headers. MiniExcel writes all three sheets into a MemoryStream, and
 * the stream's bytes are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CardReader.Reading;
using CardReader.Reading.sections;
using MiniExcelLibs;

namespace CardReader {
    /// <summary>
    /// The workbook of a dump: the driver, the activities and the vehicles. Dates and times are
    /// UTC text, a value that is not set is an empty cell, enum values are written by name.
    /// </summary>
    public static class ExcelSaver {

        public static byte[] WriteExcel(DDDFile file) {
            List<Dictionary<string, object>> driver = new List<Dictionary<string, object>>();
            // Sections are read by reflection, so each public property becomes one row, and a
            // section absent from the dump adds none. With all three present that is 10 + 3 + 7 =
            // 20 rows.
            foreach (object section in new object[] { file.DriverIdentification, file.DrivingLicenceInfo, file.CardApplicationIdentification }) {
                if (section == null) continue;
                foreach (var property in section.GetType().GetProperties()) {
                    // A nullable date that holds a value boxes as a plain DateTime, so Format
                    // matches it. An unset date boxes as null and stays an empty cell.
                    driver.Add(new Dictionary<string, object> { { "Поле", property.Name }, { "Значение", Format(property.GetValue(section), "yyyy-MM-dd") } });
                }
            }

            // A dump without activity data yields an empty sheet instead of a null reference.
            List<ActivityDay> days = file.DriverActivityData?.Days ?? new List<ActivityDay>();
            // Each day's date and distance repeat on every change of that day. Minutes is End -
            // Start, e.g. 600 - 480 = 120.
            var activities = days.SelectMany(day => day.Changes.Select(c => new Dictionary<string, object> {
                { "Дата", Format(day.Date, "yyyy-MM-dd") },
                { "Начало", Time(c.Start) },
                { "Конец", Time(c.End) },
                { "Минут", c.End - c.Start },
                { "Деятельность", c.Activity.ToString() },
                { "Слот", c.Slot.ToString() },
                { "Режим", c.DrivingState.ToString() },
                { "Карта", c.Card.ToString() },
                { "Пробег за сутки", day.DayDistance },
            })).ToList();

            List<VehicleRecord> records = file.VehiclesUsed?.Records ?? new List<VehicleRecord>();
            // Mileage is OdometerEnd - OdometerBegin, e.g. 1200 - 1000 = 200.
            var vehicles = records.Select(v => new Dictionary<string, object> {
                { "Госномер", v.RegistrationNumber },
                { "Страна", v.RegistrationNation },
                { "Одометр начало", v.OdometerBegin },
                { "Одометр конец", v.OdometerEnd },
                { "Пробег", v.OdometerEnd - v.OdometerBegin },
                { "Начало использования", Format(v.FirstUse, "yyyy-MM-dd HH:mm") },
                { "Конец использования", Format(v.LastUse, "yyyy-MM-dd HH:mm") },
            }).ToList();

            Dictionary<string, object> sheets = new Dictionary<string, object> {
                { "Водитель", driver },
                { "Деятельность", activities },
                { "Транспорт", vehicles },
            };
            using (MemoryStream stream = new MemoryStream()) {
                // Given a dictionary, SaveAs writes one sheet per entry, named by its key.
                stream.SaveAs(sheets);
                return stream.ToArray();
            }
        }

        static object Format(object value, string dateFormat) {
            // Only DateTime values are reformatted; everything else, including null, passes
            // through unchanged.
            if (value is DateTime date) return date.ToString(dateFormat);
            return value;
        }

        static string Time(int minute) {
            // Minutes of the day become hh:mm, e.g. 700 gives 11:40. 1440 gives 24:00 rather than
            // wrapping to 00:00.
            return $"{minute / 60:00}:{minute % 60:00}";
        }
    }
}
