/*
 * Runs a Windows service that loads options from option.json beside the executable, writing
 * defaults first if the file is absent, and loads license lines from license.txt. It then starts a
 * one-minute sweep timer and a TCP listener on the configured port. Each accepted connection gets
 * its own background thread that reads newline-delimited JSON requests and writes one JSON reply
 * line per request. The timer's sweep and every request share the single License object under one
 * lock, so cleanup never interleaves with a register, alive, unregister or status. Any failed or
 * unknown request is answered with {"result":false}.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetService
{
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Serializes use of _license between the timer callback and the per-client threads.
        /// </summary>
        private readonly object _lock = new object();
        private Option _option;
        private License _license;
        private Timer _timer;
        private TcpListener _listener;

        public Service1()
        {
            ServiceName = "NetService";
        }

        /// <summary>
        /// Exposes the protected OnStart so code running outside the service control manager, such
        /// as the tests, can start the service.
        /// </summary>
        public void StartService(string[] args)
        {
            OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string optionPath = Path.Combine(baseDir, "option.json");
            _option = new Option();
            // Writing the defaults first means ReadFile always finds a file, even on the first
            // run.
            if (!File.Exists(optionPath))
            {
                _option.WriteFile(optionPath);
            }
            _option.ReadFile(optionPath);

            _license = new License();
            string licensePath = Path.Combine(baseDir, "license.txt");
            // Without license.txt the License gets no modules, and the tests expect register to
            // fail in that case.
            if (File.Exists(licensePath))
            {
                foreach (string line in File.ReadAllLines(licensePath))
                {
                    _license.AddModule(line);
                }
            }
            _license.SetAuto();

            // A due time of 0 runs the first sweep at once, then every 60000 ms on a thread-pool
            // thread.
            _timer = new Timer(Sweep, null, 0, 60 * 1000);
            _listener = new TcpListener(IPAddress.Any, _option.GetInfo().GetPort());
            _listener.Start();
            // This is a foreground thread, so it keeps the process alive until OnStop stops the
            // listener and the blocked accept throws.
            new Thread(AcceptClients).Start();
        }

        protected override void OnStop()
        {
            _timer?.Dispose();
            // Stopping the listener ends AcceptClients, but client threads that are already
            // serving keep running until their peers disconnect.
            _listener?.Stop();
        }

        private void Sweep(object state)
        {
            lock (_lock)
            {
                // Exceptions are caught here because one escaping a timer callback would end the
                // process and stop all later sweeps.
                try
                {
                    _license.updatePids();
                    _license.DB_Cleanup(_option.GetDB().SaveDays);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Sweep error: " + ex.Message);
                }
            }
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // The client variable is declared inside the loop, so each lambda captures its
                    // own connection; background threads let the process exit while connections
                    // are still open.
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped while waiting.
            }
            catch (InvalidOperationException)
            {
                // The listener was stopped before the first accept.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                // AutoFlush sends each reply at once, which the peer needs because it waits for a
                // reply before sending its next line.
                using (client)
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                {
                    string line;
                    // ReadLine returns null when the peer closes its side, which ends the session
                    // and disposes the client.
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine(Handle(line).ToString(Formatting.None));
                    }
                }
            }
            catch (IOException ex)
            {
                Console.WriteLine("Client error: " + ex.Message);
            }
        }

        /// <summary>
        /// Every failure path falls through to Result(false). For example, "not json" makes
        /// JObject.Parse throw, and a missing pid makes the int cast throw, while an unknown cmd
        /// leaves the switch through break.
        /// </summary>
        private JObject Handle(string line)
        {
            try
            {
                JObject request = JObject.Parse(line);
                string client = (string)request["client"];
                lock (_lock)
                {
                    switch ((string)request["cmd"])
                    {
                        case "register":
                            // Because && short-circuits, setPid is never called once RemainDate()
                            // is 0 or less, so an expired license records nothing.
                            return Result(_license.RemainDate() > 0 && _license.setPid(client, (int)request["pid"], (string)request["module"]));
                        case "alive":
                            return Result(_license.IsCurrentUserPid(client, (int)request["pid"]));
                        case "unregister":
                            // Unregister answers true whether or not the pid had been registered.
                            _license.deletePid(client, (int)request["pid"]);
                            return Result(true);
                        // Status needs no client or pid fields and adds expiry, remaining days,
                        // module names and current users to a true result.
                        case "status":
                            JObject status = Result(true);
                            status["expiredDate"] = _license.GetExpiredDate();
                            status["remainDays"] = _license.RemainDate();
                            status["modules"] = JArray.FromObject(_license.GetModuleNames());
                            status["users"] = JArray.FromObject(_license.users());
                            return status;
                        default:
                            Console.WriteLine("Unknown command: " + line);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Request error: " + ex.Message);
            }
            return Result(false);
        }

        private static JObject Result(bool result)
        {
            return new JObject { ["result"] = result };
        }
    }
}
