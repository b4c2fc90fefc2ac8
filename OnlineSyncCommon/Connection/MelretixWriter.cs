/*
 * Writes budget rows back to the accounting database: it updates balances by row ID, inserts new
 * rows and deletes a budget's rows. The work covers both the profiled table M_APBUDGET and the
 * trial table M_NPBUDGET. WriteBudgetEntries and RemoveAllBudgetEntries each open one transaction
 * on the shared connection and commit or roll back as a whole. The helper methods run their
 * commands inside the transaction they are handed, and they signal failure by returning -1 after
 * reporting the error.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using OnlineSyncCommon.Enums;
using OnlineSyncCommon.Wrappers;
using log4net;
using OnlineSyncCommon.Utils;

namespace OnlineSyncCommon.Connection
{
    public class MelretixWriter
    {
        private readonly IClientOnlineMessages _messages;
        /// <summary>
        /// BeginTransaction and ExecuteNonQuery both need this connection already open when these
        /// methods are called.
        /// </summary>
        private readonly SqlConnection _dbRef;
        private readonly ISettingsWrapper _settingsWrapper;
        private readonly ILog _log;

        public MelretixWriter(IClientOnlineMessages messages, SqlConnection dbh, ISettingsWrapper settingsWrapper, ILog log)
        {
            this._messages = messages;
            this._dbRef = dbh;
            this._settingsWrapper = settingsWrapper;
            this._log = log;
        }

        /// <summary>
        /// Runs four steps inside one transaction: profile updates, profile inserts, trial updates
        /// and trial inserts. All four run before any result is checked. If any step returns -1,
        /// the whole transaction is rolled back and the method returns {-1, -1}. Otherwise it
        /// commits and returns {trial inserts, trial updates}; the profile counts only decide
        /// whether to commit.
        /// </summary>
        public int[] WriteBudgetEntries(string budget, Dictionary<int, MelretixBudgetEntry> updatedProfileEntries, List<MelretixBudgetEntry> newProfileEntries, Dictionary<int, MelretixBudgetEntry> updatedTbEntries, List<MelretixBudgetEntry> newTbEntries)
        {
            this._log.Info("WriteBudgetEntries");
            int[] physWrites = {-1, -1};

            SqlTransaction trans = _dbRef.BeginTransaction("DALTETEC_ONLINE_BUDGET_ENTRIES");

            int updatedProfiles = UpdateProfileBudgetEntries(trans, updatedProfileEntries);
            int insertedProfiles = AddProfileBudgetEntries(trans, budget, newProfileEntries);

            int updatedTrials = UpdateTrialBudgetEntries(trans, updatedTbEntries);
            int insertedTrials = AddTrialBudgetEntries(trans, budget, newTbEntries);

            if (updatedProfiles == -1 || insertedProfiles == -1 || updatedTrials == -1 || insertedTrials == -1)
            {
                trans.Rollback();
            }
            else
            {
                trans.Commit();

                physWrites[0] = insertedTrials;
                physWrites[1] = updatedTrials;
            }

            return physWrites;
        }

        public int UpdateProfileBudgetEntries(SqlTransaction trans, Dictionary<int, MelretixBudgetEntry> entries)
		{
      this._log.Info("UpdateProfileBudgetEntries");
            return UpdateBudgetEntries(trans, entries, "M_APBUDGET");
		}

		public int UpdateTrialBudgetEntries(SqlTransaction trans, Dictionary<int, MelretixBudgetEntry> entries)
		{
			this._log.Info("UpdateTrialBudgetEntries");
            return UpdateBudgetEntries(trans, entries, "M_NPBUDGET");
		}

		public int AddProfileBudgetEntries(SqlTransaction trans, string budget, List<MelretixBudgetEntry> entries)
		{
			this._log.Info("AddProfileBudgetEntries");
			return AddBudgetEntries(trans, budget, entries, "M_APBUDGET");
		}

		public int AddTrialBudgetEntries(SqlTransaction trans, string budget, List<MelretixBudgetEntry> entries)
		{
			this._log.Info("AddTrialBudgetEntries");
			return AddBudgetEntries(trans, budget, entries, "M_NPBUDGET");
		}

		/// <summary>
		/// Sets BALANCE from each entry's Amount, matched on the dictionary key as the row ID; null
		/// entries are skipped. It stops at the first failing command and returns -1. Otherwise it
		/// returns how many commands ran, not how many rows they changed.
		/// </summary>
		public int UpdateBudgetEntries(SqlTransaction trans, Dictionary<int, MelretixBudgetEntry> entries, string table)
        {
            this._log.Info("UpdateBudgetEntries");

            int j = 0;
            foreach (int id in entries.Keys.Where(id => entries[id] != null))
            {
                try
                {
                    using (var cmd = new SqlCommand("UPDATE " + table + " SET BALANCE=@amount WHERE ID=@id", _dbRef) { Transaction = trans })
                    {
                        cmd.Parameters.AddWithValue("@amount", entries[id].Amount);
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    _messages.AddError(e.Message,e);
                    return -1;
                }

                j++;
            }

            return j;
        }

        /// <summary>
        /// Inserts each non-null entry into the given budget table with QUANTITY fixed at 0.0 and
        /// the trimmed company code from settings. A table name other than the two budget tables
        /// writes nothing and returns 0. On the first failure it returns -1 and leaves the rollback
        /// to the caller.
        /// </summary>
        public int AddBudgetEntries(SqlTransaction trans, string budget, List<MelretixBudgetEntry> entries, string table)
        {
            this._log.Info("AddBudgetEntries");

            int j = 0;

            string sql;

            switch (table)
            {
                case "M_APBUDGET":
                    sql = "INSERT INTO M_APBUDGET (LEDGER, NOMINAL, ACCOUNT, BUDGETCODE, YEARCODE, PERIOD, BALANCE, COMPANYCODE, QUANTITY) VALUES(@ledger, @nominal, @account, @budget, @year, @period, @amount, @company, 0.0)";
                    break;
                case "M_NPBUDGET":
                    sql = "INSERT INTO M_NPBUDGET (LEDGER, NOMINAL, BUDGETCODE, YEARCODE, PERIOD, BALANCE, COMPANYCODE, QUANTITY) VALUES(@ledger, @nominal, @budget, @year, @period, @amount, @company, 0.0)";
                    break;
                default:
                    return 0;
            }

            foreach (var entry in entries.Where(entry => entry != null))
            {
                try
                {
                    using (var cmd = new SqlCommand(sql, _dbRef) { Transaction = trans })
                    {
                        cmd.Parameters.AddWithValue("@ledger", entry.Ledger);
                        cmd.Parameters.AddWithValue("@nominal", entry.Nominal);
                        cmd.Parameters.AddWithValue("@budget", budget);
                        cmd.Parameters.AddWithValue("@year", entry.Year);
                        cmd.Parameters.AddWithValue("@period", entry.Period);
                        cmd.Parameters.AddWithValue("@amount", entry.Amount);
                        cmd.Parameters.AddWithValue("@company", this._settingsWrapper.Get<string>("MELRETIX_company").Trim());

                        // Only the profiled table has an ACCOUNT column, which matches the
                        // @account placeholder in its insert text.
                        if (table == "M_APBUDGET")
                            cmd.Parameters.AddWithValue("@account", entry.Account);

                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    _messages.AddError(e.Message,e);
                    return -1;
                }

                j++;
            }

            return j;
        }

        /// <summary>
        /// Deletes this budget's rows for the configured company from both budget tables in one
        /// transaction. It returns true only after both deletes commit. If either delete fails,
        /// both are rolled back and it returns false.
        /// </summary>
        public bool RemoveAllBudgetEntries(string budget, string yearCode, string budgetCodeFilter = null)
        {
            this._log.Info("RemoveAllBudgetEntries");
            SqlTransaction trans = _dbRef.BeginTransaction("DALTETEC_ONLINE_DELETE_BUDGET_ENTRIES");

            string[] tables = { "M_APBUDGET", "M_NPBUDGET" };
            foreach (string table in tables)
            {
                try
                {
                    using (var cmd = new SqlCommand() { Connection = this._dbRef })
                    {
                        string sql = "DELETE FROM " + table + " WHERE BUDGETCODE=@budget AND COMPANYCODE=@company";

                        cmd.Parameters.AddWithValue("@budget", budget);
                        cmd.Parameters.AddWithValue("@company", this._settingsWrapper.Get<string>("MELRETIX_company").Trim());
                        
                        // The delete is limited to one year only when a year code is given and
                        // MELRETIX_clear_budget is 1; otherwise every year of the budget is removed.
                        if (yearCode != null && this._settingsWrapper.Get<int?>("MELRETIX_clear_budget") == (int) ClearBudget.YearOnly)
                        {
                            sql += " AND YEARCODE=@year";
                            cmd.Parameters.AddWithValue("@year", yearCode);
                        }

                        // The nominal filter narrows the delete only when the setting is on and a
                        // non-empty filter is given. Its LIKE pattern matches the one
                        // GatherNominals uses, so a clear can be limited to the same codes that
                        // were read.
                        if (this._settingsWrapper.Get<bool>("MELRETIX_clear_only_budgetcode_filter") && !string.IsNullOrEmpty(budgetCodeFilter))
                        {
                            sql += " AND NOMINAL LIKE @filter";
                            cmd.Parameters.AddWithValue("@filter", budgetCodeFilter);
                        }

                        cmd.CommandText = sql;
                        // The command must be enrolled in the open transaction; on a connection
                        // with a pending local transaction, SqlClient refuses to run a command
                        // that has no Transaction set.
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    _messages.AddError(e.Message, e);
                    trans.Rollback();
                    return false;
                }
            }

            trans.Commit();

            return true;
        }
    }
}
