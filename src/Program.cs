/*
 * Command-line entry point that checks the command and its argument, connects console output to
 * the Uploader singleton's events and runs one job. The exit code is 0 on success. It is 1 on bad
 * usage, on any exception, and on a stats run that ends with an error. GetStats turns the
 * event-driven stats job into a blocking call, and the server tests call it directly.
 */
using System;
using System.IO;
using System.Threading;

namespace CardReader {
    /// <summary>
    /// The start: CardReader.exe COMMAND [FILE], one job of Uploader a command.
    /// </summary>
    static class Program {

        const string Usage = "Использование: CardReader.exe КОМАНДА [ФАЙЛ]\n" +
            "  status        состояние сервера, файлы к отправке и последняя статистика\n" +
            "  login ТОКЕН   сохранить токен и показать компанию\n" +
            "  save ФАЙЛ     сохранить выгрузку карты в хранилище\n" +
            "  add ФАЙЛ      поставить выгрузку в очередь статистики (.UUU)\n" +
            "  stats         отправить обезличенную статистику и показать результат\n" +
            "  upload ФАЙЛ   отправить выгрузку на сервер\n" +
            "  excel ФАЙЛ    сделать Excel файл из выгрузки и открыть его";

        static int Main(string[] args) {
            string command = args.Length > 0 ? args[0] : "";
            string file = args.Length > 1 ? args[1] : null;
            bool needsFile = command == "login" || command == "save" || command == "add" || command == "upload" || command == "excel";
            // Five commands need a second argument, while status and stats need none. Any other
            // word, or no command at all, prints the usage text. Arguments after the second are
            // ignored.
            if ((needsFile && file == null) || (!needsFile && command != "status" && command != "stats")) {
                Console.WriteLine(Usage);
                return 1;
            }
            try {
                Uploader uploader = Uploader.Instance;
                // The handlers are attached before the switch so that events raised during a job
                // reach the console.
                uploader.FilesChanged += (s, e) => Console.WriteLine("Файлов к отправке: " + uploader.FilesCount);
                uploader.Login += (s, e) => {
                    if (uploader.GetCompanyName()) {
                        Console.WriteLine("Компания: " + uploader.CompanyName + ", id " + Uploader.GetCompanyId());
                    } else {
                        Console.WriteLine("Компания не найдена");
                    }
                };
                switch (command) {
                    case "status":
                        Console.WriteLine(uploader.IsOnline ? "Сервер доступен" : "Сервер недоступен: " + uploader.Error);
                        Console.WriteLine("Файлов к отправке: " + uploader.FilesCount);
                        if (!string.IsNullOrEmpty(Properties.Settings.Default.SavedStat)) {
                            Console.WriteLine("Последняя статистика: " + Properties.Settings.Default.SavedStat);
                        }
                        break;
                    case "login":
                        // For login the second argument is the token, not a path. It is saved to
                        // settings before InvokeLogin runs.
                        Properties.Settings.Default.Token = file;
                        Properties.Settings.Default.Save();
                        uploader.InvokeLogin();
                        break;
                    case "save":
                        string path = uploader.SaveFile(File.ReadAllBytes(file), Path.GetFileName(file));
                        // SaveFile returns an empty string when a file of that name is already
                        // stored, and the stored copy is kept.
                        Console.WriteLine(path == "" ? "Файл с таким именем уже есть в хранилище" : "Сохранено: " + path);
                        break;
                    case "add":
                        uploader.CopyFile(file);
                        break;
                    case "stats":
                        // Returns GetStats' own code, so a failed stats run exits with 1 instead
                        // of the 0 below.
                        return GetStats(uploader);
                    case "upload":
                        Console.WriteLine(Uploader.Upload(File.ReadAllBytes(file), File.GetLastWriteTime(file)));
                        break;
                    case "excel":
                        string xlsx = Uploader.ConverDDD2Excel(file);
                        Console.WriteLine(xlsx);
                        try {
                            Uploader.OpenExcelFile(xlsx);
                        } catch (Exception ex) {
                            // Failing to open the workbook only prints a message: the path has
                            // already been printed and the exit code stays 0.
                            Console.WriteLine("Не удалось открыть файл: " + ex.Message);
                        }
                        break;
                }
                return 0;
            } catch (Exception ex) {
                // Any exception from a job, such as an unreadable file, is reduced to its message
                // with exit code 1.
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// GetStats raises UploadProgress once at the idle 100 before its work starts below 100;
        /// the run is over at the next 100.
        /// </summary>
        internal static int GetStats(Uploader uploader) {
            // Set once the run has finished. Wait below blocks the caller until then, with no
            // timeout.
            ManualResetEventSlim done = new ManualResetEventSlim();
            bool running = false;
            uploader.UploadProgress += (s, e) => {
                Console.WriteLine("Выполнено: " + uploader.UploadPercent + "%");
                // With progress 100, 0, 40, 100, running becomes true at 0 and the final 100
                // releases the wait.
                if (uploader.UploadPercent < 100) running = true;
                else if (running) done.Set();
            };
            // The handler is attached before the job starts, so no progress event is missed.
            uploader.GetStats();
            done.Wait();
            // A non-empty Error after the run marks a failure, and Stats is printed only
            // otherwise.
            if (!string.IsNullOrEmpty(uploader.Error)) {
                Console.WriteLine(uploader.Error);
                return 1;
            }
            Console.WriteLine("Статистика: " + string.Join(";", uploader.Stats));
            return 0;
        }
    }
}
