/*
 * Declares the Melretix connection: the common sync calls plus checks of budget names, budget year
 * and per-feature settings; conversion of budget entry points into its own entries; and readers of
 * balances, commitments, budget figures and financial-year periods for the budget monitor.
 * InitDaltetecOnline receives the connection manager.
 */
using System;
using System.Collections.Generic;
using OnlineSyncCommon.Enums;


namespace OnlineSyncCommon.Connection
{
        public interface IMelretixConnection
        {
            bool HasValidConnectionSettings();
            bool HasConnection();
            Dictionary<string, string> GetConnectionSettings();
            bool ConnectionSettingsChanged(Dictionary<string, string> settings);
            int AttemptConnection(bool clear = false);
            Dictionary<string, string> GetOptions(int dataType);
            string ReadData(int dataType, Dictionary<string, string> options = null);
            void WriteData(int dataType, string json, Dictionary<string, string> options = null);
            bool InitDaltetecOnline(IConnectionManager connectionManager);

            bool CheckBudgetNames();
            bool CheckBudgetYear();

            MelretixBudgetEntry NewMelretixBudgetEntryFromBudgetEntryPoint(BudgetEntry entry, BudgetEntryPoint point, string ledger = "");
            void WriteBudgetEntries(string json);
            List<Dictionary<string, string>> GatherBudgetMonitor(Dictionary<string, string> options = null);
            Dictionary<string, Dictionary<string, float>> GetBalanceData();
            Dictionary<string, Dictionary<string, float>> GetCommitments();
            Dictionary<string, Dictionary<string, float>> GetBudgetData(string budget);
            string GetBudgetMonitorDateDescription();
            string GetYearCode(DateTime dt);

            bool ValidYearAndMonth(int year, int month);
            string GetFinancialYearName(int year, int month);
            /// <summary>
            /// rangeType takes a Month value as an int and defaults to the range from the start of
            /// the financial year.
            /// </summary>
            List<string[]> GetYearsAndMonthsForBudgetMonitor(int rangeType = (int) Month.FromStartOfFinancialYear);

            bool HasValidBudgetEntrySettings();
            bool HasValidBudgetMonitorSettings();
            bool HasValidBudgetCodeSettings();
            bool HasValidCostCentreSettings();
        }
}
