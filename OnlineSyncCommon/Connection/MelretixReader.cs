/*
 * Reads the accounting database for the budget sync: nominal codes, cost centres, year codes,
 * month balances, commitments and stored budget rows. Each query method builds a SqlCommand on the
 * shared connection, fills a DataTable, then turns the rows into plain dictionaries, lists or
 * MelretixBudgetEntry objects. The two nominal analysis columns are not fixed: GetCfrIndex and
 * GetGagIndex look up their analysis codes from settings first, and GatherNominals uses those
 * codes to pick its NOMAN columns. Most query failures are reported through the messages sink, and
 * the method then returns whatever it has built so far instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using OnlineSyncCommon.Wrappers;
using log4net;
using OnlineSyncCommon.Utils;

namespace OnlineSyncCommon.Connection
{
    public class MelretixReader
    {
        /// <summary>
        /// Sink for errors and info lines; the gather methods report failures here rather than
        /// throwing to the caller.
        /// </summary>
        private readonly IClientOnlineMessages _messages;
        /// <summary>
        /// Shared connection used by every query in this class; SqlDataAdapter.Fill opens and
        /// closes it for the call if it is closed.
        /// </summary>
        private readonly SqlConnection _dbRef;
        /// <summary>
        /// Source of the MELRETIX_* settings that name the analysis titles, the cost-centre ledgers
        /// and the company code.
        /// </summary>
        private readonly ISettingsWrapper _settingsWrapper;
        private readonly ILog _log;

        public MelretixReader(IClientOnlineMessages messages, SqlConnection dbh, ISettingsWrapper settingsWrapper, ILog log)
        {
            this._messages = messages;
            this._dbRef = dbh;
            this._settingsWrapper = settingsWrapper;
            this._log = log;
        }


        /// <summary>
        /// Mappable nominals only: input-allowed rows of type T that carry the analysis codes the
        /// school needs.
        /// </summary>
        public List<Dictionary<string, string>> GatherBudgetCodes(School s, string filter = null)
        {
            return GatherNominals(s, false,filter);
        }

        /// <summary>
        /// The complement of GatherBudgetCodes for the same filter: rows that are not type T or
        /// lack a required analysis code.
        /// </summary>
        public List<Dictionary<string, string>> GatherUnMappableCodes(School s, string filter = null)
        {
            return GatherNominals(s, true, filter);
        }

        /// <summary>
        /// Returns the nominals keyed by code. If two rows share a code, the later one replaces the
        /// earlier. With withUnMappable set, the unmappable pass runs second, so its rows win over
        /// mappable rows with the same code.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetNominalDictionary(School s, bool withUnMappable = false, string filter = null)
        {
            this._log.Info("GetNominalDictionary");

            Dictionary<string, Dictionary<string, string>> d = new Dictionary<string, Dictionary<string, string>>();

            foreach (var b in GatherNominals(s,false, filter))
            {
                d[b["code"]] = b;
            }

            if (withUnMappable)
            {
                foreach (var b in GatherNominals(s, true, filter))
                {
                    d[b["code"]] = b;
                }
            }

            return d;
        }


        /// <summary>
        /// Builds a single query over M_NOMINAL and sorts each returned row into the mappable or
        /// the unmappable group. The analysis column indexes are looked up before the query,
        /// because the column names depend on them. Mappable rows get cfr_code and gag_code keys,
        /// while unmappable rows carry only code, description and ledger. If the query fails, the
        /// error is reported and an empty or partial list is returned.
        /// </summary>
        public List<Dictionary<string, string>> GatherNominals(School school, bool unMappable = false, string filter = null)
        {
            this._log.Info("GatherNominals");

            List<Dictionary<string, string>> r = new List<Dictionary<string, string>>();

            // -1 means the analysis title was not found or its lookup failed; the matching column
            // is then left out of the SELECT.
            int cfr_index = GetCfrIndex();
            int gag_index = GetGagIndex();
            // Write position in r; it stays equal to r.Count because each added row bumps it
            // straight after the Add.
            int j = 0;

            string cfr_name = "";
            string gag_name = "";

            try
            {
                using (DataTable t = new DataTable())
                {
                    using (var cmd = new SqlCommand() { Connection = this._dbRef })
                    {
                        string sql = "SELECT NOMINAL, TITLE, LEDGER, TYPE ";

                        if (cfr_index != -1)
                        {
                            // The analysis code picks the column, for example code 3 gives NOMAN3.
                            cfr_name = string.Format("NOMAN{0}", cfr_index);

                            sql = sql + " , " + cfr_name;
                        }

                        if (gag_index != -1)
                        {
                            gag_name = string.Format("NOMAN{0}", gag_index);

                            sql = sql + " , " + gag_name;
                        }

                        sql = sql + " FROM M_NOMINAL WHERE INPUTALLOWED != 'N' ";

                        // The filter is passed straight into LIKE, so the caller supplies any
                        // wildcards, for example "4%" for codes starting with 4.
                        if (filter != null)
                        {
                            sql = sql + " AND NOMINAL LIKE @filter ";
                            cmd.Parameters.AddWithValue("@filter", filter);
                        }

                        cmd.CommandText = sql;

                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(t);
                        }

                    }


                    foreach (DataRow row in t.Rows)
                    {
                        string nType = row["TYPE"].ToString();

                        string cfr = "";
                        string gag = "";

                        // A code counts as present when it is non-empty and not ZZZ or zzz.
                        bool cfr_ok;
                        if (cfr_index > 0)
                        {
                            cfr = row[cfr_name].ToString();
                            cfr_ok = !string.IsNullOrEmpty(cfr) && cfr != "ZZZ" && cfr != "zzz";
                        }
                        else
                        {
                            cfr_ok = false;
                        }

                        bool gag_ok;
                        if (gag_index > 0)
                        {
                            gag = row[gag_name].ToString();
                            gag_ok = !string.IsNullOrEmpty(gag)  && gag != "ZZZ" && gag != "zzz";
                        }
                        else
                        {
                            gag_ok = false;
                        }

                        // A school that needs both analyses gets no partial match: if either code
                        // is missing, both are treated as missing. For example, cfr "A1" with gag
                        // "ZZZ" leaves neither one ok.
                        if (school.HasCfr() && school.HasGag() && (!cfr_ok || !gag_ok))
                        {
                            cfr_ok = false;
                            gag_ok = false;
                        }


                        // Example: a school with only CFR, a row of TYPE T and cfr "ZZZ" makes
                        // cfr_ok false, so the row lands here and never in the mappable list. For
                        // a school with neither analysis, only rows that are not type T appear
                        // here.
                        if (unMappable && (nType != "T" || (school.HasCfr() && !cfr_ok)  || (school.HasGag() && !gag_ok)))
                        {
                            r.Add(new Dictionary<string, string>());
                            r[j]["code"] = row["NOMINAL"].ToString();
                            r[j]["description"] = row["TITLE"].ToString();
                            r[j]["ledger"] = row["LEDGER"].ToString();

                            j++;
                        }
                        else if (!unMappable && nType == "T" && ((school.HasCfr() && cfr_ok) || (school.HasGag() && gag_ok)))
                        {
                            r.Add(new Dictionary<string, string>());
                            r[j]["code"] = row["NOMINAL"].ToString();
                            r[j]["description"] = row["TITLE"].ToString();
                            r[j]["cfr_code"] = cfr;
                            r[j]["gag_code"] = gag;
                            r[j]["ledger"] = row["LEDGER"].ToString();

                            j++;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _messages.AddError(e.Message,e);
            }

            return r;
        }

        /// <summary>
        /// Gives the ledger to post an entry to. That is the nominal's ledger, but only if the
        /// entry's cost centre has a row on that same ledger. Example: nominal ledger "X" with cost
        /// centre rows on "X" and "Y" gives "X"; rows only on "Y" give null. An unknown nominal or
        /// cost centre also gives null.
        /// </summary>
        public static string DetermineLedgerForEntry(BudgetEntry entry, Dictionary<string, Dictionary<string, string>> nominalDictionary, Dictionary<string, List<Dictionary<string, string>>> ccDictionary)
        {
            if (!nominalDictionary.ContainsKey(entry.budget_code) || !ccDictionary.ContainsKey(entry.cost_centre))
            {
                return null;
            }

            string nominalLedger = nominalDictionary[entry.budget_code]["ledger"];

            return ccDictionary[entry.cost_centre].Any(cc => (nominalLedger == cc["ledger"])) ? nominalLedger : null;
        }

        /// <summary>
        /// Groups cost-centre rows by account code. Because GatherCostCentres is called without
        /// unique, each list holds one row per distinct ledger of that account.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, string>>> GetCostCentreDictionary(bool restrictLedgers = true)
        {
            var d = new Dictionary<string, List<Dictionary<string, string>>>();

            foreach (var b in GatherCostCentres(restrictLedgers))
            {
                if(!d.ContainsKey(b["code"]))
                    d[b["code"]] = new List<Dictionary<string, string>>();

                d[b["code"]].Add(b);
            }

            return d;
        }

        /// <summary>
        /// Reads M_ACCOUNT rows as code, description and ledger dictionaries. With unique set,
        /// duplicates are dropped by account alone and the first row returned wins; without it,
        /// they are dropped by the account and ledger pair.
        /// </summary>
        public List<Dictionary<string, string>> GatherCostCentres(bool restrictLedgers = true, bool unique = false)
        {
            this._log.Info("GatherCostCentres");

            List<Dictionary<string, string>> r = new List<Dictionary<string, string>>();
            Dictionary<string,bool> seen = new Dictionary<string, bool>();

            int j = 0;
            try
            {
                using (DataTable t = new DataTable())
                {
                    using (var cmd = new SqlCommand() { Connection = this._dbRef })
                    {
                        string sql = "SELECT ACCOUNT, TITLE, LEDGER FROM M_ACCOUNT ";

                        if (restrictLedgers)
                        {
                            // The setting is a list of ledger fragments separated by spaces or
                            // commas. For example, "AB, CD" becomes WHERE LEDGER LIKE @ledger0 OR
                            // LEDGER LIKE @ledger1 with values %AB% and %CD%.
                            string ccLedgersBlob = this._settingsWrapper.Get<string>("MELRETIX_costctr_name");
                            string[] ledgers = ccLedgersBlob.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

                            // A setting that is empty or holds only separators adds no WHERE
                            // clause, so every account row is read.
                            if (ledgers.Length > 0)
                            {
                                sql += "WHERE LEDGER ";

                                for (int i = 0; i < ledgers.Length; i++)
                                {
                                    if (i > 0)
                                    {
                                        sql += " OR LEDGER ";
                                    }
                                    sql += "LIKE @ledger" + i + " ";
                                    cmd.Parameters.AddWithValue("@ledger" + i, "%" + ledgers[i] + "%");
                                }
                            }
                        }

                        cmd.CommandText = sql;

                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(t);
                        }

                    }

                    foreach (DataRow row in t.Rows)
                    {
                        // The key without unique looks like "1000_AB", so one account on two
                        // ledgers yields two entries.
                        string dedupeKey = unique ? row["ACCOUNT"].ToString() : string.Format("{0}_{1}", row["ACCOUNT"], row["LEDGER"]);

                        if(seen.ContainsKey(dedupeKey))
                            continue;

                        seen[dedupeKey] = true;

                        r.Add(new Dictionary<string, string>());
                        r[j]["code"] = row["ACCOUNT"].ToString();
                        r[j]["description"] = row["TITLE"].ToString();
                        r[j]["ledger"] = row["LEDGER"].ToString();
                        j++;
                    }
                }

            }
            catch (Exception e)
            {
                _messages.AddError(e.Message,e);
            }

            return r;
        }

        /// <summary>
        /// Returns the position in bmon for the nominal and cost-centre pair. On first sight of the
        /// pair it appends a zeroed entry and records its position under the key nominal__cc. The
        /// index stays in step with bmon only if every entry is added through this method.
        /// </summary>
        public static int GetBMonEntryIndex(List<Dictionary<string, string>> bmon, Dictionary<string,int> index, Dictionary<string, Dictionary<string, string>> nominalDictionary, string nominal, string cc)
        {
            int j;

            string k = nominal + "__" + cc;

            if (!index.ContainsKey(k))
            {
                j = bmon.Count; //the index of the next entry
                AddBMonEntry(bmon, nominal, cc, nominalDictionary);
                index[k] = j;
            }
            else
            {
                j = index[k];
            }

            return j;
        }

        /// <summary>
        /// Appends one budget-monitor row with all four amounts as the string "0". If the nominal
        /// is not in the dictionary, the nominal code itself is used as the description.
        /// </summary>
        static void AddBMonEntry(List<Dictionary<string, string>> budgetMonitor, string nominal, string cc, Dictionary<string, Dictionary<string, string>> nominalDictionary)
        {
            int j = budgetMonitor.Count; //the index of the next entry
                                                                     
            budgetMonitor.Add(new Dictionary<string, string>());

            budgetMonitor[j]["budget_code"] = nominal;

            if (nominalDictionary.ContainsKey(nominal))
            {
                budgetMonitor[j]["description"] = nominalDictionary[nominal]["description"];
            }
            else
            {
                budgetMonitor[j]["description"] = nominal;
            }

            budgetMonitor[j]["cost_centre"] = cc;
            budgetMonitor[j]["fixed_budget"] = "0";
            budgetMonitor[j]["current_budget"] = "0";
            budgetMonitor[j]["commitments"] = "0";
            budgetMonitor[j]["actuals"] = "0";
        }

        /// <summary>
        /// Maps each month of a financial year to its year code. It reads the year-level rows of
        /// M_PERIOD (PERIOD null) for this company or for no company. Each YEARCODE is also posted
        /// as an info message. Rows whose PERIODEND does not parse as a date add no months.
        /// </summary>
        public Dictionary<string, string> buildYearcodeLookup()
        {
            var d = new Dictionary<string, string>();

            string sql = "SELECT YEARCODE, PERIODEND " +
                "FROM M_PERIOD " +
                "WHERE PERIOD IS NULL AND (COMPANYCODE IS NULL OR COMPANYCODE=@company)";

            var cmd = new SqlCommand(sql, _dbRef);
            cmd.Parameters.AddWithValue("@company", this._settingsWrapper.Get<string>("MELRETIX_company").Trim());

            var dataAdapter = new SqlDataAdapter(cmd);

            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);

            foreach (DataRow dr in dataTable.Rows)
            {
                this._messages.AddInfo(dr["YEARCODE"].ToString());

                DateTime endDate;
                if (DateTime.TryParse(dr["PERIODEND"].ToString(), out endDate))
                {
                    // Walks back one year from the period end. Example: an end of 2024-03-31
                    // starts at 2023-04-01 and yields the keys 2023.4 through 2024.3. Months are
                    // not zero-padded, and all twelve map to that row's YEARCODE.
                    for (DateTime start = endDate.AddYears(-1).AddDays(1); start < endDate; start = start.AddMonths(1))
                    {
                        d.Add(start.Year.ToString() + "." + start.Month.ToString(), dr["YEARCODE"].ToString());
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Sums the non-zero M_APBAL balances for one year code and period into nominal, then
        /// account, then total. Amounts are held as float. On a query failure the error is reported
        /// and the partly filled result is returned.
        /// </summary>
        public Dictionary<string, Dictionary<string, float>> GetBalanceDataForMonth(string period, string month)
        {
            this._log.Info("GetBalanceDataForMonth");
            Dictionary<string, Dictionary<string, float>> balances = new Dictionary<string, Dictionary<string, float>>();

            try
            {
                using (DataTable t = new DataTable())
                {

                    using (var cmd = new SqlCommand("SELECT NOMINAL, ACCOUNT, BALANCE FROM M_APBAL WHERE YEARCODE=@fyear AND PERIOD=@month and BALANCE != 0", _dbRef))
                    {
                        cmd.Parameters.AddWithValue("@fyear", period);
                        cmd.Parameters.AddWithValue("@month", month);

                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(t);
                        }

                    }

                    foreach (DataRow row in t.Rows)
                    {
                        string nominal = row["NOMINAL"].ToString();
                        string account = row["ACCOUNT"].ToString();

                        if (!balances.ContainsKey(nominal))
                        {
                            balances[nominal] = new Dictionary<string, float>();
                        }

                        if (!balances[nominal].ContainsKey(account))
                        {
                            balances[nominal][account] = 0;
                        }

                        // Several rows for the same nominal and account add together instead of
                        // replacing each other.
                        balances[nominal][account] += (float)Convert.ToDouble(row["BALANCE"]);
                    }
                }
            }
            catch (Exception e)
            {
                _messages.AddError(e.Message, e);
            }

            return balances;
        }
        /// <summary>
        /// Profiled budgets live in M_APBUDGET, which is the only budget table with an ACCOUNT
        /// column.
        /// </summary>
        public Dictionary<int, MelretixBudgetEntry> GetProfiledBudgetDictionary(string budget)
        {
           return GetBudgetDictionary(budget, "M_APBUDGET");
        }

        public Dictionary<int, MelretixBudgetEntry> GetTrialBudgetDictionary(string budget)
        {
            return GetBudgetDictionary(budget, "M_NPBUDGET");
        }

        /// <summary>
        /// Loads the budget rows for one budget code and the configured company, keyed by the
        /// table's ID column. Only the identity fields are filled and the amount is not read. The
        /// table name is placed into the SQL text, so it must be one of the two budget tables.
        /// </summary>
        public Dictionary<int, MelretixBudgetEntry> GetBudgetDictionary(string budget, string table)
        {
            this._log.Info("GetBudgetDictionary");
            Dictionary<int, MelretixBudgetEntry> entries = new Dictionary<int, MelretixBudgetEntry>();


            string sql = "SELECT ID, NOMINAL, YEARCODE, PERIOD, LEDGER ";

            if (table == "M_APBUDGET")
                sql += ", ACCOUNT ";

            sql += " FROM " + table + " WHERE BUDGETCODE=@budget";

            sql += " AND COMPANYCODE=@company";

            try
            {
                using (DataTable t = new DataTable())
                {

                    using (var cmd = new SqlCommand(sql, _dbRef))
                    {
                        cmd.Parameters.AddWithValue("@budget", budget);
                        string company = this._settingsWrapper.Get<string>("MELRETIX_company").Trim();

                        cmd.Parameters.AddWithValue("@company", company);

                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(t);
                        }

                    }

                    foreach (DataRow row in t.Rows)
                    {
                        // The cast requires ID to come back as an int; any other column type
                        // throws and lands in the catch.
                        int rowId = (int) row["ID"];

                        entries[rowId] = new MelretixBudgetEntry
                        {
                            Nominal = row["NOMINAL"].ToString()
                        };

                        if (table == "M_APBUDGET")
                            entries[rowId].Account = row["ACCOUNT"].ToString();

                        entries[rowId].Year = row["YEARCODE"].ToString();
                        entries[rowId].Period = row["PERIOD"].ToString();
                        entries[rowId].Ledger = row["LEDGER"].ToString();
                    }
                }
            }
            catch (Exception e)
            {
                _messages.AddError(e.Message, e);
            }

            return entries;
        }

        /// <summary>
        /// Returns every BUDGETCODE in M_BUDGET, mapped to itself so the dictionary works as a
        /// distinct set.
        /// </summary>
        public Dictionary<string, string> GetBudgetNames()
        {
            this._log.Info("GetBudgetNames");
            Dictionary<string, string> budgetNames = new Dictionary<string, string>();

            try
            {
                using (DataTable t = new DataTable())
                {

                    using (var cmd = new SqlCommand("SELECT BUDGETCODE FROM M_BUDGET", _dbRef))
                    {
                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(t);
                        }

                    }

                    foreach (DataRow row in t.Rows)
                    {
                        string budgetcode = row["BUDGETCODE"].ToString();

                        budgetNames[budgetcode] = budgetcode;
                    }
                }
            }
            catch (Exception e)
            {
                _messages.AddError(e.Message, e);
            }

            return budgetNames;
        }

        /// <summary>
        /// Has the same shape and summing as GetBalanceDataForMonth, but reads non-zero M_APBUDGET
        /// rows for one budget code instead of actual balances.
        /// </summary>
        public Dictionary<string, Dictionary<string, float>> GetBudgetDataForMonth(string budget, string period, string month)
        {
            this._log.Info("GetBudgetDataForMonth");
            Dictionary<string, Dictionary<string, float>> balances = new Dictionary<string, Dictionary<string, float>>();

            try
            {
                using (DataTable t = new DataTable())
                {

                    using (var cmd = new SqlCommand("SELECT NOMINAL, ACCOUNT, BALANCE FROM M_APBUDGET WHERE YEARCODE=@fyear AND PERIOD=@month and BALANCE != 0 AND BUDGETCODE=@budget", _dbRef))
                    {
                        cmd.Parameters.AddWithValue("@budget", budget);
                        cmd.Parameters.AddWithValue("@fyear", period);
                        cmd.Parameters.AddWithValue("@month", month);

                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(t);
                        }

                    }

                    foreach (DataRow row in t.Rows)
                    {
                        string nominal = row["NOMINAL"].ToString();
                        string account = row["ACCOUNT"].ToString();

                        if (!balances.ContainsKey(nominal))
                        {
                            balances[nominal] = new Dictionary<string, float>();
                        }

                        if (!balances[nominal].ContainsKey(account))
                        {
                            balances[nominal][account] = 0;
                        }

                        balances[nominal][account] += (float)Convert.ToDouble(row["BALANCE"]);
                    }
                }
            }
            catch (Exception e)
            {
                _messages.AddError(e.Message, e);
            }

            return balances;
        }

        /// <summary>
        /// Sums the non-zero M_COMMITMENTS values per nominal and account for one year code and
        /// period, using the same nested shape as the balance readers.
        /// </summary>
        public Dictionary<string, Dictionary<string, float>> GetCommitmentsForMonth(string period, string month)
        {
            this._log.Info("GetCommitmentsForMonth");
            Dictionary<string, Dictionary<string, float>> commitments = new Dictionary<string, Dictionary<string, float>>();

            try
            {

                using (var cmd = new SqlCommand("SELECT NOMINAL, ACCOUNT, COMMITVAL FROM M_COMMITMENTS WHERE YEARCODE=@fyear AND PERIOD=@month and COMMITVAL != 0", _dbRef))
                {
                    cmd.Parameters.AddWithValue("@fyear", period);
                    cmd.Parameters.AddWithValue("@month", month);

                    using (DataTable t = new DataTable())
                    {
                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(t);
                        }

                        foreach (DataRow row in t.Rows)
                        {
                            string nominal = row["NOMINAL"].ToString();
                            string account = row["ACCOUNT"].ToString();


                            if (!commitments.ContainsKey(nominal))
                            {
                                commitments[nominal] = new Dictionary<string, float>();
                            }

                            if (!commitments[nominal].ContainsKey(account))
                            {
                                commitments[nominal][account] = 0;
                            }

                            commitments[nominal][account] += (float)Convert.ToDouble(row["COMMITVAL"]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _messages.AddError(e.Message, e);
            }

            return commitments;
        }

        public int GetCfrIndex()
        {
            string name = this._settingsWrapper.Get<String>("MELRETIX_cfr_name");

            return GetNominalAnalysisIndex(name);
        }

        public int GetGagIndex()
        {
            string name = this._settingsWrapper.Get<String>("MELRETIX_gag_name");

            return GetNominalAnalysisIndex(name);
        }

        /// <summary>
        /// Turns an analysis title into its ANALYSISCODE from D_NOMANALYSIS, using the first row if
        /// several match. It returns -1 when no row matches or the query fails, and GatherNominals
        /// reads -1 as "no such column".
        /// </summary>
        public int GetNominalAnalysisIndex(string name)
        {
            this._log.Info("GetNominalAnalysisIndex");
            using (DataTable t = new DataTable())
            {
                try
                {
                    using (var cmd = new SqlCommand("SELECT ANALYSISCODE FROM D_NOMANALYSIS WHERE TITLE=@title", _dbRef))
                    {
                        cmd.Parameters.AddWithValue("@title", name);

                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(t);
                        }

                    }
                }
                catch (Exception e)
                {
                    _messages.AddError(e.Message, e);
                    return -1;
                }

                if (t.Rows.Count < 1)
                {
                    return -1;
                }

                // The cast requires ANALYSISCODE to be an int column.
                return (int)t.Rows[0]["ANALYSISCODE"];
            }
        }
    }
}
