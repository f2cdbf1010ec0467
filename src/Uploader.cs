/*
 * Keeps a local store of card dump files and sends anonymized copies of them to a server for
 * statistics. It also offers an online check, company lookups, direct uploads and conversion of
 * dumps to Excel. GetStats starts a background worker that reads each *.UUU file in the storage
 * folder, replaces the card-number fields with an MD5-derived hex string, blanks identification
 * data, and uploads dumps whose hash is not yet in the saved Results. The worker then asks the
 * server for five statistics values. Progress is reported through UploadPercent and the
 * UploadProgress event, with 100 meaning idle or finished. Server addresses are built from the Url
 * setting.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.IO;
using CardReader.Reading;
using System.Linq;
using System.Net;
using CardReader.Reading.sections;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace CardReader {
    /// <summary>
    /// One shared instance, reached through Instance, holds the counters and results that event
    /// listeners read. GetStats runs its work on a BackgroundWorker, so most UploadProgress raises
    /// come from a thread-pool thread and handlers have to marshal to the UI themselves.
    /// </summary>
    public sealed class Uploader {

        /// <summary>
        /// Raised only through InvokeLogin; nothing else in the class uses it.
        /// </summary>
        public event EventHandler Login;
        /// <summary>
        /// Raised by SaveFile and CopyFile after FilesCount has been incremented.
        /// </summary>
        public event EventHandler FilesChanged;

        public event EventHandler UploadProgress;

        /// <summary>
        /// Each read does a full HTTP round trip and clears or sets Error, so reading it is not
        /// free.
        /// </summary>
        public bool IsOnline {
            get {
                return CheckOnline();
            }
        }

        /// <summary>
        /// Set by CheckOnline and by a statistics run. An empty value means no exception occurred,
        /// not that the server answered as expected.
        /// </summary>
        public string Error { get; set; }
        public string CompanyName { get; set; }

        /// <summary>
        /// Reset by every FilesToUpload scan and incremented by SaveFile and CopyFile between
        /// scans.
        /// </summary>
        public int FilesCount { get; set; }
        /// <summary>
        /// 100 means no run in progress. A run moves it from 0 up to at most 99, and it only
        /// returns to 100 at the end or on error.
        /// </summary>
        public int UploadPercent { get; set; } = 100;
        /// <summary>
        /// All five slots stay null until the first statistics run completes. That run then stores
        /// five integers.
        /// </summary>
        public List<int?> Stats { get; set; } = new List<int?>() { null, null, null, null, null };

        /// <summary>
        /// Scanning here gives FilesCount a value, and creates the storage folders, before anyone
        /// reads it.
        /// </summary>
        private Uploader() {
            FilesToUpload();
        }
        private static Uploader instance = null;



        /// <summary>
        /// Created lazily on first access.
        /// </summary>
        public static Uploader Instance { get { return instance ?? (instance = new Uploader()); } }

        public void InvokeLogin() {
            Login?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Posts an empty form to the configured Url. Online means HTTP 200 and a body of exactly
        /// "True", so any other body returns false with Error left empty.
        /// </summary>
        bool CheckOnline() {
            Error = string.Empty;
            string url = Properties.Settings.Default.Url;
            try {
                Dictionary<string, object> data = new Dictionary<string, object>();
                HttpStatusCode code;
                string strResult = FormUpload.MultipartFormDataPost(url, data, out code);
                return (code == HttpStatusCode.OK) && (strResult == "True");
            } catch (Exception ex) {
                // Failures from the HTTP call can arrive wrapped in AggregateException, and the
                // inner message is reported in place of the wrapper's.
                if ((ex as AggregateException)?.InnerException is HttpRequestException ex2) {
                    Error = ex2.Message;
                } else if ((ex as AggregateException)?.InnerException is TaskCanceledException ex3) {
                    Error = ex3.Message;
                } else {
                    Error = ex.Message;
                }
            }
            return false;
        }

        /// <summary>
        /// Posts the saved token, and on 200 with a non-empty body that body becomes CompanyName.
        /// Exceptions are swallowed and Error is left untouched, so a false result carries no
        /// reason.
        /// </summary>
        public bool GetCompanyName() {
            string url = Properties.Settings.Default.Url + "GetCompanyName";
            try {
                Dictionary<string, object> data = new Dictionary<string, object>() {
                { "token", Properties.Settings.Default.Token }
            };
                HttpStatusCode code;
                string strResult = FormUpload.MultipartFormDataPost(url, data, out code);
                if ((code != HttpStatusCode.OK) || string.IsNullOrEmpty(strResult)) {
                    return false;
                }
                CompanyName = strResult;
                return true;
            } catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// Same request shape as GetCompanyName, but it returns the body. It gives null for a
        /// non-200 status, an empty body or any exception.
        /// </summary>
        public static string GetCompanyId() {
            string url = Properties.Settings.Default.Url + "GetCompanyId";
            try {
                Dictionary<string, object> data = new Dictionary<string, object>() {
                { "token", Properties.Settings.Default.Token }
            };
                HttpStatusCode code;
                string strResult = FormUpload.MultipartFormDataPost(url, data, out code);
                if ((code != HttpStatusCode.OK) || string.IsNullOrEmpty(strResult)) {
                    return null;
                }
                return strResult;
            } catch (Exception) {
            }
            return null;
        }

        /// <summary>
        /// Only top-level files with the .UUU extension count, and the scan resets FilesCount to
        /// their number.
        /// </summary>
        public List<FileInfo> FilesToUpload() {
            DirectoryInfo d = new DirectoryInfo(GetStorageFolder());
            List<FileInfo> result = d.GetFiles("*.UUU", SearchOption.TopDirectoryOnly).ToList();
            FilesCount = result.Count;
            return result;
        }

        /// <summary>
        /// Returns at once, because the work happens in GetStatsDoWork. Callers follow it through
        /// UploadProgress and UploadPercent.
        /// </summary>
        public void GetStats() {
            UploadProgress?.Invoke(this, new EventArgs());
            UploadPercent = 0;

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += GetStatsDoWork;
            worker.RunWorkerAsync();
        }

        void GetStatsDoWork(object sender, DoWorkEventArgs e) {
            try {
                Error = string.Empty;
                // Oldest first by last write time, so dumps are uploaded in the order they were
                // written.
                List<FileInfo> files = FilesToUpload().OrderBy(f => f.LastWriteTime).ToList();
                UploadProgress?.Invoke(this, new EventArgs());
                HashSet<string> drivers = new HashSet<string>();
                HashSet<string> dumps = new HashSet<string>();
                foreach (FileInfo fi in files) {
                    byte[] fileBytes = File.ReadAllBytes(fi.FullName);
                    // A file with no findable identification header, or too short for the number
                    // fields, is skipped entirely. It is not uploaded, not counted in drivers or
                    // dumps, and raises no progress event.
                    if (!TryGetCardNumber(fileBytes, out byte[] cardNumberBytes)) {
                        continue;
                    }
                    // The number bytes were already copied out by TryGetCardNumber, so blanking
                    // here does not change the driver hash. The header before the section start is
                    // left intact, so ReplaceCardNumber still finds the same position.
                    RemoveSection(fileBytes, EF_Identification);
                    RemoveSection(fileBytes, "EF_Driving_Licence_info");
                    string dumpHash;
                    using (MD5 md5 = MD5.Create()) {
                        // Hashes the 84 copied bytes (14 + 35 + 35). The 16-byte MD5 as hex with
                        // dashes removed is 32 uppercase characters, exactly the 14 + 9 + 9 that
                        // ReplaceCardNumber writes back.
                        byte[] cardNumberHash = md5.ComputeHash(cardNumberBytes);
                        string numberHashString = BitConverter.ToString(cardNumberHash).Replace("-", "");
                        ReplaceCardNumber(fileBytes, numberHashString);
                        if (!drivers.Contains(numberHashString)) {
                            drivers.Add(numberHashString);
                        }
                        // Computed after blanking and number replacement, so the dump hash covers
                        // only the rewritten bytes.
                        byte[] cardHash = md5.ComputeHash(fileBytes);

                        dumpHash = BitConverter.ToString(cardHash).Replace("-", "");
                        if (!dumps.Contains(dumpHash)) dumps.Add(dumpHash);
                    }

                    // The dump's hash is stored in Results after each accepted upload, so the same
                    // anonymized dump is skipped on later runs.
                    if (NeedUpload(dumpHash) && UploadStatsFile(fileBytes, fi.LastWriteTime.ToString())) {
                        if (Properties.Settings.Default.Results == null) {
                            Properties.Settings.Default.Results = new System.Collections.Specialized.StringCollection();
                        }
                        // Saved right after each accepted upload, so an interrupted run does not
                        // resend dumps that were already accepted.
                        Properties.Settings.Default.Results.Add(dumpHash ?? "");
                        Properties.Settings.Default.Save();
                    }

                    // Example: with 3 files, after the second one (index 1) this gives (1+1)/3*100
                    // = 66.67, truncated to 66; after the last file it gives 100.
                    UploadPercent = (int)((double)(files.IndexOf(fi) + 1) / files.Count * 100d);
                    // Capped at 99 so that 100 is set only after the stats request below.
                    if (UploadPercent == 100) UploadPercent--;
                    UploadProgress?.Invoke(this, new EventArgs());
                }

                // The server reply is expected to hold at least five ';'-separated integers.
                // Entries that do not parse become 0, and if the request fails all five stay 0. A
                // reply with fewer than five parts throws, and the run ends with that error.
                List<int?> stat = new List<int?>() { 0, 0, 0, 0, 0 };
                if (GetStatsResult(drivers, dumps, out string result)) {
                    List<string> strs = result.Split(new char[] { ';' }).ToList();
                    // Parts past the fifth are ignored.
                    for (int i = 0; i < 5; i++) {
                        int.TryParse(strs[i], out int v);
                        stat[i] = v;
                    }
                }
                UploadPercent = 100;
                Stats = stat;
                // Persisted as five ';'-separated numbers, such as "3;0;12;0;1", together with the
                // file count.
                Properties.Settings.Default.SavedStat = $"{Stats[0]};{Stats[1]};{Stats[2]};{Stats[3]};{Stats[4]}";
                Properties.Settings.Default.FilesCount = FilesCount;
                Properties.Settings.Default.Save();
                UploadProgress?.Invoke(this, new EventArgs());
            } catch (Exception ex) {
                // An AggregateException wrapping an HttpRequestException shows the inner message.
                // Any failure ends the run at 100 with Error set.
                if ((ex as AggregateException)?.InnerException is HttpRequestException ex2) {
                    Error = ex2.Message;
                } else {
                    Error = ex.Message;
                }
                UploadPercent = 100;
                UploadProgress?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Scans the saved Results one by one. A null collection means nothing has been uploaded
        /// yet.
        /// </summary>
        public static bool NeedUpload(string dumpHash) {
            if (Properties.Settings.Default.Results == null) return true;
            foreach (string str in Properties.Settings.Default.Results) {
                if (str == dumpHash) return false;
            }
            return true;
        }

        private const string EF_Identification = "EF_Identification";

        /// <summary>
        /// Looks for a 5-byte header made of the section's two path bytes, two zero bytes, then a
        /// byte equal to the section length. It returns the index just past that header, so a
        /// header at index 10 gives 15. The loop stops five bytes before the end so that i + 4
        /// stays inside the array. A return of 0 means not found; a match at index 0 would return
        /// 5, so 0 is never a real start.
        /// </summary>
        static int GetSectionStart(byte[] fileBytes, string section) {
            Reading.CardReader.Section s = Reading.CardReader.DataSections[section];
            int sectionStart = 0;
            for (int i = 0; i < fileBytes.Length - 5; i++) {
                if (fileBytes[i] == s.path[0] && fileBytes[i + 1] == s.path[1] && fileBytes[i + 2] == 0x00 && fileBytes[i + 3] == 0x00 && fileBytes[i + 4] == s.length) {
                    sectionStart = i + 5;
                    break;
                }
            }
            return sectionStart;
        }

        /// <summary>
        /// Writes the 32 hex characters in three pieces: 14 at pos+1, 9 at pos+66 and 9 at pos+102.
        /// These are the start offsets TryGetCardNumber reads from. It relies on TryGetCardNumber
        /// having found the section first.
        /// </summary>
        static void ReplaceCardNumber(byte[] fileBytes, string hashedNumber) {
            int pos = GetSectionStart(fileBytes, EF_Identification);
            byte[] hashedNumBytes = System.Text.Encoding.ASCII.GetBytes(hashedNumber);
            for (int i = 0; i < 14; i++) {
                fileBytes[pos + 1 + i] = hashedNumBytes[i];
            }
            for (int i = 0; i < 9; i++) {
                fileBytes[pos + 66 + i] = hashedNumBytes[i + 14];
            }
            for (int i = 0; i < 9; i++) {
                fileBytes[pos + 102 + i] = hashedNumBytes[i + 14 + 9];
            }
        }

        /// <summary>
        /// Overwrites the section's bytes with spaces (0x20), and does nothing if the header is not
        /// found.
        /// </summary>
        static void RemoveSection(byte[] fileBytes, string section) {
            Reading.CardReader.Section s = Reading.CardReader.DataSections[section];

            int sectionStart = GetSectionStart(fileBytes, section);
            if (sectionStart > 0) {
                for (int i = sectionStart; i < sectionStart + s.length; i++) {
                    // For EF_Identification, offsets 53 to 61 inclusive (nine bytes) past the
                    // start keep their values.
                    if (section == EF_Identification && (i - sectionStart >= 53 && i - sectionStart <= 53 + 8)) {
                        continue;
                    }
                    fileBytes[i] = 0x20;
                }
            }
        }

        /// <summary>
        /// Copies three ranges into an 84-byte array: 14 bytes from pos+1, then 35 from pos+66,
        /// then 35 from pos+102. The length check requires the file to reach pos+143, which lies
        /// beyond the last copied byte at pos+136, so every copy stays in range.
        /// </summary>
        static bool TryGetCardNumber(byte[] fileBytes, out byte[] cardNumberBytes) {
            cardNumberBytes = null;
            int pos = GetSectionStart(fileBytes, EF_Identification);
            if (pos == 0) return false;

            int numLength = 14;
            if (fileBytes.Length < pos + 143) {
                return false;
            }
            cardNumberBytes = new byte[numLength + 35 + 35];
            Array.Copy(fileBytes, pos + 1, cardNumberBytes, 0, numLength);
            Array.Copy(fileBytes, pos + 66, cardNumberBytes, numLength, 35);
            Array.Copy(fileBytes, pos + 102, cardNumberBytes, numLength + 35, 35);

            return true;
        }

        public static bool UploadStatsFile(byte[] dump, string readDate) {
            try {
                // The last five characters of the Url setting are cut before the API path is
                // appended, so the setting needs at least five characters. readDate is escaped and
                // sent as given.
                string url = Properties.Settings.Default.Url.Substring(0, Properties.Settings.Default.Url.Length - 5) + "api/DumpAcc/UploadStatsFile?readDate=" + Uri.EscapeUriString(readDate);
                FormUpload.ByteArrayDataPost(url, dump, out HttpStatusCode code);
                return code == HttpStatusCode.OK;
            } catch (Exception ex) {
                // Network failures are rethrown so that GetStatsDoWork can stop the whole run. Any
                // other error just reports false, and the caller sends the dump again next run.
                if ((ex as AggregateException)?.InnerException is HttpRequestException) {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// Starts the file by name, and if that start throws, opens the Excel storage folder
        /// instead. A missing file throws before anything is started.
        /// </summary>
        internal static void OpenExcelFile(string inputfilename) {
            if (!File.Exists(inputfilename))
                throw new Exception("Не найден файл " + inputfilename);
            try {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = inputfilename;
                p.Start();
            }
            catch {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = GetExcelStorageFolder();
                p.Start();
            }
        }

        /// <summary>
        /// Example: "D:\cards\driver1.ddd" becomes driver1.xlsx inside the Excel storage folder;
        /// only the extension is replaced.
        /// </summary>
        internal static string GetExcelFileNameByDDDFileName(string inputfilename) {
            FileInfo fi = new FileInfo(inputfilename);
            string filebasename = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);
            return Path.Combine(GetExcelStorageFolder(), filebasename + ".xlsx");
        }

        /// <summary>
        /// Returns an existing .xlsx with the same base name without reading the source again.
        /// Otherwise it reads the file, parses it with DDDFile.Read, builds the workbook with
        /// ExcelSaver.WriteExcel and writes it, wrapping each stage's failure in an Exception whose
        /// message names that stage. The parse and build stages keep only the inner message, while
        /// the read and write stages keep the inner exception.
        /// </summary>
        internal static string ConverDDD2Excel(string filename) {
            if (!File.Exists(filename))
                throw new Exception("Не найден файл " + filename);

            string xlsxfilename = GetExcelFileNameByDDDFileName(filename);

            if (File.Exists(xlsxfilename)) return xlsxfilename;

            byte[] fileBytes = null;
            try {
                fileBytes = File.ReadAllBytes(filename);
            }
            catch (Exception ex) {
                throw new Exception("Ошибка открытия файла " + filename, ex);
            }

            DDDFile dddFile = null;

            try {
                dddFile = DDDFile.Read(fileBytes);
            }
            catch (Exception ex) {
                throw new Exception("Ошибка расшифровки DDD файла. DDD файл поврежден\n\n" + ex.Message);

            }

            byte[] excelBytes = null;
            try {
                excelBytes = ExcelSaver.WriteExcel(dddFile);
            }
            catch (Exception ex) {
                throw new Exception("Ошибка формирования excel документа (" + ex.Message + ")");
            }

            try {
                File.WriteAllBytes(xlsxfilename, excelBytes);
            }
            catch (Exception ex) {
                throw new Exception("Ошибка сохранения xlsx файла " + xlsxfilename, ex);
            }

            return xlsxfilename;
        }
        /// <summary>
        /// Sends the driver and dump hash sets as two form fields and puts the body in result. It
        /// returns true only for HTTP 200. Any exception gives false and an empty result, which
        /// GetStatsDoWork turns into five zeros.
        /// </summary>
        public static bool GetStatsResult(HashSet<string> drivers, HashSet<string> dumps, out string result) {
            result = string.Empty;
            try {
                string url = Properties.Settings.Default.Url.Substring(0, Properties.Settings.Default.Url.Length - 5) + "api/DumpAcc/GetDriversStats";
                Dictionary<string, object> data = new Dictionary<string, object>() {
                        { "drivers", drivers},
                        { "files", dumps}
                    };
                result = FormUpload.MultipartFormDataPost(url, data, out HttpStatusCode code);
                return code == HttpStatusCode.OK;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Sends the dump with the token and the read date as yyyy-MM-dd in the query, and
        /// otherwise returns the server body as is. A network failure comes back as a string
        /// starting with "Error:" instead of an exception, and other exceptions propagate.
        /// </summary>
        public static string Upload(byte[] dump, DateTime readDate) {
            try {
                string url = Properties.Settings.Default.Url.Substring(0, Properties.Settings.Default.Url.Length - 5) + "api/DumpAcc/Upload?token=" + Uri.EscapeDataString(Properties.Settings.Default.Token) + "&read=" + Uri.EscapeDataString(readDate.Date.ToString("yyyy-MM-dd"));
                return FormUpload.ByteArrayDataPost(url, dump, out HttpStatusCode code);
            } catch (Exception ex) {
                if ((ex as AggregateException)?.InnerException is HttpRequestException ex2) {
                    return "Error:Нет соединения с tachoserver.example! " + ex2.Message;
                }
                throw;
            }
        }

        /// <summary>
        /// Each folder getter creates its folder when missing, so callers can use the returned path
        /// at once. The storage, Excel and log folders all sit under this one in the local
        /// application data folder.
        /// </summary>
        public static string GetProgramFolder() {
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folderPath = Path.Combine(appDataFolder, "IXVIMEX", "IXVIMEX Карты тахографа");
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        public static string GetStorageFolder() {
            string folderPath = Path.Combine(GetProgramFolder(), "Cards");
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        public static string GetExcelStorageFolder() {
            string folderPath = Path.Combine(GetProgramFolder(), "Excel");
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        public static string GetLogsFolder() {
            string folderPath = Path.Combine(GetProgramFolder(), "Logs");
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        /// <summary>
        /// Characters invalid in file names become spaces, so "a:b" becomes "a b" on Windows. If
        /// that name already exists, nothing is written and an empty string is returned; otherwise
        /// the written path is returned. FilesCount is incremented without a rescan, and the next
        /// FilesToUpload call recounts it from the *.UUU files.
        /// </summary>
        public string SaveFile(byte[] dump, string fileName) {
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalidChar, ' ');

            if (!File.Exists(Path.Combine(GetStorageFolder(), fileName))) {
                string filePath = Path.Combine(GetStorageFolder(), fileName);
                File.WriteAllBytes(filePath, dump);
                FilesCount++;
                FilesChanged?.Invoke(this, EventArgs.Empty);
                return filePath;
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies under the same base name with the .UUU extension that FilesToUpload scans for,
        /// replacing any earlier copy of that name. FilesCount is incremented either way until the
        /// next recount.
        /// </summary>
        public void CopyFile(string file) {
            File.Copy(file, Path.Combine(GetStorageFolder(), Path.GetFileNameWithoutExtension(file) + ".UUU"), true);
            FilesCount++;
            FilesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
