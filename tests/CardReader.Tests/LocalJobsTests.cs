/*
 * Tests the Uploader jobs that run without the server: storing a dump, queuing it for statistics,
 * building the workbook and parsing a dump directly. Dumps supplies the input files, and the
 * workbook is read back with MiniExcel to compare cell text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CardReader.Reading;
using MiniExcelLibs;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one at a time, so these never overlap with
    /// ServerJobsTests on the shared Uploader.Instance and settings.
    /// </summary>
    [Collection("Uploader")]
    public class LocalJobsTests
    {
        [Fact]
        public void SaveStoresTheDumpOnceAndKeepsTheFirst()
        {
            // The slash in the name becomes a space in the stored file name, as the expected path
            // shows.
            string path = Uploader.Instance.SaveFile(new byte[] { 1, 2, 3 }, "driver/1.ddd");
            Assert.Equal(Path.Combine(Uploader.GetStorageFolder(), "driver 1.ddd"), path);
            // A second save under the same name returns an empty string and leaves the first bytes
            // in place.
            Assert.Equal("", Uploader.Instance.SaveFile(new byte[] { 4 }, "driver/1.ddd"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        }

        [Fact]
        public void AddQueuesTheDumpAsUuu()
        {
            // The queued copy takes the dump's base name with a .UUU extension.
            Uploader.Instance.CopyFile(Dumps.Write("queued.ddd", Dumps.Dump("RU00000012345600", "Иванов", 0)));
            Assert.Contains(Uploader.Instance.FilesToUpload(), f => f.Name == "queued.UUU");
        }

        [Fact]
        public void ExcelHoldsTheDriverTheActivitiesAndTheVehicles()
        {
            string xlsx = Uploader.ConverDDD2Excel(Dumps.Write("excel.ddd", Dumps.Dump("RU00000012345600", "Иванов", 0)));

            // Each row comes back as field name and value joined by '|', split here into a
            // dictionary.
            Dictionary<string, string> driver = Sheet(xlsx, "Водитель").ToDictionary(r => r.Split('|')[0], r => r.Split('|')[1]);
            // 10 identification, 3 licence and 7 application properties.
            Assert.Equal(20, driver.Count);
            Assert.Equal("RU00000012345600", driver["CardNumber"]);
            Assert.Equal("Иванов", driver["CardHolderSurname"]);
            Assert.Equal("2025-01-10", driver["CardExpiryDate"]);
            Assert.Equal("1985-06-15", driver["CardHolderBirthDate"]);
            Assert.Equal("7700123456", driver["DrivingLicenceNumber"]);
            Assert.Equal("60", driver["ActivityStructureLength"]);
            // The last change of a day runs to 24:00, e.g. 1440 - 700 = 740 minutes.
            Assert.Equal(new[] {
                "2024-03-01|00:00|08:00|480|REST|DRIVER|SINGLE|INSERTED|120",
                "2024-03-01|08:00|10:00|120|DRIVING|DRIVER|SINGLE|INSERTED|120",
                "2024-03-01|10:00|11:40|100|WORK|DRIVER|CREW|INSERTED|120",
                "2024-03-01|11:40|24:00|740|AVAILABLE|CO_DRIVER|KNOWN|NOT_INSERTED|120",
                "2024-03-02|00:00|06:00|360|REST|DRIVER|SINGLE|INSERTED|80",
                "2024-03-02|06:00|24:00|1080|DRIVING|DRIVER|UNKNOWN|NOT_INSERTED|80",
            }, Sheet(xlsx, "Деятельность"));
            // Mileage is End - Begin of the odometers, and the empty middle record is absent.
            Assert.Equal(new[] {
                "A123BC77|58|1000|1200|200|2024-03-01 08:00|2024-03-01 18:30",
                "B456CD77|58|1200|1280|80|2024-03-02 06:00|2024-03-02 12:00",
            }, Sheet(xlsx, "Транспорт"));
        }

        [Fact]
        public void ExcelReportsADamagedDumpAndAMissingFile()
        {
            byte[] dump = Dumps.Dump("RU00000012345600", "Иванов", 0);
            // Cutting 10 bytes leaves the last block's header claiming more data than remains.
            string damaged = Dumps.Write("damaged.ddd", dump.Take(dump.Length - 10).ToArray());
            Exception ex = Assert.Throws<Exception>(() => Uploader.ConverDDD2Excel(damaged));
            Assert.StartsWith("Ошибка расшифровки DDD файла. DDD файл поврежден", ex.Message);

            // A fresh GUID name in the temp folder gives a path that does not exist.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ddd");
            ex = Assert.Throws<Exception>(() => Uploader.ConverDDD2Excel(missing));
            Assert.Equal("Не найден файл " + missing, ex.Message);
        }

        [Fact]
        public void DddReadsAWrappedDayEveryDrivingStateAndLeavesOutEmptyVehicles()
        {
            // The ring starts at 34, so the second day's date runs over the ring's end.
            DDDFile file = DDDFile.Read(Dumps.Dump("RU00000012345600", "Иванов", 34));
            List<Reading.sections.ActivityDay> days = file.DriverActivityData.Days;
            // DateTime equality compares ticks only, so these unspecified-kind dates match
            // whatever kind the parsed dates carry.
            Assert.Equal(new DateTime?[] { new DateTime(2024, 3, 1), new DateTime(2024, 3, 2) }, days.Select(d => d.Date));
            Assert.Equal(80, days[1].DayDistance);
            // Starts are minutes of the day, so 360 is 06:00.
            Assert.Equal(new[] { 0, 360 }, days[1].Changes.Select(c => c.Start));
            Assert.Equal(new[] { "SINGLE", "SINGLE", "CREW", "KNOWN", "SINGLE", "UNKNOWN" },
                days.SelectMany(d => d.Changes).Select(c => c.DrivingState.ToString()));
            Assert.Equal(new[] { "A123BC77", "B456CD77" }, file.VehiclesUsed.Records.Select(v => v.RegistrationNumber));
        }

        static IEnumerable<string> Sheet(string xlsx, string name)
        {
            // The first row is used as the header, and each row's values are joined with '|' in
            // column order.
            return MiniExcel.Query(xlsx, true, name).Cast<IDictionary<string, object>>().Select(r => string.Join("|", r.Values));
        }
    }
}
