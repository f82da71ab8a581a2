/*
 * Runs NetServiceProc.exe as a child process, directly on Windows and under mono elsewhere, and
 * plays the host's part over a named pipe. Behaviour is checked only through the lines the process
 * writes to standard output. Each test uses a fresh GUID pipe name so that runs cannot collide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    public class NetServiceProcTests
    {
        /// <summary>
        /// On other platforms the exe path is quoted and passed to mono as its first argument.
        /// Standard output is redirected and then consumed by Expect.
        /// </summary>
        private static Process StartProc(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetServiceProc.exe");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var info = new ProcessStartInfo(windows ? exe : "mono", windows ? arguments : "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            return Process.Start(info);
        }

        /// <summary>
        /// Skips lines until one starts with the prefix, so tests follow the process's log order.
        /// Each read waits at most 10 s, and a null line means output ended before the prefix
        /// appeared.
        /// </summary>
        private static string Expect(Process proc, string start)
        {
            while (true)
            {
                Task<string> read = proc.StandardOutput.ReadLineAsync();
                Assert.True(read.Wait(10000), "no output starting with " + start);
                Assert.NotNull(read.Result);
                if (read.Result.StartsWith(start))
                {
                    return read.Result;
                }
            }
        }

        private static NamedPipeClientStream Connect(Process proc, string pipeName)
        {
            // Waiting for this log line ensures the pipe server exists before connecting, and
            // Connect(10000) throws if no server appears.
            Expect(proc, "Waiting for client connection...");
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(10000);
            return pipe;
        }

        private static string Config(string netspeedConfig)
        {
            // Backslashes are doubled so that a Windows temp path stays a valid JSON string, for
            // example C:\Temp\ becomes C:\\Temp\\. netspeedConfig is inserted raw, so Config("{}")
            // yields "netspeedConfig":"{}".
            string dir = Path.GetTempPath().Replace("\\", "\\\\");
            return "{\"key\":\"k\",\"configDir\":\"" + dir + "\",\"netspeedConfig\":\"" + netspeedConfig + "\"}";
        }

        [Fact]
        public void ConfigStartsNetspeedUntilShutdownAndClosingThePipeEnds()
        {
            string pipeName = "proc" + Guid.NewGuid().ToString("N");
            using (Process proc = StartProc(pipeName))
            {
                using (NamedPipeClientStream pipe = Connect(proc, pipeName))
                using (var writer = new StreamWriter(pipe) { AutoFlush = true })
                {
                    writer.WriteLine(Config("{}"));
                    Expect(proc, "Received config");
                    Assert.EndsWith(" Runtime id:6", Expect(proc, "Start netspeed: "));
                    writer.WriteLine("SHUTDOWN");
                    Expect(proc, "Received 'SHUTDOWN' command");
                }
                // The pipe was closed when the using block ended, and the process is expected to
                // exit within 10 s.
                Assert.True(proc.WaitForExit(10000));
            }
        }

        [Fact]
        public void UnknownLinesAreReportedAndAFailedStartEnds()
        {
            string pipeName = "proc" + Guid.NewGuid().ToString("N");
            using (Process proc = StartProc(pipeName))
            using (NamedPipeClientStream pipe = Connect(proc, pipeName))
            using (var writer = new StreamWriter(pipe) { AutoFlush = true })
            {
                // Sends, in order, a line that is not JSON, a literal null and then an empty
                // netspeedConfig, and expects a distinct log line for each.
                writer.WriteLine("not json");
                Expect(proc, "Error Unkonown command: ");
                writer.WriteLine("null");
                Expect(proc, "Error Unkonown command config is null");
                writer.WriteLine(Config(""));
                Assert.EndsWith("1", Expect(proc, "Netspeed failed"));
                Assert.True(proc.WaitForExit(10000));
            }
        }

        [Fact]
        public void NoPipeNameIsRefused()
        {
            // An empty argument string starts the process with no pipe name.
            using (Process proc = StartProc(""))
            {
                Expect(proc, "Pipe name is required.");
                Assert.True(proc.WaitForExit(10000));
            }
        }
    }
}
