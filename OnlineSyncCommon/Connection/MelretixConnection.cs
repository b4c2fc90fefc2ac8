/*
 * Connects to a SQL Server finance database using stored, partly encrypted settings, reads budget
 * codes, unmappable codes, cost centres and budget monitor figures from it, and writes budget
 * entries into it. AttemptConnection must succeed first: it opens the shared static SqlConnection,
 * creates the reader and writer around it and caches the "year.month" to year code lookup.
 * InitDaltetecOnline loads the shared Budget and School from the online connection; GetOptions and
 * ReadData call it themselves, while WriteData relies on values already loaded. Budget monitor
 * reads turn the selected month and the financial year start into a list of year code and period
 * pairs, then sum the reader's figures per nominal across them. Budget writes merge the incoming
 * entries, check them against nominals, cost centres and ledgers, optionally clear the budget,
 * then pass new and matched rows to the writer.
 */
using OnlineSyncCommon.Utils;
using OnlineSyncCommon.Wrappers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using log4net;
using Newtonsoft.Json;
using OnlineSyncCommon.Enums;

namespace OnlineSyncCommon.Connection
{
    /// <summary>
    /// Each instance has its own reader and writer, but the SqlConnection, the year code cache and
    /// the loaded Budget and School are static and shared by all instances.
    /// </summary>
    public class MelretixConnection : ISyncConnection, IMelretixConnection
    {
        readonly IConnectionManager _connectionManager;
        readonly ISettingsWrapper _settingsWrapper;
        readonly IStatusMessages _statusMessages;
        readonly IDaltetecOnlineConnection _daltetecOnlineConnection;
        readonly IClientOnlineMessages _messages;
        readonly IEncrypter _encrypter;
        readonly ILog _log;
        /// <summary>
        /// Budget and School are static, so every MelretixConnection instance shares the values last
        /// loaded by InitDaltetecOnline. Code that reads them, such as GetFinancialYearBoundary, sees
        /// whichever instance loaded them most recently.
        /// </summary>
        private static Budget Budget { get; set; }
        private static School School { get; set; }


        /// <summary>
        /// Static, so HasConnection, AttemptConnection and every instance see one connection; null
        /// means no connection is held.
        /// </summary>
        private static SqlConnection _dbRef;
        /// <summary>
        /// Holds the "year.month" keys that ValidYearAndMonth has already warned about; ReadData
        /// and WriteData replace it with an empty dictionary, so a missing period is warned about
        /// once per call.
        /// </summary>
        static Dictionary<string, int> _invalidYearCodes = new Dictionary<string, int>();

        /// <summary>
        /// The reader and writer are made anew on each connection attempt that has an open
        /// SqlConnection, so after a reconnect they use the new connection.
        /// </summary>
        private MelretixReader _reader;
        private MelretixWriter _writer;

        //read from Sage db
        private static Dictionary<string, string> _yearCodes;

        /// <summary>
        /// Setting the static _dbRef to null here drops the shared connection reference for every
        /// instance, so HasConnection reports false until AttemptConnection opens a new connection.
        /// </summary>
        public MelretixConnection(IConnectionManager connectionManager, ISettingsWrapper settingsWrapper, IStatusMessages statusMessages, IDaltetecOnlineConnection daltetecOnlineConnection, IClientOnlineMessages messages, IEncrypter encrypter, ILog log)
        {
            _connectionManager = connectionManager;
            _settingsWrapper = settingsWrapper;
            _statusMessages = statusMessages;
            _daltetecOnlineConnection = daltetecOnlineConnection;
            _messages = messages;
            _encrypter = encrypter;
            _log = log;
            _writer = null;
            _dbRef = null;
        }

        /// <summary>
        /// All five settings must be non-empty. The password is decrypted before its length is
        /// checked and is not trimmed, while the other four are trimmed, so whitespace-only values
        /// fail.
        /// </summary>
        public bool HasValidConnectionSettings()
        {
            return _settingsWrapper.Get<string>("MELRETIX_DB_username").Trim().Length > 0
                && _encrypter.DecryptString(_settingsWrapper.Get<string>("MELRETIX_DB_password")).Length > 0
                && _settingsWrapper.Get<string>("MELRETIX_server").Trim().Length > 0
                && _settingsWrapper.Get<string>("MELRETIX_company").Trim().Length > 0
                && _settingsWrapper.Get<string>("MELRETIX_database").Trim().Length > 0;
        }

        /// <summary>
        /// Needs the flag on and an allocated budget name of at least one character; this length
        /// check does not trim, whereas WriteBudgetEntries trims the name and rejects a
        /// whitespace-only one later.
        /// </summary>
        public bool HasValidBudgetEntrySettings()
        {
            return _settingsWrapper.Get<bool>("DALTETEC2MELRETIX_budgetentry") && _settingsWrapper.Get<string>("MELRETIX_allocated_budget").Length >= 1;
        }

        public bool HasValidBudgetMonitorSettings()
        {
            return _settingsWrapper.Get<bool>("MELRETIX2DALTETEC_bmon");
        }

        public bool HasValidBudgetCodeSettings()
        {
            return _settingsWrapper.Get<bool>("MELRETIX2DALTETEC_budgetcode");
        }

        public bool HasValidCostCentreSettings()
        {
            return _settingsWrapper.Get<bool>("MELRETIX2DALTETEC_costctr");
        }

        public bool HasConnection()
        {
            return _dbRef != null;
        }

        /// <summary>
        /// Returns the raw stored values, with the password still in encrypted form, as a snapshot
        /// that ConnectionSettingsChanged compares against later.
        /// </summary>
        public Dictionary<string, string> GetConnectionSettings()
        {
            var settings = new Dictionary<string, string>
            {
                {"server", _settingsWrapper.Get<string>("MELRETIX_server")},
                {"company", _settingsWrapper.Get<string>("MELRETIX_company")},
                {"database", _settingsWrapper.Get<string>("MELRETIX_database")},
                {"db_username", _settingsWrapper.Get<string>("MELRETIX_DB_username")},
                {"db_password", _settingsWrapper.Get<string>("MELRETIX_DB_password")}
            };
            return settings;
        }

