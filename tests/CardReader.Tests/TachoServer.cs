using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// Keeps the program's files in a temporary XDG_DATA_HOME and runs stubs/tachoserver.py on a free
    /// port with a temporary data folder, with Url pointed at it.
    /// </summary>
    public sealed class TachoServer : IDisposable
    {
        readonly Process process;
        readonly string temp = Path.Combine(Path.GetTempPath(), "cardreader-tests-" + Guid.NewGuid().ToString("N"));
        public string Url { get; }
        public string DataFolder { get; }

        public TachoServer()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "home"));
            Directory.CreateDirectory(Path.Combine(temp, "home"));
            DataFolder = Path.Combine(temp, "server");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "tachoserver.py")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(root, "stubs", "tachoserver.py")}\" --port 0 --data \"{DataFolder}\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Url = process.StandardOutput.ReadLine();
            Properties.Settings.Default["Url"] = Url;
        }

        public void Dispose()
        {
            process.Kill();
            Directory.Delete(temp, true);
        }
    }

    /// <summary>
    /// Tests that share Uploader.Instance and the settings run one after another.
    /// </summary>
    [CollectionDefinition("Uploader")]
    public class UploaderCollection : ICollectionFixture<TachoServer>
    {
    }
}
