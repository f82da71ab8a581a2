/*
 * Tracks which client processes hold a seat on licensed modules, keeping the licensed modules in
 * memory and every registration as a row in a SQLite LICENSE table. A row whose END is NULL is an
 * open seat, and its TIMESTAMP acts as a heartbeat. setPid asks DB_canRegister whether the client
 * may take the module, then updates the in-memory client-to-PID map and inserts a row, while
 * deletePid closes that row. updatePids rebuilds the map from the table and closes open rows whose
 * heartbeat is older than 11 minutes, and IsCurrentUserPid refreshes the heartbeat for known PIDs.
 * Modules must be added and SetAuto called before the expiry and seat-limit methods have data.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetService
{
    public class License
    {
        /// <summary>
        /// Licensed modules: TotalUsers reads seat limits from this list and SetAuto reads the
        /// expiry of its first entry.
        /// </summary>
        private List<LicModule> _modules;
        private string _macName;
        private string _macAddress;
        /// <summary>
        /// Expiry packed as year*10000 + month*100 + day, and 0 until SetAuto runs.
        /// </summary>
        private int _expiredDate;
        /// <summary>
        /// Maps each client name to the PIDs currently holding seats; updatePids rebuilds it, and
        /// setPid and deletePid change it.
        /// </summary>
        private Dictionary<string, List<int>> _pids;
        /// <summary>
        /// Serializes DB_Register, DB_UnRegister and DB_canRegister within this instance; the other
        /// database methods do not take it.
        /// </summary>
        private readonly object _dbLock = new object();
        private string _pathDB;


        public License()
        {
            _modules = new List<LicModule>();
            _macName = string.Empty;
            _macAddress = string.Empty;
            _expiredDate = 0;
            _pids = new Dictionary<string, List<int>>();

            // The base folder comes from an environment variable, and the fixed default path is
            // used when that variable is unset.
            string pathDB_ = Environment.GetEnvironmentVariable("ZENROBEX_LICENSE_MANAGER") ?? @"C:\ZENROBEX\LicenseManager";
            // A whitespace-only value returns here, leaving _pathDB null and the table uncreated.
            if (string.IsNullOrWhiteSpace(pathDB_)) return;
            if (pathDB_.EndsWith(@"\"))
            {
                // TrimEnd strips every trailing backslash so the appended subpath does not produce
                // a doubled separator.
                pathDB_ = pathDB_.TrimEnd('\\');
            }
            _pathDB = pathDB_ + @"\License\license.db";
            using (var connection = new SQLiteConnection("Data Source=" + _pathDB + ";Version=3;"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // Creates the table on first run. END stays NULL while a seat is held, START
                    // and TIMESTAMP default to the insert time in UTC, and TIMESTAMP is later
                    // moved forward as a heartbeat.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS LICENSE (ID INTEGER PRIMARY KEY AUTOINCREMENT,CLIENT TEXT NOT NULL,PID INT NOT NULL,MODULE TEXT NOT NULL,NCORES INT NOT NULL,START DATETIME DEFAULT CURRENT_TIMESTAMP,END DATETIME,TIMESTAMP DATETIME DEFAULT CURRENT_TIMESTAMP);";
                    command.ExecuteNonQuery();
                }
            }
        }

        public void AddModule(string moduleName)
        {
            LicModule module = new LicModule();
            // When setModule returns false the name is dropped without any error.
            if (module.setModule(moduleName))
            {
                _modules.Add(module);
            }
        }

        public void AddModule(LicModule module)
        {
            _modules.Add(module);
        }

        /// <summary>
        /// Returns the live list, so changes the caller makes alter this license's modules.
        /// </summary>
        public List<LicModule> GetModules()
        {
            return _modules;
        }

        public List<string> GetModuleNames()
        {
            return _modules.Select(m => m.ModuleName()).ToList();
        }

        /// <summary>
        /// An out-of-range index yields null rather than throwing.
        /// </summary>
        public LicModule GetModule(int index)
        {
            if (index < 0 || index >= _modules.Count)
                return null;
            return _modules[index];
        }

        public void SetMacName(string name)
        {
            _macName = name;
        }

        public void SetMacAddress(string address)
        {
            _macAddress = address;
        }

        public int GetExpiredDate()
        {
            return _expiredDate;
        }

        /// <summary>
        /// Unpacks _expiredDate by integer division and remainder into year, month and day. While
        /// _expiredDate is still 0 the year is 0 and the DateTime constructor throws
        /// ArgumentOutOfRangeException, so SetAuto must have set a value first.
        /// </summary>
        public DateTime GetExpiredTime()
        {
            int year = _expiredDate / 10000;
            int month = (_expiredDate % 10000) / 100;
            int day = _expiredDate % 100;

            return new DateTime(year, month, day);
        }

        /// <summary>
        /// The seat limit is the TotalCores of the first module with that name. An unknown name
        /// gives 0, which makes DB_canRegister refuse any client that does not already hold an open
        /// row for it.
        /// </summary>
        public int TotalUsers(string moduleName)
        {
            return _modules.FirstOrDefault(m => m.ModuleName() == moduleName)?.TotalCores() ?? 0;
        }

        /// <summary>
        /// Enumerable.Max throws InvalidOperationException when no module has been added.
        /// </summary>
        public int MaxTotalUsers()
        {
            return _modules.Max(m => m.TotalCores());
        }

        /// <summary>
        /// Only the first module's expiry is used; with no modules the previous value is kept.
        /// </summary>
        public void SetAuto()
        {
            if (_modules.Count > 0)
            {
                _expiredDate = _modules.First().ExpiredDate();
            }
        }

        /// <summary>
        /// Consults only the in-memory map, so it reflects the last updatePids or setPid. A hit
        /// also refreshes the heartbeat row, which keeps the PID from being closed by the next
        /// updatePids.
        /// </summary>
        public bool IsCurrentUserPid(string user, int pid)
        {
            if (!_pids.ContainsKey(user) || !_pids[user].Contains(pid))
            {
                return false;
            }
            else
            {
                UpdateDbTime(user, pid);
            }
            return true;
        }

        /// <summary>
        /// Moves the heartbeat of every open row for this client and PID to now in UTC. Closed rows
        /// are untouched, so a PID already closed by updatePids stays closed.
        /// </summary>
        public void UpdateDbTime(string client, int pid)
        {
            string commandText = "UPDATE LICENSE SET TIMESTAMP = DATETIME('now') WHERE CLIENT = @client AND PID = @pid AND END IS NULL;";
            ExecuteDbCommand(commandText, new SQLiteParameter("@client", client), new SQLiteParameter("@pid", pid));
        }

        public void DB_Cleanup(int saveDays)
        {
            // The modifier is built in SQL, so saveDays 100 gives '-100 days'. Only rows whose END
            // is older than that are deleted; NULL < anything is not true, so open seats survive.
            string commandText = "DELETE FROM LICENSE WHERE END < DATETIME('now', '-' || @days || ' days');";
            ExecuteDbCommand(commandText, new SQLiteParameter("@days", saveDays));
        }

        /// <summary>
        /// Opens a fresh connection per call and runs one parameterised non-query; exceptions
        /// propagate to the caller.
        /// </summary>
        private void ExecuteDbCommand(string commandText, params SQLiteParameter[] parameters)
        {
            using (var conn = new SQLiteConnection("Data Source=" + _pathDB + ";Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = commandText;
                    cmd.Parameters.AddRange(parameters);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public int RemainDate()
        {
            DateTime currentTime = DateTime.Now;
            // The cast truncates toward zero before adding 1: 2.5 days left gives 2 + 1 = 3, and
            // 0.5 days past expiry gives -0.5, which truncates to 0 and then becomes 1.
            return (int)(GetExpiredTime() - currentTime).TotalDays + 1;
        }

        /// <summary>
        /// Lists each client that currently has at least one PID in the map.
        /// </summary>
        public List<string> users()
        {
            List<string> list = new List<string>();
            foreach (var item in _pids)
            {
                list.Add(item.Key);
            }
            return list;
        }

        public void updatePids()
        {
            // Clearing first makes the map hold exactly the fresh open rows found below; if
            // opening or reading fails, the map is left empty.
            _pids.Clear();
            using (var conn = new SQLiteConnection("Data Source=" + _pathDB + ";Version=3;"))
            {
                try
                {
                    conn.Open();
                    // Reads every row, closed ones included; the END check below skips the closed
                    // ones.
                    string selectQuery = @"SELECT CLIENT, PID, END, TIMESTAMP FROM LICENSE";
                    using (var selectCmd = new SQLiteCommand(selectQuery, conn))
                    using (var reader = selectCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string client_ = reader["CLIENT"].ToString();
                            int pid_ = Convert.ToInt32(reader["PID"]);


                            // Check if END is NULL
                            if (reader["END"] == DBNull.Value)
                            {
                                // SQLite writes TIMESTAMP in UTC, which is why it is compared with
                                // DateTime.UtcNow; an open row is kept only when its last
                                // heartbeat is at most 11 minutes old.
                                var timestampValue = reader["TIMESTAMP"];
                                //only push valid client to PIDS
                                if ((DateTime.UtcNow - Convert.ToDateTime(timestampValue)).TotalMinutes <= 11)
                                {
                                    if (!_pids.ContainsKey(client_))
                                    {
                                        _pids[client_] = new List<int>();
                                    }
                                    // A client can hold several PIDs, and the same PID is added
                                    // twice if it has two open rows.
                                    _pids[client_].Add(pid_);
                                }
                                else
                                {
                                    // If pid not communicate with netservice > 11minutes, close it in Database
                                    string updateQuery = "UPDATE LICENSE SET END = TIMESTAMP WHERE CLIENT = @client AND PID = @pid AND END IS NULL";
                                    // Setting END to the last heartbeat records the seat as ending
                                    // when the process was last heard from, and frees that seat
                                    // for DB_canRegister.
                                    using (var updateCmd = new SQLiteCommand(updateQuery, conn))
                                    {
                                        updateCmd.Parameters.AddWithValue("@client", client_);
                                        updateCmd.Parameters.AddWithValue("@pid", pid_);
                                        updateCmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Linear scan by exact, case-sensitive name that returns true as soon as any module
        /// matches.
        /// </summary>
        public bool canUseModule(string module_)
        {
            bool isCheck_mod = false;
            foreach (var module in _modules)
            {
                if (module.ModuleName() == module_)
                {
                    isCheck_mod = true;
                    break;
                }
            }
            return isCheck_mod;
        }

        /// <summary>
        /// The seat check runs first, so a refused request changes neither the map nor the table.
        /// Re-registering a PID the map already has for this client closes its old row through
        /// deletePid before a new row is inserted, so each registration keeps one open row.
        /// </summary>
        public bool setPid(string name_, int pid_, string module_)
        {
            //Check can not register
            if (!DB_canRegister(name_, module_))
            {
                return false;
            }
            List<int> pids_temp;
            _pids.TryGetValue(name_, out pids_temp);
            if (pids_temp != null)
            {
                // check has pid in _pids
                if (pids_temp.Count > 0 && pids_temp.Contains(pid_))
                {
                    // deletePid removes the client's map entry when this was its only PID, which
                    // is why the entry is re-added just below before the PID is appended to the
                    // same list.
                    deletePid(name_, pid_);
                }
                // add pid
                if (!_pids.ContainsKey(name_))
                {
                    _pids[name_] = pids_temp;
                }
                pids_temp.Add(pid_);
            }
            else
            {
                // The first PID for this client gets a new list.
                List<int> tmp = new List<int>();
                tmp.Add(pid_);
                _pids.Add(name_, tmp);
            }
            // Each accepted registration is recorded as one seat, with ncores set to 1.
            DB_Register(name_, pid_, module_, 1);
            return true;
        }

        /// <summary>
        /// Drops the PID from the map and removes the client key once its list empties, so users()
        /// stops reporting it. It then closes the database row even when the PID was not in the
        /// map.
        /// </summary>
        public void deletePid(string host_, int pid_)
        {
            List<int> pids_temp;
            _pids.TryGetValue(host_, out pids_temp);
            if (pids_temp != null && pids_temp.Contains(pid_))
            {
                pids_temp.Remove(pid_);
                if (pids_temp.Count == 0)
                {
                    _pids.Remove(host_);
                }
            }
            DB_UnRegister(host_, pid_);
        }

        /// <summary>
        /// Inserts an open seat row: START and TIMESTAMP take their defaults and END stays NULL.
        /// SQLite errors are printed to the console and swallowed.
        /// </summary>
        public void DB_Register(string client, int pid, string module, int ncores = 1)
        {
            SQLiteConnection connection = null;
            try
            {
                lock (_dbLock)
                {
                    connection = new SQLiteConnection("Data Source=" + _pathDB + ";Version=3;");
                    connection.Open();
                    string sql = "INSERT INTO LICENSE (CLIENT, PID, MODULE, NCORES) VALUES (@Client, @Pid, @Module, @Ncores);";
                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@Client", client);
                        command.Parameters.AddWithValue("@Pid", pid);
                        command.Parameters.AddWithValue("@Module", module);
                        command.Parameters.AddWithValue("@Ncores", ncores);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException ex)
            {
                Console.WriteLine("SQLite Error: " + ex.Message);
            }
            finally
            {
                connection?.Close();
            }
        }

        /// <summary>
        /// Closes every open row for this client and PID by stamping END with the current UTC time.
        /// Finding no row only logs a console message, and SQLite errors are printed and swallowed.
        /// </summary>
        public void DB_UnRegister(string client_, int pid_)
        {
            SQLiteConnection connection = null;
            lock (_dbLock)
            {
                try
                {
                    connection = new SQLiteConnection("Data Source=" + _pathDB + ";Version=3;");
                    connection.Open();

                    string updateQuery = @"
                UPDATE LICENSE 
                SET END = CURRENT_TIMESTAMP 
                WHERE CLIENT = @Client AND PID = @Pid AND END IS NULL;";

                    using (var command = new SQLiteCommand(updateQuery, connection))
                    {
                        command.Parameters.AddWithValue("@Client", client_);
                        command.Parameters.AddWithValue("@Pid", pid_);
                        int rowsAffected = command.ExecuteNonQuery();
                        if (rowsAffected == 0)
                        {
                            Console.WriteLine("No rows updated. Check the input conditions.");
                        }
                    }
                }
                catch (SQLiteException ex)
                {
                    Console.WriteLine("SQLite error: " + ex.Message);
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Decides seat availability from the table rather than the map. Example: if a module's
        /// TotalCores is 3 and three distinct clients hold open rows, 3 &lt; 3 is false and a
        /// fourth client is refused, while any of the three may still register more PIDs through
        /// the first check. A SQLite error also refuses the request.
        /// </summary>
        public bool DB_canRegister(string client, string module)
        {
            lock (_dbLock)
            {
                using (var connection = new SQLiteConnection("Data Source=" + _pathDB + ";Version=3;"))
                {
                    try
                    {
                        connection.Open();
                        //Check same client and module
                        string query = @"SELECT COUNT(*) 
                                      FROM LICENSE 
                                      WHERE CLIENT = @client AND MODULE = @module AND END IS NULL;";
                        using (var command = new SQLiteCommand(query, connection))
                        {
                            command.Parameters.AddWithValue("@client", client);
                            command.Parameters.AddWithValue("@module", module);
                            int count = Convert.ToInt32(command.ExecuteScalar());
                            if (count > 0)
                            {
                                //Same client and module -> set true
                                return true;
                            }
                        }

                        // Seats are counted per distinct client, not per PID, so one client
                        // running many processes uses one seat.
                        string query_user = @"SELECT COUNT(DISTINCT CLIENT) AS USER_MODULE 
                                      FROM LICENSE 
                                      WHERE MODULE = @module AND END IS NULL;";
                        using (var command = new SQLiteCommand(query_user, connection))
                        {
                            command.Parameters.AddWithValue("@module", module);
                            int count = Convert.ToInt32(command.ExecuteScalar());
                            //Users count < total users -> set true
                            return count < TotalUsers(module);
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        Console.WriteLine("SQLite Error: " + ex.Message);
                        return false;
                    }
                }
            }
        }
    }
}
