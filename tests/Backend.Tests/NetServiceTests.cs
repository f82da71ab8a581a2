/*
 * Tests Service1 end to end over real TCP, and tests License and Option directly. Parallel runs
 * are disabled for the whole assembly because the tests share option.json and license.txt in the
 * base directory and set a process-wide environment variable. Each test instance creates a unique
 * temp folder with a License subfolder and points that variable at it. The tests then open
 * license.db there with SQLite, either to move timestamps into the past or to list the stored
 * clients.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NetService;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    public class NetServiceTests
    {
        private readonly string _folder;
        private readonly string _pathDB;

        public NetServiceTests()
        {
            _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(_folder, "License"));
            Environment.SetEnvironmentVariable("ZENROBEX_LICENSE_MANAGER", _folder);
            // Builds the path with Windows separators. For example, the folder C:\Temp\ab\ becomes
            // C:\Temp\ab\License\license.db.
            _pathDB = _folder.TrimEnd('\\') + @"\License\license.db";
        }

        private static Service1 StartService(string licenseText, out int port)
        {
            // Port 0 lets the OS choose a free port, and the listener is stopped again so that the
            // service can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var option = new Option();
            option.GetInfo().SetPort(port);
            // Both files are written where OnStart reads them, so OnStart skips writing its
            // default options.
            option.WriteFile(Path.Combine(baseDir, "option.json"));
            File.WriteAllText(Path.Combine(baseDir, "license.txt"), licenseText);

            var service = new Service1();
            service.StartService(new string[0]);
            return service;
        }

        /// <summary>
        /// Uses one connection and waits for each reply before sending the next line, so answers[i]
        /// always belongs to lines[i].
        /// </summary>
        private static List<JObject> Exchange(int port, params string[] lines)
        {
            var answers = new List<JObject>();
            using (var client = new TcpClient("127.0.0.1", port))
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                foreach (string line in lines)
                {
                    writer.WriteLine(line);
                    answers.Add(JObject.Parse(reader.ReadLine()));
                }
            }
            return answers;
        }

        private void ShiftTime(string column, string client, string shift)
        {
            using (var conn = new SQLiteConnection("Data Source=" + _pathDB + ";Version=3;"))
            {
                conn.Open();
                // Only the column name is concatenated into the SQL, and shift is an SQLite date
                // modifier. For example, '-12 minutes' sets the column to 12 minutes before now.
                using (var cmd = new SQLiteCommand("UPDATE LICENSE SET " + column + " = DATETIME('now', @shift) WHERE CLIENT = @client;", conn))
                {
                    cmd.Parameters.AddWithValue("@shift", shift);
                    cmd.Parameters.AddWithValue("@client", client);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private List<string> Clients()
        {
            var clients = new List<string>();
            using (var conn = new SQLiteConnection("Data Source=" + _pathDB + ";Version=3;"))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT CLIENT FROM LICENSE ORDER BY CLIENT;", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        clients.Add(reader.GetString(0));
                    }
                }
            }
            return clients;
        }

        [Fact]
        public void ServiceRegistersChecksAliveUnregistersAndReportsOverTcp()
        {
            // Starts with one CAD line that expires 20991231, which the status answer later
            // reports.
            Service1 service = StartService("CAD 20991231 2\n", out int port);
            try
            {
                List<JObject> answers = Exchange(port,
                    "{\"cmd\":\"register\",\"client\":\"A\",\"pid\":1,\"module\":\"CAD\"}",
                    "{\"cmd\":\"alive\",\"client\":\"A\",\"pid\":1}",
                    "{\"cmd\":\"status\"}",
                    "not json",
                    "{\"cmd\":\"unregister\",\"client\":\"A\",\"pid\":1}",
                    "{\"cmd\":\"alive\",\"client\":\"A\",\"pid\":1}");

                Assert.True((bool)answers[0]["result"]);
                Assert.True((bool)answers[1]["result"]);
                Assert.Equal(20991231, (int)answers[2]["expiredDate"]);
                Assert.Equal(new[] { "CAD" }, answers[2]["modules"].ToObject<string[]>());
                Assert.Equal(new[] { "A" }, answers[2]["users"].ToObject<string[]>());
                // The bad line is answered with false, but the connection stays open and the later
                // commands still succeed.
                Assert.False((bool)answers[3]["result"]);
                Assert.True((bool)answers[4]["result"]);
                Assert.False((bool)answers[5]["result"]);
            }
            finally
            {
                service.Stop();
            }
            // Once the service has stopped, nothing listens on the port any more, so connecting
            // throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        }

        [Theory]
        [InlineData("CAD 20200101 2\n")]
        [InlineData("")]
        public void ServiceRefusesRegisterWithExpiredOrMissingLicence(string licenseText)
        {
            Service1 service = StartService(licenseText, out int port);
            try
            {
                JObject answer = Exchange(port, "{\"cmd\":\"register\",\"client\":\"A\",\"pid\":1,\"module\":\"CAD\"}")[0];
                Assert.False((bool)answer["result"]);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void OneSeatRefusesSecondClientButTakesSameClientsSecondPid()
        {
            var license = new License();
            license.AddModule("CAD 20991231 1");

            // The same client may add a second pid, but a second client is refused at one seat,
            // and so is a module the license does not list.
            Assert.True(license.setPid("A", 1, "CAD"));
            Assert.True(license.setPid("A", 2, "CAD"));
            Assert.False(license.setPid("B", 3, "CAD"));
            Assert.False(license.setPid("A", 4, "CAM"));

            license.deletePid("A", 1);
            license.deletePid("A", 2);
            // B is accepted only after both of A's pids have been deleted.
            Assert.True(license.setPid("B", 3, "CAD"));
        }

        [Fact]
        public void SweepClosesSilentSessionsAndDeletesOldClosedOnes()
        {
            var license = new License();
            license.AddModule("CAD 20991231 5");
            license.setPid("A", 1, "CAD");
            license.setPid("B", 2, "CAD");
            license.setPid("C", 3, "CAD");
            license.deletePid("C", 3);
            // Moves B's TIMESTAMP 12 minutes into the past and C's END 101 days into the past.
            ShiftTime("TIMESTAMP", "B", "-12 minutes");
            ShiftTime("END", "C", "-101 days");

            // After two sweeps only A is expected to remain a user, and B's silent session is
            // expected to be closed.
            license.updatePids();
            license.updatePids();
            Assert.Equal(new[] { "A" }, license.users());
            Assert.False(license.IsCurrentUserPid("B", 2));

            license.deletePid("A", 1);
            Assert.False(license.IsCurrentUserPid("A", 1));

            // With 100 save days, C, which closed 101 days ago, is removed, while A and B stay
            // because they closed recently.
            license.DB_Cleanup(100);
            Assert.Equal(new[] { "A", "B" }, Clients());
        }

        [Fact]
        public void BadLicenceLineIsLeftOut()
        {
            var license = new License();
            // The date 2099123x is not numeric, so this line is expected to be dropped, leaving
            // CAE and its expiry date.
            license.AddModule("CAD 2099123x 1");
            license.AddModule("CAE 20991231 3");
            license.SetAuto();

            Assert.Equal(new[] { "CAE" }, license.GetModuleNames());
            Assert.Equal(20991231, license.GetExpiredDate());
        }

        [Fact]
        public void MissingOptionFileGivesDefaultsAndWrittenOneIsReadBack()
        {
            string path = Path.Combine(_folder, "option.json");
            var option = new Option();
            // The file does not exist yet in the fresh folder, so ReadFile is expected to keep the
            // defaults of port 7529 and 100 save days.
            option.ReadFile(path);
            Assert.Equal(7529, option.GetInfo().GetPort());
            Assert.Equal(100, option.GetDB().SaveDays);

            option.GetInfo().SetPort(8000);
            option.GetDB().SaveDays = 7;
            option.WriteFile(path);
            var read = new Option();
            read.ReadFile(path);
            Assert.Equal(8000, read.GetInfo().GetPort());
            Assert.Equal(7, read.GetDB().SaveDays);
        }
    }
}
