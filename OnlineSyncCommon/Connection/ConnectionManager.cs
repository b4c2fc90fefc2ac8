/*
 * Keeps one sync connection and one status per Client enum value, in arrays indexed by the enum's
 * integer value, and moves data between the MELRETIX and DALTETEC sides. GetManager builds a
 * single static instance on its first call and returns it afterwards. Status, connection and sync
 * calls work only on that returned instance, because the instance that calls GetManager keeps null
 * arrays. Every status starts as InvalidData and takes whatever the connection reports once
 * AttemptConnectionsAsync runs. The two sync methods, shaped as BackgroundWorker DoWork handlers,
 * go ahead only when both statuses are Succeeded; then, for each enabled setting, they take
 * options from GetOptions, read a string with ReadData and hand it to the other side's WriteData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using OnlineSyncCommon.Connection;
using OnlineSyncCommon.Enums;
using OnlineSyncCommon.Utils;
using OnlineSyncCommon.Wrappers;

namespace OnlineSyncCommon.Connection
{
    public class ConnectionManager : IConnectionManager
    {
        /// <summary>
        /// Array sizes come from the number of Client names, so the enum values used as indices
        /// must run from zero without gaps.
        /// </summary>
        private static readonly int NumClients = Enum.GetNames(typeof(Client)).Length;
       
        private string[] _clientNames;
        private ISyncConnection[] _connections;
        private int[] _status;

        public const string MethodGet = "GET";
        public const string MethodPost = "POST";
        public const string MethodAuth = "AUTH";

        /// <summary>
        /// Shared by all instances; only GetManager sets it, once, and nothing replaces it.
        /// </summary>
        private static ConnectionManager _connectionManager;

        private readonly ISettingsWrapper _settingsWrapper;
        private readonly IClientOnlineMessages _messages;
        private readonly log4net.ILog _log;

        public static string[] Months()
        {
           
            // MonthNames has 13 entries, and the last one is empty in 12-month calendars.
            return CultureInfo.CurrentCulture.DateTimeFormat.MonthNames;
        }

        public ConnectionManager(log4net.ILog log, ISettingsWrapper settingsWrapper, IClientOnlineMessages messages)
        {
            _log = log;
            _settingsWrapper = settingsWrapper;
            _messages = messages;
        }

        public IConnectionManager GetManager(IMelretixConnection melretixConnection, IDaltetecOnlineConnection daltetecOnlineConnection)
        {
            try
            {
                _log.Info("Connection Manager");
                // Later calls skip this block and return the first instance, ignoring the
                // connections passed in.
                if(_connectionManager == null)
                {
                    _connectionManager = new ConnectionManager(_log, _settingsWrapper, _messages);
                    _connectionManager._connections = new ISyncConnection[NumClients];
                    _connectionManager._status = new int[NumClients];
                    _connectionManager._clientNames = new string[NumClients];

                    // The brand names are only logged and stored in _clientNames, and a missing
                    // key yields null.
                    string melretixName = ConfigurationManager.AppSettings.Get("FinancialBrandName");
                    string daltetecName = ConfigurationManager.AppSettings.Get("BudgetingBrandName");
                    _log.Debug("Financial Branding: " + melretixName);
                    _log.Debug("Budgeting Branding: " + daltetecName);

                    // The cast throws InvalidCastException if the argument does not implement
                    // ISyncConnection; the catch below logs it and rethrows.
                    _connectionManager._connections[(int)Client.ClientMelretix] = (ISyncConnection)melretixConnection;
                    _connectionManager._clientNames[(int)Client.ClientMelretix] = melretixName;

                    _connectionManager._connections[(int)Client.ClientDaltetec] = (ISyncConnection)daltetecOnlineConnection;
                    _connectionManager._clientNames[(int)Client.ClientDaltetec] = daltetecName;

                    _log.Debug(string.Format("Number of clients: {0}", NumClients));
                    for(var i = 0; i < NumClients; i++)
                    {
                        _log.Info(string.Format("Client: ({0}) {1}", i, _connectionManager._clientNames[i]));
                        // Every client is marked InvalidData until a connection attempt replaces
                        // it.
                        _connectionManager._status[i] = (int)ConnectionStatus.InvalidData;
                    }
                }

                return _connectionManager;
            }
            catch (Exception e)
            {
                _log.Error(e.Message, e);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// client is an index into the status array, and a value outside 0..NumClients-1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool HasStatus(int client, int clientStatus)
        {
            return _status[client] == clientStatus;
        }

        public bool IsConnected(int client)
        {
            return _status[client] == (int) ConnectionStatus.Succeeded;
        }

        public bool HasValidConnectionSettings(int client)
        {
            return _connections[client].HasValidConnectionSettings();
        }

        private ISyncConnection GetConnection(int client)
        {
            return _connections[client];
        }

        public DaltetecOnlineConnection GetDaltetecOnlineConnection()
        {
            // The hard cast throws InvalidCastException if the stored connection is another
            // ISyncConnection type.
            return (DaltetecOnlineConnection) GetConnection((int) Client.ClientDaltetec);
        }

        public MelretixConnection GetMelretixConnection()
        {
            return (MelretixConnection) GetConnection((int) Client.ClientMelretix);
        }


        private int AttemptConnection(int clientId, bool clear = false)
        {
            _log.Info(string.Format("Attempt Connection clientId {0}", clientId));
            var connection = _connections[clientId];

            // This early return leaves _status as it was, so a client that connected earlier keeps
            // Succeeded after its settings turn invalid.
            if(!connection.HasValidConnectionSettings())
            {
                _log.Warn("Has invalid Connection Settings");
                return (int) ConnectionStatus.InvalidData;
            }

            _log.Info("Has Valid Connection Settings");
            // Stores the connection's result and returns it in one step, passing clear through
            // unchanged.
            return _status[clientId] = connection.AttemptConnection(clear);
        }

        private void AttemptConnections(bool clear = false)
        {
            _log.Info("Attempt Connections");
            for(var clientId = 0; clientId < NumClients; clientId++)
            {
                // The returned status is dropped here, and callers read the outcome through
                // HasStatus or IsConnected.
                AttemptConnection(clientId, clear);
            }
        }

        public void AttemptConnectionsAsync(object sender, DoWorkEventArgs e)
        {
            _log.Info("Attempt Connections Async");
            // A null e means no clearing; otherwise Argument must be a boxed bool, and a null
            // Argument throws on unboxing.
            bool clear = e != null && (bool) e.Argument;
            AttemptConnections(clear);
        }

        public static int DateTimeToEpoch(DateTime cur)
        {
            DateTime zero = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Subtraction ignores DateTimeKind, so a local time is counted as if it were UTC; one
            // day after the epoch gives 86400. An int covers only about 68 years either side of
            // 1970.
            return((int)(cur - zero).TotalSeconds);
        }

        public static DateTime EpochToDateTime(int cur)
        {
            DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The result has Kind Utc, and 86400 returns midnight one day past the epoch.
            d = d.AddSeconds(cur);
            return d;
        }

        /// <summary>
        /// Pushes MELRETIX data to DALTETEC. Both clients must be Connected, or it returns with only a log
        /// warning. n counts the enabled steps, so "Done!" appears only when something ran.
        /// </summary>
        public void MelretixSyncFrom(object sender, DoWorkEventArgs e)
        {
            _log.Info("MelretixSyncFrom");

            // DALTETEC is checked first, so when both clients are down only the DALTETEC warning
            // is logged.
            if(_status[(int) Client.ClientDaltetec] != (int) ConnectionStatus.Succeeded)
            {
                _log.Warn("MelretixSyncFrom ClientDALTETEC not connected");
                return;
            }

            if(_status[(int) Client.ClientMelretix] != (int) ConnectionStatus.Succeeded)
            {
                _log.Warn("MelretixSyncFrom ClientMelretix not connected");
                return;
            }

            string exportData;
            Dictionary<string, string> dataOptions;
            var n = 0;

            if(_settingsWrapper.Get<bool>("MELRETIX2DALTETEC_budgetcode"))
            {
                _log.Info("Add Budget Code");
                _messages.AddSection("Budget codes:");
                n++;
                // Options come from MELRETIX, and the same dictionary goes to both the read and
                // the write.
                dataOptions = _connections[(int) Client.ClientMelretix].GetOptions((int) DataType.BudgetCodes);
                exportData = _connections[(int) Client.ClientMelretix].ReadData((int) DataType.BudgetCodes, dataOptions);
                _connections[(int) Client.ClientDaltetec].WriteData((int) DataType.BudgetCodes, exportData, dataOptions);

                // Unmappable codes ride on the budget-code setting and share its section and
                // count.
                dataOptions = _connections[(int) Client.ClientMelretix].GetOptions((int) DataType.UnMappableCodes);
                exportData = _connections[(int) Client.ClientMelretix].ReadData((int) DataType.UnMappableCodes, dataOptions);
                _connections[(int) Client.ClientDaltetec].WriteData((int) DataType.UnMappableCodes, exportData, dataOptions);
            }

            if(_settingsWrapper.Get<bool>("MELRETIX2DALTETEC_costctr"))
            {
                _log.Info("Add Cost Centres");
                _messages.AddSection("Cost centres:");
                n++;
                dataOptions = _connections[(int) Client.ClientMelretix].GetOptions((int) DataType.CostCentres);
                exportData = _connections[(int) Client.ClientMelretix].ReadData((int) DataType.CostCentres, dataOptions);
                _connections[(int) Client.ClientDaltetec].WriteData((int) DataType.CostCentres, exportData, dataOptions);
            }

            if(_settingsWrapper.Get<bool>("MELRETIX2DALTETEC_bmon"))
            {
                _log.Debug("Melretix2DaltetecBMon");
                // Options are fetched before the date check, and n grows even when no budget is
                // found, so Done! can follow the warning.
                dataOptions = _connections[(int) Client.ClientMelretix].GetOptions((int) DataType.BudgetMonitor);
                n++;

                // Without a date key, nothing is read or written for the budget monitor.
                if(!dataOptions.ContainsKey("date"))
                {
                    _messages.AddWarn("No suitable budget found.");
                }
                else
                {
                    _log.Info("Budget Monitor (" + GetMelretixConnection().GetBudgetMonitorDateDescription() + "):");
                    _messages.AddSection("Budget Monitor (" + GetMelretixConnection().GetBudgetMonitorDateDescription() + "):");

                    // With child schools, the default school runs first and then each child, and
                    // one dataOptions dictionary is reused with budget_code_filter overwritten on
                    // each pass.
                    if(GetDaltetecOnlineConnection().ChildSchools.Count > 0)
                    {
                        // first, default school
                        if(!string.IsNullOrEmpty(GetDaltetecOnlineConnection().DefaultSchool.budget_code_filter))
                        {
                            _messages.AddSection(GetDaltetecOnlineConnection().DefaultSchool.Name + "...");
                            // This pass runs before any target_school_id is set, so the default
                            // school's data goes out without one.
                            dataOptions["budget_code_filter"] = GetDaltetecOnlineConnection().DefaultSchool.budget_code_filter;
                            exportData = _connections[(int) Client.ClientMelretix].ReadData((int) DataType.BudgetMonitor, dataOptions);
                            _connections[(int) Client.ClientDaltetec].WriteData((int) DataType.BudgetMonitor, exportData, dataOptions);
                        }

                        foreach(var school in GetDaltetecOnlineConnection().ChildSchools)
                        {
                            _messages.AddSection(school.Name + "...");

                            if(string.IsNullOrEmpty(school.budget_code_filter))
                            {
                                _messages.AddWarn("No budget code filter present, skipping.");
                                continue;
                            }

                            // Both keys are overwritten before each read, so an earlier school's
                            // values never reach a later read.
                            dataOptions["budget_code_filter"] = school.budget_code_filter;
                            dataOptions["target_school_id"] = school.Id.ToString();
                            exportData = _connections[(int) Client.ClientMelretix].ReadData((int) DataType.BudgetMonitor, dataOptions);
                            _connections[(int) Client.ClientDaltetec].WriteData((int) DataType.BudgetMonitor, exportData, dataOptions);
                        }
                    }
                    else
                    {
                        // A single school's filter is added only when it is non-empty; otherwise
                        // the read uses the options as GetOptions returned them.
                        if(!string.IsNullOrEmpty(GetDaltetecOnlineConnection().GetSchool(false).budget_code_filter))
                        {
                            dataOptions["budget_code_filter"] = GetDaltetecOnlineConnection().GetSchool(false).budget_code_filter;
                        }
                        exportData = _connections[(int) Client.ClientMelretix].ReadData((int) DataType.BudgetMonitor, dataOptions);
                        _connections[(int) Client.ClientDaltetec].WriteData((int) DataType.BudgetMonitor, exportData, dataOptions);
                    }
                }
            }

            if (n > 0)
            {
                _log.Info("MelretixSyncFrom Done.");
                _messages.AddSection("Done!");
            }
        }


        /// <summary>
        /// Pushes budget entries from DALTETEC to MELRETIX. The options come from the MELRETIX side even though
        /// DALTETEC is read, so both calls get the same options.
        /// </summary>
        public void MelretixSyncTo(object sender, DoWorkEventArgs e)
        {
            _log.Info("MelretixSyncTo");

            // Both clients must report Succeeded; otherwise the method returns after one log
            // warning and adds no user message.
            if(_status[(int) Client.ClientDaltetec] != (int) ConnectionStatus.Succeeded)
            {
                _log.Warn("MelretixSyncTo ClientDALTETEC Not Connected");
                return;
            }

            if(_status[(int) Client.ClientMelretix] != (int) ConnectionStatus.Succeeded)
            {
                _log.Warn("MelretixSyncTo ClientMelretix Not Connected");
                return;
            }

            var n = 0;

            if(_settingsWrapper.Get<bool>("DALTETEC2MELRETIX_budgetentry"))
            {
                _log.Info("Budget entries");
                _messages.AddSection("Budget entries:");
                n++;
                Dictionary<string, string> dataOptions = _connections[(int) Client.ClientMelretix].GetOptions((int) DataType.BudgetEntry);
                // The string read from DALTETEC is passed unchanged to MELRETIX.
                string exportData = _connections[(int) Client.ClientDaltetec].ReadData((int) DataType.BudgetEntry, dataOptions);
                _connections[(int) Client.ClientMelretix].WriteData((int) DataType.BudgetEntry, exportData, dataOptions);
            }

            if(n > 0)
            {
                _log.Info("MelretixSyncTo Done.");
                _messages.AddSection("Done!");
            }
        }

    }
}