        /// <summary>
        /// Expects all five keys that GetConnectionSettings produces, because the Dictionary
        /// indexer throws KeyNotFoundException for a missing key. The password is compared in its
        /// stored, encrypted form.
        /// </summary>
        public bool ConnectionSettingsChanged(Dictionary<string, string> settings)
        {
            return settings["server"] != _settingsWrapper.Get<string>("MELRETIX_server")
                || settings["company"] != _settingsWrapper.Get<string>("MELRETIX_company")
                || settings["database"] != _settingsWrapper.Get<string>("MELRETIX_database")
                || settings["db_username"] != _settingsWrapper.Get<string>("MELRETIX_DB_username")
                || settings["db_password"] != _settingsWrapper.Get<string>("MELRETIX_DB_password");
        }

        /// <summary>
        /// With clear set, the existing connection is closed and dropped first, so a new one is
        /// opened from the current settings. Settings are validated before an existing connection
        /// is reused, so invalid settings return InvalidData even while a connection is open. Each
        /// successful call recreates the reader and writer and rebuilds the year code cache.
        /// </summary>
        public int AttemptConnection(bool clear = false)
        {
            if (clear)
            {
                _dbRef?.Close();
                _dbRef = null;
            }

            if (!HasValidConnectionSettings())
            {
                return (int) ConnectionStatus.InvalidData;
            }

            if (_dbRef == null)
            {
                // The brand name from the application config is used only as the prefix of the
                // error message below.
                var finBrandName = ConfigurationManager.AppSettings.Get("FinancialBrandName");
                try
                {
                    // Server, database and user are trimmed; the password is decrypted and used as
                    // is. ConnectTimeout is in seconds, so an unreachable server fails after about
                    // 8 seconds instead of the default 15.
                    var connectionString = new SqlConnectionStringBuilder
                    {
                        DataSource = _settingsWrapper.Get<string>("MELRETIX_server").Trim(),
                        InitialCatalog = _settingsWrapper.Get<string>("MELRETIX_database").Trim(),
                        UserID = _settingsWrapper.Get<string>("MELRETIX_DB_username").Trim(),
                        Password = _encrypter.DecryptString(_settingsWrapper.Get<string>("MELRETIX_DB_password")),
                        ConnectTimeout = 8
                    }.ConnectionString;
                    _dbRef = new SqlConnection(connectionString);
                    _dbRef.Open();
                }
                catch (Exception ex)
                {
                    // Any failure to build or open the connection is reported and leaves _dbRef
                    // null, so HasConnection stays false.
                    _messages.AddError(finBrandName + ": " + _statusMessages.StatusMessageBad + " - " + ex.Message, ex);
                    _dbRef = null;
                    return (int) ConnectionStatus.Failed;
                }
            }

            if (_dbRef == null)
            {
                return (int) ConnectionStatus.Failed;
            }

            _reader = new MelretixReader(_messages, _dbRef, _settingsWrapper, _log);
            _writer = new MelretixWriter(_messages, _dbRef, _settingsWrapper, _log);

            //Build a year code cache
            try
            {
                // The cache is static and replaced on each successful connection. If building it
                // throws, the connection is closed and dropped, so a connection without year codes
                // is never reported as succeeded.
                _yearCodes = _reader.buildYearcodeLookup();
            }
            catch (Exception ex)
            {
                _messages.AddError(ex.Message, ex);
                _dbRef.Close();
                _dbRef = null;
                return (int) ConnectionStatus.Failed;
            }

            _log.Info("Connection Succeeded");
            return (int) ConnectionStatus.Succeeded;
        }

        /// <summary>
        /// The "client" entry is present on every return path; when InitDaltetecOnline fails, it is
        /// the only entry.
        /// </summary>
        public Dictionary<string, string> GetOptions(int dataType)
        {
            _log.Info("GetOptions");
            var result = new Dictionary<string, string>
            {
                ["client"] = Client.ClientMelretix.ToString()
            };

            if (!InitDaltetecOnline(_connectionManager)) return result;

            switch (dataType)
            {
                case (int) DataType.BudgetCodes:
                case (int) DataType.UnMappableCodes:
                case (int) DataType.CostCentres:
                    // The three code-list types get exactly one of "overwrite" or "skip_existing",
                    // chosen by this one setting.
                    if (_settingsWrapper.Get<bool>("MELRETIX_overwrite_budgetcodes"))
                    {
                        result["overwrite"] = "true";
                    }
                    else
                    {
                        result["skip_existing"] = "true";
                    }
                    break;
                case (int) DataType.BudgetMonitor:
                    // The value is the ConnectionManager.DateTimeToEpoch value for day 1 of the
                    // selected budget monitor month.
                    result["date"] = GetCurrentTimestampForBudgetMonitor().ToString();
                    break;
                default:
                    break;
            }

            _log.Debug("GetOptions options...");
            _log.Debug(JsonConvert.SerializeObject(result));
            _messages.DebugMessage(JsonConvert.SerializeObject(result));
            return result;
        }

