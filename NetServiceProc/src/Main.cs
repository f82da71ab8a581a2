/*
 * Runs a named-pipe server for a single client that turns newline-delimited text commands into
 * calls on a native netspeed library. Main takes the pipe name from its first argument, waits for
 * one connection, then reads lines until the client closes the pipe. A SHUTDOWN line stops the
 * native runtime. Any other line is parsed as JSON into Config, whose directory, config text and
 * key are passed to the native startup on a worker task. Startup and shutdown share one runtime id
 * held in a static field.
 */
using System;
using System.IO.Pipes;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetServiceProc
{
    /// <summary>
    /// Shape of the JSON config line. Newtonsoft fills properties by matching JSON member names,
    /// and members missing from the JSON stay null, false or zero.
    /// </summary>
    public class Config
    {
        public string key { get; set; }
        public string proxyPort { get; set; }
        public string interfaceName { get; set; }
        public bool isProxy { get; set; }
        public string processName { get; set; }
        public int socketPort { get; set; }
        public string netspeedConfig { get; set; }
        public string configDir { get; set; }
        public string batPath { get; set; }

        public string adapterName { get; set; }
        public string tunnelIpv4Address { get; set; }
        public string tunnelIpv6Address { get; set; }
    }

    internal class Program
    {
        [DllImport("netspeed.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr netspeed_version();

        [DllImport("netspeed.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int netspeed_startup(uint runtimeid,
            string home_dir,
            string config_str,
            string key);

        [DllImport("netspeed.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool netspeed_shutdown(uint runtimeid);

        [DllImport("netspeed.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool netspeed_reload(uint runtimeid,
            string config_str,
            string key);
        /// <summary>
        /// Runtime id shared by startup and shutdown, so a SHUTDOWN line targets the same runtime
        /// that a config line started.
        /// </summary>
        private static uint currentRuntimeID = 6;

        private static int StartNetspeedDll(uint runtime_id, string config_dir, string config_str, string key)
        {
            return netspeed_startup(runtime_id, config_dir, config_str, key);
        }
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Pipe name is required.");
                return;
            }

            string pipeName = args[0];
            Console.WriteLine("Pipe Server Running..." + pipeName);
            using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut))
            {
                Console.WriteLine("Waiting for client connection...");
                // Blocks until one client connects. No second connection is accepted after this
                // one.
                pipeServer.WaitForConnection();
                using (StreamReader reader = new StreamReader(pipeServer))
                {
                    string line;
                    // ReadLine returns null once the client closes its end of the pipe, which ends
                    // the loop and lets Main return.
                    while ((line = reader.ReadLine()) != null)
                    {
                      
                        // The match ignores case, so "shutdown" also works. Reading continues
                        // afterwards, so a later config line can start the runtime again.
                        if (line.Equals("SHUTDOWN", StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine("Received 'SHUTDOWN' command");
                            netspeed_shutdown(currentRuntimeID);
                        }
                        else
                        {
                            try
                            {
                                Config receivedData = JsonConvert.DeserializeObject<Config>(line);
                                // A line that deserializes to null is logged, and the loop waits
                                // for the next command.
                                if(receivedData != null)
                                {
                                    Console.WriteLine("Received config");
                                    Console.WriteLine("Start netspeed: " + Marshal.PtrToStringAnsi(netspeed_version()) +" Runtime id:" + currentRuntimeID);
                                    // Startup runs on a pool thread so Main can time it. If the
                                    // call is still running after 1000 ms, the runtime is treated
                                    // as live and the loop goes back to reading commands. If it
                                    // returns sooner, it is reported as failed with its result
                                    // code and Main exits.
                                    Task<int> task = Task.Run(() =>
                                    {
                                        return StartNetspeedDll(currentRuntimeID, receivedData.configDir, receivedData.netspeedConfig, receivedData.key);
                                    });
                                    if (!task.Wait(1000))
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Result rethrows any exception raised inside the
                                            // task, wrapped in an AggregateException, which is
                                            // caught just below.
                                            int result = task.Result; // 获取任务结果
                                            Console.WriteLine($"Netspeed failed：{result}");
                                            return;
                                        }
                                        catch (AggregateException aggEx)
                                        {
                                            Console.WriteLine("Netspeed failed：" + aggEx.Message);
                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Error Unkonown command config is null");
                                    // 循环，继续等待新的命令
                                }
                      
                            }
                            catch (Exception ex)
                            {
                                // Malformed JSON ends up here. The line is logged and skipped, and
                                // reading continues.
                                Console.WriteLine("Error Unkonown command: " + ex.Message);
                                // 循环，继续等待新的命令
                            }
                        }
                    }
           
                }
            }
        }
    }
}
