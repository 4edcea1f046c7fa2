using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// The message block flag is static and the forms share one display: test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the board stand-in (stubs/standin/standin.py) on /dev/ttyUSB&lt;ttyNumber&gt; for a test:
    /// starts it, waits for its READY line and stops it (SIGTERM, so it removes its link) on Dispose.
    /// The test host needs LD_PRELOAD of stubs/libptyioctl.so to open the port.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _stderr = new StringBuilder();

        public string Port { get; }

        public StandIn(string protocol, int ttyNumber, params string[] extraArgs)
        {
            Port = "/dev/ttyUSB" + ttyNumber;
            var args = new StringBuilder($"\"{Path.Combine(RepoRoot, "stubs", "standin", "standin.py")}\" --protocol {protocol} --port {Port}");
            foreach (var a in extraArgs) args.Append(" \"").Append(a).Append('"');
            _process = new Process
            {
                StartInfo = new ProcessStartInfo("python3", args.ToString())
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
                }
            };
            _process.ErrorDataReceived += (s, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
            _process.Start();
            _process.BeginErrorReadLine();
            var line = _process.StandardOutput.ReadLineAsync();
            if (!line.Wait(TimeSpan.FromSeconds(15)) || line.Result == null || !line.Result.StartsWith("READY"))
            {
                Dispose();
                lock (_stderr) throw new InvalidOperationException("stand-in did not start: " + _stderr);
            }
        }

        /// <summary>The folder holding stubs/, found upwards from the test assembly.</summary>
        public static string RepoRoot
        {
            get
            {
                for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "stubs", "standin", "standin.py"))) return d.FullName;
                return "/work/main";
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        public void Dispose()
        {
            if (_process.HasExited) return;
            kill(_process.Id, 15);
            if (!_process.WaitForExit(5000)) _process.Kill();
        }
    }
}