        /// <summary>
        /// The result is a JSON object with one "dataset" array, or "" when the budget or school
        /// can't be loaded. An unsupported type only adds a warning and serialises the empty
        /// dictionary, giving "{}".
        /// </summary>
        public string ReadData(int dataType, Dictionary<string, string> options = null)
        {
            _log.Info("ReadData");
            if (!InitDaltetecOnline(_connectionManager)) return "";

            var result = new Dictionary<string, List<Dictionary<string, string>>>();

            // Reset so that each missing year and month is warned about once in this call, not
            // once for the life of the process.
            _invalidYearCodes = new Dictionary<string, int>();

            switch (dataType)
            {
                case (int) DataType.BudgetCodes:
                    result["dataset"] = _reader.GatherBudgetCodes(School, null);
                    break;
                case (int) DataType.UnMappableCodes:
                    result["dataset"] = _reader.GatherUnMappableCodes(School, null);
                    break;
                case (int) DataType.CostCentres:
                    result["dataset"] = _reader.GatherCostCentres(true, true);
                    break;
                case (int) DataType.BudgetMonitor:
                    result["dataset"] = GatherBudgetMonitor(options);
                    break;
                default:
                    _messages.AddWarn($"{dataType} readData MELRETIX not implemented");
                    break;
            }

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Unlike ReadData, this makes no InitDaltetecOnline call, so WriteBudgetEntries uses
        /// whatever Budget and School an earlier GetOptions or ReadData loaded; CheckBudgetYear
        /// dereferences Budget.
        /// </summary>
        public void WriteData(int dataType, string json, Dictionary<string, string> options = null)
        {
            _log.Info("WriteData");

            _invalidYearCodes = new Dictionary<string, int>();

            switch (dataType)
            {
                case (int) DataType.BudgetEntry:
                    WriteBudgetEntries(json);
                    break;
                default:
                    _messages.AddWarn($"{dataType} writeData MELRETIX not implemented");
                    break;
            }
        }

        /// <summary>
        /// Both values are assigned even when null, so a failed call also clears what an earlier
        /// call on any instance had loaded. The connection manager is asked for the online
        /// connection once for each value.
        /// </summary>
        public bool InitDaltetecOnline(IConnectionManager connectionManager)
        {
            _log.Info("InitDaltetecOnline");
            Budget = connectionManager.GetManager(this, _daltetecOnlineConnection).GetDaltetecOnlineConnection().GetDefaultBudget(false);
            School = connectionManager.GetManager(this, _daltetecOnlineConnection).GetDaltetecOnlineConnection().GetSchool(false);
            if (Budget == null || School == null)
            {
                _messages.AddWarn("No suitable budget found.");
                return false;
            }

            return true;
        }

        /* Check that the right budgets exist in Sage */
        public bool CheckBudgetNames()
        {
            // Needs the _reader that AttemptConnection creates. Blank setting names are skipped,
            // so with both blank the result is true. Each missing name adds a warning followed by
            // the full list of valid names, so two missing names print the list twice.
            _log.Info("CheckBudgetNames");
            var finBrandName = ConfigurationManager.AppSettings.Get("FinancialBrandName");
            var names = _reader.GetBudgetNames();

            var settingsNames = new string[] {
                _settingsWrapper.Get<string>("MELRETIX_fixed_budget").Trim(),
                _settingsWrapper.Get<string>("MELRETIX_allocated_budget").Trim()
            };

            var result = true;
            foreach (var settingsName in settingsNames)
            {
                if (settingsName.Length > 0 && !names.ContainsKey(settingsName))
                {
                    var warning = "No budget '" + settingsName + "' found. Please review " + finBrandName +
                                 " settings... -> Budgets and check that the budget names are correct.";
                    _messages.AddWarn(warning);
                    _messages.AddWarn("Valid budgets in " + finBrandName + ":");

                    foreach (var name in names.Keys)
                    {
                        _messages.AddInfo(" - " + name);
                    }

                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Fails when the configured year, 0 if unset, is not one of the loaded Budget's financial
        /// years. The warning shows the configured value plus one, so a setting of 2023 appears as
        /// 2024.
        /// </summary>
        public bool CheckBudgetYear()
        {
            _log.Info("CheckBudgetYear");
            var budgBrandName = ConfigurationManager.AppSettings.Get("BudgetingBrandName");
            var finBrandName = ConfigurationManager.AppSettings.Get("FinancialBrandName");

            var year = _settingsWrapper.Get<int?>("MELRETIX_budget_year").GetValueOrDefault();
            if (!Budget.HasFinancialYear(year))
            {
                var warning = $"You have specified a year ({year + 1}) which is outside the dates of your {budgBrandName} budget. " +
                    "Please review the 'Year of " + budgBrandName + " budget to import' setting on the 'Budgets' tab under Options -> " + finBrandName + " settings...";
                _messages.AddWarn(warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns one dated point into a finance database row: Nominal from the budget code, Account
        /// from the cost centre, Year from the year code lookup and Period from GetMonthName.
        /// Returns null when the point's month has no year code, so the callers filter with
        /// ValidYearAndMonth first.
        /// </summary>
        public MelretixBudgetEntry NewMelretixBudgetEntryFromBudgetEntryPoint(BudgetEntry entry, BudgetEntryPoint point, string ledger = "")
        {
            _log.Info("NewMelretixBudgetEntryFromBudgetEntryPoint");

            var dateTime = ConnectionManager.EpochToDateTime(point.Timestamp);

            if (!ValidYearAndMonth(dateTime.Year, dateTime.Month)) return null;

            var result = new MelretixBudgetEntry
            {
                Nominal = entry.budget_code,
                Account = entry.cost_centre,
                Ledger = ledger,
                Year = GetFinancialYearName(dateTime.Year, dateTime.Month),
                Period = GetMonthName(dateTime.Month),
                Amount = point.Amount
            };

            // Income and brought-forward amounts are stored with the opposite sign, so 250 becomes
            // -250.
            if (entry.IsIncome() || entry.IsBroughtForward())
            {
                result.Amount *= -1f;
            }

            return result;
        }

        /// <summary>
        /// Steps run in this order: name and year checks, JSON parse, nominal and cost centre
        /// lookups, merging, optional clearing, validation of every merged entry, row building,
        /// matching against existing rows, then one call to the writer. A single missing nominal,
        /// cost centre or ledger stops the method before the writer's WriteBudgetEntries, after
        /// every problem found has been listed.
        /// </summary>
        public void WriteBudgetEntries(string json)
        {
            _log.Info("WriteBudgetEntries");
            var budgBrandName = ConfigurationManager.AppSettings.Get("BudgetingBrandName");

            var allocatedBudgetName = _settingsWrapper.Get<string>("MELRETIX_allocated_budget").Trim();
            // The name is trimmed, so a whitespace-only name counts as unset.
            if (allocatedBudgetName == "")
            {
                _messages.AddWarn("No Working / Allocated Budget set.");
                return;
            }

            if (!CheckBudgetNames()) return;
            if (!CheckBudgetYear()) return;

            var dataset = new List<BudgetEntry>();

            // A parse failure is reported and leaves the list empty, which ends the method at the
            // "No budget entries found." warning; JSON without a "dataset" key ends the same way.
            try
            {
                var entries = JsonConvert.DeserializeObject<IDictionary<string, object>>(json);
                if (entries.ContainsKey("dataset"))
                {
                    dataset = JsonConvert.DeserializeObject<List<BudgetEntry>>(entries["dataset"].ToString());
                }
            }
            catch (Exception ex)
            {
                _messages.AddError(ex.Message, ex);
            }

            if (dataset.Count < 1)
            {
                _messages.AddWarn("No budget entries found.");
                return;
            }

            // The reference is copied once, so the lookups and the clear below use the same School
            // even if an instance reloads the static value during the write.
            var school = School;

            // Get nominals for the budget (must (unfortunately) as cost centre is a generic field, 
            // not set by default and must be matched against the ledger with the nominal code
            var nominals = _reader.GetNominalDictionary(school, true, null);

            // Get cost centres for the budget - this is an account in Sage, so called a CC Account
            var costCentres = _reader.GetCostCentreDictionary(false);

            var missingBudgetCodes = new List<string>();
            var missingCostCentres = new List<string>();
            var mismatchedLedgers = new List<string>();
            var melretixBudgetEntries = new List<MelretixBudgetEntry>();
            var newTbEntries = new List<MelretixBudgetEntry>();

            // mergedDataset groups entries by budget code and cost centre and drives validation
            // and the profiled rows. unMergedDataset groups by budget code alone, each group
            // starting as a clone of its first entry, and drives the trial budget rows.
            var mergedDataset = MergeBudgetEntries(dataset);
            var unMergedDataset = MergeBudgetEntries(dataset, false);

            // A null setting compares unequal to ClearBudget.None, so an unset value clears, and
            // because it is not YearOnly it clears all periods.
            var clearBudget = _settingsWrapper.Get<int?>("MELRETIX_clear_budget");
            if (clearBudget != (int) ClearBudget.None)
            {
                var finBrandNameClear = ConfigurationManager.AppSettings.Get("FinancialBrandName");

                var year = _settingsWrapper.Get<int?>("MELRETIX_budget_year").GetValueOrDefault();
                var logMessage = "Clearing " + allocatedBudgetName;
                string yearCode = null;
                // YearOnly takes the first period boundary of the configured financial year, turns
                // it into a date and clears only that month's year code; a missing code ends the
                // write before anything is removed. In every other case yearCode stays null and
                // the writer clears all periods.
                if (clearBudget == (int) ClearBudget.YearOnly)
                {
                    // clear just one year not all of the profiled periods (periods could cross more than one year)
                    int[] boundaries = Budget.financial_year_periods[year];
                    DateTime dt = ConnectionManager.EpochToDateTime(boundaries[0]);
                    yearCode = GetYearCode(dt);
                    if (yearCode == null)
                    {
                        var fyDescr = Budget.GetFinancialYearDescription(year);
                        _messages.AddWarn("Could not locate a valid year code in " + finBrandNameClear + " for " + fyDescr);
                        return;
                    }
                    logMessage = logMessage + " for year " + yearCode;
                }
                else
                {
                    logMessage += " for all periods";
                }

                if (_settingsWrapper.Get<bool>("MELRETIX_clear_only_budgetcode_filter") && school.HasBudgetCodeFilter())
                {
                    logMessage += " (for nominals like " + school.GetNiceBudgetCodeFilter() + ")";
                }

                _messages.AddInfo(logMessage + "...");
                // The budget code filter is passed even when MELRETIX_clear_only_budgetcode_filter
                // is off. That option only changes the log message.
                if (!_writer.RemoveAllBudgetEntries(allocatedBudgetName, yearCode, school.budget_code_filter))
                {
                    //error clearing existing entries
                    return;
                }
            }

            // Each entry is checked for its nominal, then its cost centre, then its ledger, so it
            // is reported for its first problem only. Points whose month has no year code are
            // dropped with a one-time warning and do not stop the write.
            foreach (var item in mergedDataset)
            {
                if (!nominals.ContainsKey(item.budget_code))
                {
                    missingBudgetCodes.Add(item.budget_code);
                }
                else if (!costCentres.ContainsKey(item.cost_centre))
                {
                    missingCostCentres.Add(item.cost_centre);
                }
                else
                {
                    // A null ledger counts as a mismatch, and the warning names the nominal's
                    // "ledger" value from the nominal lookup.
                    string budgetLedger = MelretixReader.DetermineLedgerForEntry(item, nominals, costCentres);
                    if (budgetLedger == null)
                    {
                        string warningMessage = "Ledger mismatch: no account code " + item.cost_centre +
                            " in ledger " + (nominals[item.budget_code]["ledger"]) +
                            ". Please check your " + budgBrandName + " budget for items against budget code " +
                            item.budget_code + " and cost centre " + item.cost_centre + ".";

                        _log.Warn(warningMessage);
                        mismatchedLedgers.Add(warningMessage);
                    }
                    else
                    {
                        foreach (var point in item.GetPoints())
                        {
                            var dateTime = ConnectionManager.EpochToDateTime(point.Timestamp);
                            if (!ValidYearAndMonth(dateTime.Year, dateTime.Month))
                            {
                                continue;
                            }
                            melretixBudgetEntries.Add(NewMelretixBudgetEntryFromBudgetEntryPoint(item, point, budgetLedger));
                        }
                    }
                }
            }

            // One problem of any kind blocks the whole write, so the writer is not called even for
            // the entries that passed.
            if (missingCostCentres.Count > 0 || missingBudgetCodes.Count > 0 || mismatchedLedgers.Count > 0)
            {
                _messages.AddWarn("There were several problems synchronising:");

                foreach (var item in missingBudgetCodes)
                {
                    _messages.AddWarn($"Nominal: Could not locate nominal code \"{item}\".");
                }
                foreach (var item in missingCostCentres)
                {
                    _messages.AddWarn($"Cost centre: Could not locate cost centre \"{item}\".");
                }
                foreach (var item in mismatchedLedgers)
                {
                    _messages.AddWarn(item);
                }
                _messages.AddWarn("No budget entries where changed.");

                return;
            }

            // These rows are built only after every merged entry has passed the checks above. The
            // ledger is looked up again for each budget-code group.
            foreach (var item in unMergedDataset)
            {
                string budgetLedger = MelretixReader.DetermineLedgerForEntry(item, nominals, costCentres);
                foreach (var point in item.GetPoints())
                {
                    var dateTime = ConnectionManager.EpochToDateTime(point.Timestamp);
                    if (!ValidYearAndMonth(dateTime.Year, dateTime.Month))
                    {
                        continue;
                    }
                    newTbEntries.Add(NewMelretixBudgetEntryFromBudgetEntryPoint(item, point, budgetLedger));
                }
            }


            //load all existing profiled budget entries
            var existingBudgetEntries = _reader.GetProfiledBudgetDictionary(allocatedBudgetName); //key is budget id
            // Maps the id of an existing profiled row to the new entry that matched it, so the
            // writer can keep that row.
            var keepBudgetDict = new Dictionary<int, MelretixBudgetEntry>();

            //load all existing TB budget entries
            var currentTbEntries = _reader.GetTrialBudgetDictionary(allocatedBudgetName); //key is budget id (_budget_td table)
            // The same mapping for the trial budget rows, keyed by trial budget id.
            var keepTbDict = new Dictionary<int, MelretixBudgetEntry>();

            //scan for matching entries and ommit from DB changes (both profiled budget and tb)
            for (int idx = 0; idx < melretixBudgetEntries.Count; ++idx)
            {
                // Each new entry takes the first existing row for which IsSameAs, with the
                // profiled flag true, returns true. Matched entries are set to null in place
                // instead of being removed, so list positions and dictionary keys stay stable. The
                // non-null entries left in melretixBudgetEntries are the ones with no existing
                // match.
                foreach (var key in existingBudgetEntries.Keys)
                {
                    if (melretixBudgetEntries[idx].IsSameAs(existingBudgetEntries[key], true))
                    {
                        keepBudgetDict[key] = melretixBudgetEntries[idx];
                        existingBudgetEntries[key] = null;
                        melretixBudgetEntries[idx] = null;
                        break;
                    }
                }
            }

            for (int idx = 0; idx < newTbEntries.Count; ++idx)
            {
                // Null rows are filtered out first, so a trial budget row already claimed by an
                // earlier new entry can't be matched twice; here IsSameAs gets false. The break
                // stops the search at the first match.
                foreach (var key in currentTbEntries.Keys
                        .Where(id => currentTbEntries[id] != null)
                        .Where(id => newTbEntries[idx].IsSameAs(currentTbEntries[id], false)))
                {
                    keepTbDict[key] = newTbEntries[idx];
                    currentTbEntries[key] = null;
                    newTbEntries[idx] = null;
                    break;
                }
            }


            // The writer returns two counts, [0] for entries added and [1] for entries updated,
            // and the checks below treat -1 in either as a write error.
            int[] numUpdated = _writer.WriteBudgetEntries(allocatedBudgetName, keepBudgetDict, melretixBudgetEntries,
                                                          keepTbDict, newTbEntries);
            if (numUpdated[0] == -1 || numUpdated[1] == -1)
            {
                _messages.AddWarn("An error occurred writing the budget to the database.");
            }
            else
            {
                _messages.AddWarn($"Successfully added {numUpdated[0]} new budget entries and updated {numUpdated[1]} existing entries.");
            }
        }

        /// <summary>
        /// The key is the budget code and the cost centre with a double underscore between them, as
        /// in MelretixReader.GetBMonEntryIndex, so "40" with "12" and "401" with "2" stay apart. Points
        /// with the same timestamp are summed, for example 100 + 50 = 150, and the other points are
        /// appended as copies. The first entry seen is cloned, so the input list is not modified.
        /// </summary>
        public List<BudgetEntry> MergeBudgetEntries(List<BudgetEntry> unmerged, bool withCostCentre = true)
        {
            _log.Info("MergeBudgetEntries");
            var merged = new List<BudgetEntry>();
            var keyDict = new Dictionary<string, int>();

            foreach (var budgetEntry in unmerged)
            {
                var key = budgetEntry.budget_code;
                // With withCostCentre false the key is the budget code alone, so cost centres "12"
                // and "13" of code "40" fall into one group.
                if (withCostCentre) key += "__" + budgetEntry.cost_centre;

                // merge datapoints if the entry has been encountered before
                if (keyDict.ContainsKey(key))
                {
                    foreach (var point in budgetEntry.GetPoints())
                    {
                        var found = false;
                        // This is a linear search of the merged entry's points. A point with a new
                        // timestamp is added as a fresh BudgetEntryPoint rather than the incoming
                        // object, so later sums don't change the incoming entry's points.
                        foreach (var bPoint in merged[keyDict[key]].GetPoints())
                        {
                            if (point.Timestamp == bPoint.Timestamp)
                            {
                                bPoint.Amount += point.Amount;
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            merged[keyDict[key]].AddPoint(new BudgetEntryPoint { Timestamp = point.Timestamp, Amount = point.Amount });
                        }
                    }
                }
                // otherwise, create an entry in the merged list
                else
                {
                    merged.Add(budgetEntry.Clone());
                    // Records the clone's position so that later entries with the same key merge
                    // into it.
                    keyDict[key] = merged.Count - 1;
                }
            }
            return merged;
        }

        /// <summary>
        /// Builds one row per nominal and inner key, each collecting up to four figures: "actuals"
        /// from the financial year start to the selected month, and "current_budget",
        /// "fixed_budget" and "commitments" over the full financial year. An optional
        /// "budget_code_filter" option narrows the nominals. Values are written with
        /// float.ToString, so they follow the current culture.
        /// </summary>
        public List<Dictionary<string, string>> GatherBudgetMonitor(Dictionary<string, string> options = null)
        {
            _log.Info("GatherBudgetMonitor");
            int currentYear = GetCurrentYearForBudgetMonitor();
            int currentMonth = GetCurrentMonthForBudgetMonitor();

            string fixedBudget = _settingsWrapper.Get<string>("MELRETIX_fixed_budget");
            string allocatedBudget = _settingsWrapper.Get<string>("MELRETIX_allocated_budget");
            string budgetCodeFilter = null;

            if (options != null && options.ContainsKey("budget_code_filter"))
            {
                budgetCodeFilter = options["budget_code_filter"];
            }

            var budgetMonitor = new List<Dictionary<string, string>>();

            // Actuals and commitments are read before the budget names are checked, so a failed
            // name check returns an empty list after these queries have already run.
            var actuals = GetBalanceData();
            var commitments = GetCommitments();
            Dictionary<string, Dictionary<string, float>> workingBudget = new Dictionary<string, Dictionary<string, float>>();
            Dictionary<string, Dictionary<string, float>> fixedBudgetTotals = new Dictionary<string, Dictionary<string, float>>();

            // Only configured budgets are checked and loaded; with both names empty, no row gets
            // "current_budget" or "fixed_budget".
            if (allocatedBudget.Length > 0 || fixedBudget.Length > 0)
            {
                var itemsFound = CheckBudgetNames();
                if (!itemsFound)
                {
                    return budgetMonitor;
                }
            }

            if (allocatedBudget.Length > 0) workingBudget = GetBudgetData(allocatedBudget);
            if (fixedBudget.Length > 0) fixedBudgetTotals = GetBudgetData(fixedBudget);

            var nominals = _reader.GetNominalDictionary(School, true, budgetCodeFilter);

            var budgetMonitorIndexes = new Dictionary<string, int>();
            int index;

            bool referenced = false;

            // Only nominals in the filtered nominal dictionary are included. The index from
            // GetBMonEntryIndex is used directly, so a nominal and key pair seen in several
            // sources shares one row, and each source adds its own field to it.
            foreach (var nominal in actuals.Where(nominal => nominals.ContainsKey(nominal.Key)))
            {
                foreach (var a in actuals[nominal.Key])
                {
                    index = MelretixReader.GetBMonEntryIndex(budgetMonitor, budgetMonitorIndexes, nominals, nominal.Key, a.Key);
                    budgetMonitor[index]["actuals"] = a.Value.ToString();
                }
                referenced = true;
            }
            foreach (var nominal in workingBudget.Where(nominal => nominals.ContainsKey(nominal.Key)))
            {
                foreach (var b in workingBudget[nominal.Key])
                {
                    index = MelretixReader.GetBMonEntryIndex(budgetMonitor, budgetMonitorIndexes, nominals, nominal.Key, b.Key);
                    budgetMonitor[index]["current_budget"] = b.Value.ToString();
                }
                referenced = true;
            }
            foreach (var nominal in fixedBudgetTotals.Where(nominal => nominals.ContainsKey(nominal.Key)))
            {
                foreach (var f in fixedBudgetTotals[nominal.Key])
                {
                    index = MelretixReader.GetBMonEntryIndex(budgetMonitor, budgetMonitorIndexes, nominals, nominal.Key, f.Key);
                    budgetMonitor[index]["fixed_budget"] = f.Value.ToString();
                }
                referenced = true;
            }
            foreach (var nominal in commitments.Where(nominal => nominals.ContainsKey(nominal.Key)))
            {
                foreach (var c in commitments[nominal.Key])
                {
                    index = MelretixReader.GetBMonEntryIndex(budgetMonitor, budgetMonitorIndexes, nominals, nominal.Key, c.Key);
                    budgetMonitor[index]["commitments"] = c.Value.ToString();
                }
                referenced = true;
            }

            _log.Debug("GatherBudgetMonitor budgetMonitor items...");
            _log.Debug(JsonConvert.SerializeObject(budgetMonitor));
            _messages.DebugMessage(JsonConvert.SerializeObject(budgetMonitor));

            // referenced becomes true as soon as any source has a nominal in the dictionary, so
            // the warning appears only when no source matched at all.
            if (!referenced)
            {
                _messages.AddWarn("No relevant budget monitor data for " + GetBudgetMonitorDateDescription() + ".");
            }

            return budgetMonitor;
        }

        /// <summary>
        /// Sums the reader's figures per nominal and inner key across every month from the
        /// financial year start to the selected month; 100 in the first month and 40 in the second
        /// give 140.
        /// </summary>
        public Dictionary<string, Dictionary<string, float>> GetBalanceData()
        {
            _log.Info("GetBalanceData");
            var result = new Dictionary<string, Dictionary<string, float>>();

            var yearMonths = GetYearsAndMonthsForBudgetMonitor((int) Month.FromStartOfFinancialYear);
            foreach (var ymPair in yearMonths.Select(month => _reader.GetBalanceDataForMonth(month[0], month[1])).SelectMany(m => m))
            {
                if (!result.ContainsKey(ymPair.Key))
                {
                    result.Add(ymPair.Key, new Dictionary<string, float>());
                }
                foreach (var nameValuePair in ymPair.Value)
                {
                    if (!result[ymPair.Key].ContainsKey(nameValuePair.Key)) result[ymPair.Key][nameValuePair.Key] = 0;
                    result[ymPair.Key][nameValuePair.Key] += nameValuePair.Value;
                }
            }
            return result;
        }

        public Dictionary<string, Dictionary<string, float>> GetCommitments()
        {
            _log.Info("GetCommitments");
            var result = new Dictionary<string, Dictionary<string, float>>();

            // Commitments cover the whole financial year, not just the months up to the selected
            // month, and are summed the same way.
            var yearMonths = GetYearsAndMonthsForBudgetMonitor((int) Month.FullFinancialYear);
            foreach (var month in yearMonths)
            {
                var commitments = _reader.GetCommitmentsForMonth(month[0], month[1]);
                foreach (var commitment in commitments)
                {
                    if (!result.ContainsKey(commitment.Key))
                    {
                        result.Add(commitment.Key, new Dictionary<string, float>());
                    }
                    foreach (var c in commitments[commitment.Key])
                    {
                        if (!result[commitment.Key].ContainsKey(c.Key))
                        {
                            result[commitment.Key][c.Key] = 0;
                        }
                        result[commitment.Key][c.Key] += c.Value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Gives the same full-year sum for one named budget; the month list is also written to the
        /// debug output.
        /// </summary>
        public Dictionary<string, Dictionary<string, float>> GetBudgetData(string budget)
        {
            _log.Info("GetBudgetData");
            var result = new Dictionary<string, Dictionary<string, float>>();

            var yearMonths = GetYearsAndMonthsForBudgetMonitor((int) Month.FullFinancialYear);

            _log.Debug("GetBudgetData months...");
            _log.Debug(JsonConvert.SerializeObject(yearMonths));
            _messages.DebugMessage(JsonConvert.SerializeObject(yearMonths));

            foreach (var nomPair in yearMonths.Select(month => _reader.GetBudgetDataForMonth(budget, month[0], month[1])).SelectMany(m => m))
            {
                if (!result.ContainsKey(nomPair.Key))
                {
                    result.Add(nomPair.Key, new Dictionary<string, float>());
                }
                foreach (var n in nomPair.Value)
                {
                    if (!result[nomPair.Key].ContainsKey(n.Key))
                    {
                        result[nomPair.Key][n.Key] = 0;
                    }
                    result[nomPair.Key][n.Key] += n.Value;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the first financial month of the loaded Budget, or 9 when no budget is loaded.
        /// Every range and period calculation below goes through this value.
        /// </summary>
        public static int GetFinancialYearBoundary()
        {
            return Budget?.financial_year_start ?? 9;
        }

        /// <summary>
        /// Months before the boundary belong to a financial year that began in the previous
        /// calendar year: with boundary 9, March 2024 gives 2023 and October 2024 gives 2024.
        /// </summary>
        private static int GetFirstYearForBudgetMonitor(int currentYear, int currentMonth)
        {
            return (currentMonth < GetFinancialYearBoundary()) ? (currentYear - 1) : currentYear;
        }

        private static int GetFirstMonthForBudgetMonitor()
        {
            return GetFinancialYearBoundary();
        }

        /// <summary>
        /// Accepts 1901 to 2099 only, so an unset year setting of 0 fails.
        /// </summary>
        private static bool ValidYear(int year)
        {
            return year > 1900 && year < 2100;
        }

        private static bool ValidMonth(int month)
        {
            return month >= 1 && month <= 12;
        }

        public int GetCurrentYearForBudgetMonitor()
        {
            // UTC is used, not local time, so near midnight at the end of a month the chosen month
            // can differ from the local calendar.
            int year = DateTime.UtcNow.Year;
            int month = DateTime.UtcNow.Month;
            int result;

            // MELRETIX2DALTETEC_bmon_date has the values 3 for a selected month and year, 2 for the previous
            // month, and anything else for the current month. In January, the previous-month
            // option moves to December of the year before, and both this method and
            // GetCurrentMonthForBudgetMonitor must apply the same rule.
            switch (_settingsWrapper.Get<int>("MELRETIX2DALTETEC_bmon_date"))
            {
                // selected year
                case (int) BudgetMonitorDate.MonthProvided:
                    // An unset or out-of-range year, such as 0, falls back to the current UTC
                    // year.
                    result = _settingsWrapper.Get<int?>("MELRETIX2DALTETEC_bmon_year").GetValueOrDefault();
                    if (!ValidYear(result)) result = year;
                    break;
                // previous month
                case (int) BudgetMonitorDate.PreviousMonth:
                    result = year;
                    if (month == 1) result--;
                    break;
                // default (current month)
                default:
                    result = year;
                    break;
            }

            return result;
        }

        public int GetCurrentMonthForBudgetMonitor()
        {
            int month = DateTime.UtcNow.Month;
            string monthString = _settingsWrapper.Get<string>("MELRETIX2DALTETEC_bmon_month");
            // Gives the position of the saved month name in ConnectionManager.Months(), plus one.
            // A name not in the list gives -1 + 1 = 0, which fails ValidMonth and falls back to
            // the current month.
            int settingsMonth = Array.IndexOf(ConnectionManager.Months(), monthString) + 1;
            int result;

            switch (_settingsWrapper.Get<int>("MELRETIX2DALTETEC_bmon_date"))
            {
                // selected month
                case (int) BudgetMonitorDate.MonthProvided:
                    result = settingsMonth;
                    if (!ValidMonth(result)) result = month;
                    break;
                // previous month
                case (int) BudgetMonitorDate.PreviousMonth:
                    // January steps back to 12, and GetCurrentYearForBudgetMonitor subtracts one
                    // year in the same case, so January 2024 gives December 2023.
                    result = month - 1;
                    if (result < 1) result = 12;
                    break;
                // default (current month)
                default:
                    result = month;
                    break;
            }

            return result;
        }
        /// <summary>
        /// Month is 1 to 12 on every path of GetCurrentMonthForBudgetMonitor, so the index month -
        /// 1 is 0 to 11.
        /// </summary>
        public string GetBudgetMonitorDateDescription()
        {
            var year = GetCurrentYearForBudgetMonitor();
            var month = GetCurrentMonthForBudgetMonitor();
            return string.Format("{0} {1}", ConnectionManager.Months()[month - 1], year);
        }

        /// <summary>
        /// The financial year ends in its starting calendar year when the boundary is 1, and
        /// otherwise in the next year: with boundary 9, a first year of 2023 gives 2024.
        /// </summary>
        private static int GetLastYearForBudgetMonitor(int curYear, int curMonth)
        {
            int firstYear = GetFirstYearForBudgetMonitor(curYear, curMonth);
            return (GetFinancialYearBoundary() == 1) ? firstYear : firstYear + 1;
        }

        /// <summary>
        /// With boundary 9 the last financial month is 8, so the year runs from month 9 to month 8.
        /// </summary>
        private static int GetLastMonthForBudgetMonitor()
        {
            // A boundary of 1 ends the financial year in December.
            return (GetFinancialYearBoundary() == 1) ? 12 : GetFinancialYearBoundary() - 1;
        }

        /// <summary>
        /// Takes day 1 of the selected month and converts it with
        /// ConnectionManager.DateTimeToEpoch; GetOptions sends the result as the budget monitor
        /// "date".
        /// </summary>
        private int GetCurrentTimestampForBudgetMonitor()
        {
            var dateTime = new DateTime(GetCurrentYearForBudgetMonitor(), GetCurrentMonthForBudgetMonitor(), 1);
            return ConnectionManager.DateTimeToEpoch(dateTime);
        }

        /// <summary>
        /// Keys are "year.month" with no zero padding, so March 2024 looks up "2024.3". The cache
        /// is built through _reader if no successful connection has filled it yet, and the result
        /// is null when the month has no code.
        /// </summary>
        public string GetYearCode(DateTime dt)
        {
            var lookup = string.Format("{0}.{1}", dt.Year, dt.Month);

            if (_yearCodes == null)
            {
                _yearCodes = _reader.buildYearcodeLookup();
            }

            return _yearCodes.ContainsKey(lookup) ? _yearCodes[lookup] : null;
        }

        /// <summary>
        /// A hit needs no warning. A miss is warned about once per key until ReadData or WriteData
        /// resets _invalidYearCodes, so twelve points in one unknown month give one warning, not
        /// twelve.
        /// </summary>
        public bool ValidYearAndMonth(int year, int month)
        {
            if (_yearCodes == null) _yearCodes = _reader.buildYearcodeLookup();
            string key = String.Format("{0}.{1}", year, month);
            if (_yearCodes.ContainsKey(key))
            {
                return true;
            }

            if (_invalidYearCodes.ContainsKey(key)) return false;

            _messages.AddWarn(String.Format("No year code / period found for {0} {1}", year, month));
            _invalidYearCodes.Add(key, 1);
            return false;
        }

        /// <summary>
        /// Callers in this class check ValidYearAndMonth first, so the text "No valid year code" is
        /// returned only for input that was not checked.
        /// </summary>
        public string GetFinancialYearName(int year, int month)
        {
            if (_yearCodes == null)
            {
                _yearCodes = _reader.buildYearcodeLookup();
            }
            string key = string.Format("{0}.{1}", year, month);
            if (_yearCodes.ContainsKey(key))
            {
                return _yearCodes[key];
            }
            else
            {
                _log.Warn("No valid year code");
                return "No valid year code";
            }
        }

        /// <summary>
        /// Turns a calendar month into a two-digit period counted from the financial year start.
        /// With boundary 9, month 9 gives "01", month 3 gives 3 + 12 - 8 = 7, so "07", and month 8
        /// gives "12". With boundary 1 the month number is kept, so 3 gives "03".
        /// </summary>
        public static string GetMonthName(int month)
        {
            if (month < GetFinancialYearBoundary())
            {
                month = month + 12;
            }
            month -= (GetFinancialYearBoundary() - 1);
            string name = month.ToString();
            if (month < 10)
            {
                name = "0" + name;
            }
            return name;
        }

        /// <summary>
        /// Walks month by month through the chosen range and returns pairs of year code and period,
        /// skipping months with no year code. With boundary 9 and March 2024 selected,
        /// FromStartOfFinancialYear covers September 2023 to March 2024, seven months;
        /// FullFinancialYear covers September 2023 to August 2024; ForRestOfFinancialYear covers
        /// March to August 2024.
        /// </summary>
        public List<string[]> GetYearsAndMonthsForBudgetMonitor(int rangeType = (int) Month.FromStartOfFinancialYear)
        {
            _log.Info("GetYearsAndMonthsForBudgetMonitor");
            var result = new List<string[]>();

            int curYear = GetCurrentYearForBudgetMonitor();
            int curMonth = GetCurrentMonthForBudgetMonitor();

            int lastYear, lastMonth, firstYear, firstMonth;
            switch (rangeType)
            {
                case (int) Month.FullFinancialYear:
                    lastYear = GetLastYearForBudgetMonitor(curYear, curMonth);
                    lastMonth = GetLastMonthForBudgetMonitor();
                    // The first year is derived from the last year and month, so the range spans
                    // twelve months; with boundary 1 it runs from January to December of the
                    // selected year.
                    firstYear = GetFirstYearForBudgetMonitor(lastYear, lastMonth);
                    firstMonth = GetFirstMonthForBudgetMonitor();
                    break;
                case (int) Month.ForRestOfFinancialYear:
                    lastYear = GetLastYearForBudgetMonitor(curYear, curMonth);
                    lastMonth = GetLastMonthForBudgetMonitor();
                    firstYear = curYear;
                    firstMonth = curMonth;
                    break;
                case (int) Month.FromStartOfFinancialYear:
                default:
                    lastYear = curYear;
                    lastMonth = curMonth;
                    firstYear = GetFirstYearForBudgetMonitor(lastYear, lastMonth);
                    firstMonth = GetFirstMonthForBudgetMonitor();
                    break;
            }

            int y = firstYear;
            int m = firstMonth;

            string yearMessage = $"years: ({rangeType}){firstYear} - {lastYear}";
            _log.Debug(yearMessage);
            _messages.DebugMessage(yearMessage);
            string monthMessage = $"months: ({rangeType}){firstMonth} - {lastMonth}";
            _log.Debug(monthMessage);
            _messages.DebugMessage(monthMessage);

            // The walk stops once the year passes lastYear, or when, in lastYear, the month passes
            // lastMonth; after month 12 it moves on to month 1 of the next year.
            while (!(y > lastYear))
            {
                if (y >= lastYear && m > lastMonth)
                {
                    break;
                }
                else
                {
                    // A month without a year code is skipped with a warning but the walk goes on,
                    // so a gap in year codes shortens the list without ending it.
                    if (ValidYearAndMonth(y, m))
                    {
                        var pair = new string[] {
                            GetFinancialYearName(y, m),
                            GetMonthName(m)
                        };
                        result.Add(pair);
                    }
                }
                if (++m > 12)
                {
                    ++y;
                    m = 1;
                }
            }
            _log.Debug("GetYearsAndMonthsForBudgetMonitor months...");
            _log.Debug(JsonConvert.SerializeObject(result));
            _messages.DebugMessage(JsonConvert.SerializeObject(result));
            return result;
        }
    }
}
