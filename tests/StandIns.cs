/*
 * Starts the finance database and the planner as separate dotnet processes and waits until each
 * accepts TCP connections. It then builds the connection classes over one shared settings object
 * and fills that object. xUnit creates one instance for all test classes in the "StandIns"
 * collection and disposes it after the last test. Every test therefore shares the same processes
 * and databases, and each test constructor calls Reset to undo earlier settings changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using JalleRix.Wrappers;
using log4net;
using OnlineSyncCommon;
using OnlineSyncCommon.Connection;
using OnlineSyncCommon.Enums;
using OnlineSyncCommon.Utils;
using Xunit;

namespace OnlineSyncCommon.Tests
{
    /// <summary>
    /// Starts the finance database and planner stand-ins on the test data, and joins the first
    /// commit's classes as App does, with settings pointing at the stand-ins.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// The finance database listens on this port; the same value goes into its start arguments,
        /// the MELRETIX_server setting and Reader's connection string.
        /// </summary>
        public const int FinancePort = 14330;
        public static readonly string Root = FindRoot();
        public static readonly string DataFolder = Path.Combine(Root, "tests", "Data");

        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// Each instance gets its own folder under the temp path for the database files, and
        /// Dispose removes it.
        /// </summary>
        private readonly string _databases = Path.Combine(Path.GetTempPath(), "financedb-" + Guid.NewGuid().ToString("N"));

        public SettingsWrapper Settings { get; } = new SettingsWrapper();
        public ClientOnlineMessages Messages { get; }
        public Encrypter Encrypter { get; }
        public DaltetecOnlineConnection Daltetec { get; }
        public MelretixConnection Melretix { get; }
        public IConnectionManager Connections { get; }

        public StandIns()
        {
            // The arguments are the port, login name, password, database folder and the two SQL
            // scripts; the name and password match what Reset stores and what Reader uses.
            Start("FinanceDb", FinancePort, $"{FinancePort} sync finance-pass \"{_databases}\" \"{Path.Combine(DataFolder, "COMPANY.sql")}\" \"{Path.Combine(DataFolder, "OTHERCO.sql")}\"");
            Start("Planner", 443, $"\"{Path.Combine(DataFolder, "planner.json")}\"");

            var log = LogManager.GetLogger(typeof(StandIns));
            Messages = new ClientOnlineMessages(log);
            Encrypter = new Encrypter(log);
            var statusMessages = new StatusMessages();
            var manager = new ConnectionManager(log, Settings, Messages);
            Daltetec = new DaltetecOnlineConnection(Settings, statusMessages, Encrypter, log, Messages);
            // MelretixConnection is given the manager and the planner connection, and GetManager
            // then joins the two into the IConnectionManager the tests use.
            Melretix = new MelretixConnection(manager, Settings, statusMessages, Daltetec, Messages, Encrypter, log);
            Connections = manager.GetManager(Melretix, Daltetec);
            Reset();
        }

        /// <summary>
        /// Puts every setting back to the tests' starting values and clears the messages.
        /// </summary>
        public void Reset()
        {
            Settings.Set("SBSO_url", "https://localhost/planner");
            Settings.Set("SBSO_username", "bursar");
            Settings.Set("SBSO_password", Encrypter.EncryptString("planner-pass"));
            Settings.Set("MELRETIX_server", "localhost," + FinancePort);
            Settings.Set("MELRETIX_company", "SCH");
            Settings.Set("MELRETIX_database", "COMPANY");
            Settings.Set("MELRETIX_DB_username", "sync");
            Settings.Set("MELRETIX_DB_password", Encrypter.EncryptString("finance-pass"));
            Settings.Set("MELRETIX_cfr_name", "CFR");
            Settings.Set("MELRETIX_gag_name", "GAG");
            Settings.Set("MELRETIX_costctr_name", "GEN");
            Settings.Set("MELRETIX_allocated_budget", "WORKING");
            Settings.Set("MELRETIX_fixed_budget", "FIXED");
            Settings.Set("MELRETIX_budget_year", 0);
            Settings.Set("MELRETIX_clear_budget", (int)ClearBudget.None);
            Settings.Set("MELRETIX2DALTETEC_bmon_date", (int)BudgetMonitorDate.MonthProvided);
            // The budget monitor's selected month is index 0 of ConnectionManager.Months() in
            // 2026; tests that change these two settings rely on the next Reset to restore them.
            Settings.Set("MELRETIX2DALTETEC_bmon_month", ConnectionManager.Months()[0]);
            Settings.Set("MELRETIX2DALTETEC_bmon_year", 2026);
            foreach (var name in new[] { "MELRETIX_use_parent_budget", "MELRETIX_overwrite_budgetcodes", "MELRETIX_clear_only_budgetcode_filter",
                "MELRETIX2DALTETEC_budgetcode", "MELRETIX2DALTETEC_costctr", "MELRETIX2DALTETEC_bmon", "DALTETEC2MELRETIX_budgetentry" })
            {
                Settings.Set(name, false);
            }
            Messages.Clear();
        }

        /// <summary>
        /// Connects both sides afresh, as the window does after its settings change.
        /// </summary>
        public void Connect()
        {
            // The worker method is called directly, so both connections have been attempted before
            // Connect returns; clearing afterwards keeps the connection messages out of what the
            // tests check.
            Connections.AttemptConnectionsAsync(null, new DoWorkEventArgs(true));
            Messages.Clear();
        }

        /// <summary>
        /// A reader on its own connection to the finance database, to read back what was written.
        /// </summary>
        public MelretixReader Reader()
        {
            // Always opens COMPANY, whatever MELRETIX_database holds, with the login the finance
            // database was started with.
            var connection = new SqlConnection($"Server=localhost,{FinancePort};Database=COMPANY;User ID=sync;Password=finance-pass");
            connection.Open();
            return new MelretixReader(Messages, connection, Settings, LogManager.GetLogger(typeof(StandIns)));
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "JalleRix.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private void Start(string standIn, int port, string arguments)
        {
            // Runs the Debug build for net10.0 from the folder of the same name under stubs, so
            // that build must exist before the tests run.
            var dll = Path.Combine(Root, "stubs", standIn, "bin", "Debug", "net10.0", standIn + ".dll");
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { UseShellExecute = false });
            _processes.Add(process);
            // Tries up to 200 times, 100 ms apart (about 20 seconds), until the port accepts a
            // connection; the TcpClient is closed at once and the method returns.
            for (var i = 0; i < 200; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException(standIn + " did not start");
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                // Each process is killed and waited for, so none is still running when the
                // database folder is deleted.
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(_databases, true);
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
