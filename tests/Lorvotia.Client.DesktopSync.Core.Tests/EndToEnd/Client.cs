/*
 * StandIns runs stubs/start.sh once for the tests of its collection and stubs/stop.sh after them,
 * passing ports and a 3-second token lifetime through the environment. Client copies the logging
 * config into a fresh temporary working directory and starts the newest built client DLL there.
 * Environment settings point the client at those services and at its sync folder. A test stops it
 * by typing close or by ending its input, and reads its log file and sync-state database. WaitFor
 * polls until an expected effect appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Xunit;

namespace Lorvotia.Client.DesktopSync.Core.Tests.EndToEnd
{
    /// <summary>
    /// Starts the stand-ins of stubs/ once for all end-to-end tests, on ports of their own and with
    /// tokens that expire after a few seconds, so every test also signs in again.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const int ServicePort = 7443;
        public const int S3Port = 7568;
        public static readonly Guid DriveId = Guid.Parse("6f1c2b9e-3c57-4c1a-9d8e-2a4b7c9d0e11");
        public static readonly string Root = FindRoot();

        public StandIns()
        {
            // A non-zero exit of start.sh fails the fixture, and with it every test of the
            // collection.
            Assert.Equal(0, RunScript("start.sh"));
        }

        public void Dispose()
        {
            RunScript("stop.sh");
        }

        private static int RunScript(string script)
        {
            // Standard input is redirected and then closed right away, so the script sees end of
            // input at once.
            var startInfo = new ProcessStartInfo("bash", Path.Combine(Root, "stubs", script)) { RedirectStandardInput = true };
            startInfo.Environment["SERVICE_PORT"] = ServicePort.ToString();
            startInfo.Environment["S3_PORT"] = S3Port.ToString();
            // The double underscore is the .NET configuration section separator, so the name maps
            // to Stub:TokenLifetimeSeconds.
            startInfo.Environment["Stub__TokenLifetimeSeconds"] = "3";
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Close();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Walks up from the test binaries' folder to the first ancestor holding stubs/start.sh. If
        /// no ancestor has it, directory becomes null and the loop throws a NullReferenceException.
        /// </summary>
        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "start.sh")))
            {
                directory = directory.Parent;
            }
            return directory.FullName;
        }
    }

    /// <summary>
    /// Tests marked with this collection share one StandIns instance, and xUnit does not run them
    /// in parallel with one another.
    /// </summary>
    [CollectionDefinition(nameof(StandIns))]
    public class StandInsCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// The built program, run as a user runs it: its own working directory with config/nlog.config,
    /// the settings of config.json overridden by abl_ variables, "close" typed on its input.
    /// </summary>
    public class Client : IDisposable
    {
        private readonly string _workDirectory;
        private Process _process;

        public string Folder { get; }

        public Client(string folder = null)
        {
            _workDirectory = Directory.CreateTempSubdirectory("client").FullName;
            // Passing an existing folder lets a new client, with its own working directory and
            // log, sync the folder an earlier client used.
            Folder = folder ?? Path.Combine(_workDirectory, "sync");
            Directory.CreateDirectory(Path.Combine(_workDirectory, "config"));
            File.Copy(Path.Combine(StandIns.Root, "src", "config", "nlog.config"), Path.Combine(_workDirectory, "config", "nlog.config"));
        }

        public Client Start(string token = "local-refresh-token")
        {
            // Searches every build output under src/bin and takes the most recently written DLL.
            var program = Directory.GetFiles(Path.Combine(StandIns.Root, "src", "bin"), "Lorvotia.Client.DesktopSync.Core.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            var startInfo = new ProcessStartInfo("dotnet", $"\"{program}\"")
            {
                WorkingDirectory = _workDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // .NET on Linux reads SSL_CERT_FILE for its trusted certificates, so the client can
            // accept the certificate in stubs/cert.pem.
            startInfo.Environment["SSL_CERT_FILE"] = Path.Combine(StandIns.Root, "stubs", "cert.pem");
            startInfo.Environment["AWS_ENDPOINT_URL_S3"] = $"http://127.0.0.1:{StandIns.S3Port}";
            startInfo.Environment["abl_api__baseAddress"] = $"https://127.0.0.1:{StandIns.ServicePort}/";
            startInfo.Environment["abl_authentication__baseAddress"] = $"https://127.0.0.1:{StandIns.ServicePort}/auth/v1/login";
            startInfo.Environment["abl_directory"] = Folder;
            startInfo.Environment["abl_frequency"] = "1";
            startInfo.Environment["abl_token"] = token;
            _process = Process.Start(startInfo);
            // Output is redirected, so it must be read; the empty handler drops it, which keeps a
            // full pipe from blocking the client's writes.
            _process.OutputDataReceived += (sender, e) => { };
            _process.BeginOutputReadLine();
            return this;
        }

        /// <summary>
        /// The debug log of the current run.
        /// </summary>
        public string Log
        {
            get
            {
                // The log is named by process id, so each run has its own file. Before the client
                // has written it, Log is empty.
                var file = Path.Combine(_workDirectory, "logs", $"desktopsync-{_process.Id}.log");
                if (!File.Exists(file))
                    return "";
                // FileShare.ReadWrite allows opening the file while the running client still holds
                // it open for writing.
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd();
            }
        }

        public string PathOf(string relativePath) => Path.Combine(Folder, relativePath);

        public int WaitForExit()
        {
            Assert.True(_process.WaitForExit(60000), "the client did not end");
            return _process.ExitCode;
        }

        public int Close()
        {
            _process.StandardInput.WriteLine("close");
            return WaitForExit();
        }

        public int EndInput()
        {
            _process.StandardInput.Close();
            return WaitForExit();
        }

        public FileSyncStateModel FileState(string relativePath)
        {
            // Opens the folder's sync-state database for the drive, loads all rows and matches
            // Name against the relative path; the result is null when no row matches.
            using (var context = new SyncStateContextFactory().Create(Folder, StandIns.DriveId))
                return context.Files.ToList().FirstOrDefault(f => f.Name == relativePath);
        }

        /// <summary>
        /// Both a downloaded file and its state hold the drive's time once the download is done.
        /// </summary>
        public bool Downloaded(string relativePath)
        {
            var state = FileState(relativePath);
            // A missing state counts as not downloaded.
            return state != null && state.Local_SyncTimeUtc == state.Remote_SyncTimeUtc;
        }

        /// <summary>
        /// Nothing is logged while nothing happens.
        /// </summary>
        public bool Idle()
        {
            // Sleeps 4 seconds, longer than the 3-second token lifetime, and reports idle only if
            // the log did not grow meanwhile.
            var length = Log.Length;
            Thread.Sleep(4000);
            return Log.Length == length;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 250 ms for up to 90 seconds. Once the deadline has passed with the
            // condition still false, it fails with the given description.
            var end = DateTime.UtcNow.AddSeconds(90);
            while (!Try(condition))
            {
                Assert.True(DateTime.UtcNow < end, $"timed out waiting for {what}");
                Thread.Sleep(250);
            }
        }

        private static bool Try(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (_process != null && !_process.HasExited)
            {
                // Kill(true) ends the whole process tree of a client that is still running.
                _process.Kill(true);
            }
        }
    }
}
