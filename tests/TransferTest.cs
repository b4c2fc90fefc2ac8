/*
 * Drives ConnectionManager's two transfer jobs and checks the period, merging and reconnection
 * rules they rest on. MelretixSyncTo writes planner entries into the finance database, and
 * MelretixSyncFrom sends codes, cost centres and budget monitor rows to the planner. Results are
 * read back through StandIns.Reader, the message list or the log. Each test turns on only the
 * options it needs after the constructor's Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net.Appender;
using log4net.Config;
using Newtonsoft.Json.Linq;
using OnlineSyncCommon.Connection;
using OnlineSyncCommon.Enums;
using Xunit;

namespace OnlineSyncCommon.Tests
{
    /// <summary>
    /// The window's two transfer jobs through ConnectionManager, and the rules they rest on.
    /// </summary>
    [Collection("StandIns")]
    public class TransferTest
    {
        private readonly StandIns _standIns;

        public TransferTest(StandIns standIns)
        {
            _standIns = standIns;
            _standIns.Reset();
        }

        private string Messages => _standIns.Messages.MessageString;

        [Fact]
        public void ToFinancialWritesThePlannersEntriesOnce()
        {
            _standIns.Settings.Set("DALTETEC2MELRETIX_budgetentry", true);
            // With the whole budget cleared first, all four entries are new; the second run below
            // does not clear, so it finds and updates the same four.
            _standIns.Settings.Set("MELRETIX_clear_budget", (int)ClearBudget.All);
            _standIns.Connect();

            _standIns.Connections.MelretixSyncTo(null, null);

            Assert.Contains("Successfully added 4 new budget entries and updated 0 existing entries.", Messages);
            var reader = _standIns.Reader();
            // Period "01" of year code 2526 is September 2025, because periods count from the
            // financial year's first month, as GetMonthName(9) shows below.
            var september = reader.GetBudgetDataForMonth("WORKING", "2526", "01");
            Assert.Equal(1500f, september["4000"]["CC1"]);
            Assert.Equal(300f, september["4010"]["CC2"]);
            Assert.Equal(-2000f, september["1000"]["CC1"]);
            Assert.Equal(-100f, september["1000"]["CC2"]);
            Assert.Equal(1000f, reader.GetBudgetDataForMonth("WORKING", "2526", "02")["4000"]["CC1"]);
            Assert.Equal(5, reader.GetProfiledBudgetDictionary("WORKING").Count);
            Assert.Equal(4, reader.GetTrialBudgetDictionary("WORKING").Count);

            _standIns.Settings.Set("MELRETIX_clear_budget", (int)ClearBudget.None);
            _standIns.Messages.Clear();
            _standIns.Connections.MelretixSyncTo(null, null);

            Assert.Contains("Successfully added 0 new budget entries and updated 4 existing entries.", Messages);
            // The profiled count stays at 5, so a rerun updates rows in place and adds none.
            Assert.Equal(5, reader.GetProfiledBudgetDictionary("WORKING").Count);
        }

        [Fact]
        public void FromFinancialSendsCodesCostCentresAndEachSchoolsBudgetMonitor()
        {
            _standIns.Settings.Set("MELRETIX2DALTETEC_budgetcode", true);
            _standIns.Settings.Set("MELRETIX2DALTETEC_costctr", true);
            _standIns.Settings.Set("MELRETIX2DALTETEC_bmon", true);
            _standIns.Settings.Set("MELRETIX_allocated_budget", "CURRENT");
            _standIns.Connect();
            var log = new MemoryAppender();
            // Attaches an in-memory appender to log4net so the test can read every logged message
            // as rendered text.
            BasicConfigurator.Configure(log);

            _standIns.Connections.MelretixSyncFrom(null, null);

            // The planner is busy for the first put. The reply to its retry clears the message
            // list, so what the planner said is read from the log.
            var logged = log.GetEvents().Select(e => e.RenderedMessage).ToList();
            // Logged while the job handles the planner's WAIT_SIGNAL reply to the first put.
            Assert.Contains("counting retries: 0", logged);
            // The planner builds each reply from the row count, a label and the target school's
            // Name, so each string ties one put to a count and a school.
            Assert.Contains("3 budget codes saved for Alder Academy", logged);
            Assert.Contains("2 unmappable codes saved for Alder Academy", Messages);
            Assert.Contains("2 cost centres saved for Alder Academy", Messages);
            // Alder Academy's filter is 4%, Birch Primary's 1%.
            Assert.Contains("2 budget monitor rows saved for Alder Academy", Messages);
            // The Birch Primary line shows the budget monitor rows were also put for the child
            // school, which the planner picks by the target_school_id option.
            Assert.Contains("1 budget monitor rows saved for Birch Primary", Messages);
            Assert.EndsWith("Done!", Messages);
        }

        [Fact]
        public void AnEntryTheFinanceDatabaseCannotPlaceStopsTheWholeWrite()
        {
            _standIns.Settings.Set("DALTETEC2MELRETIX_budgetentry", true);
            _standIns.Settings.Set("MELRETIX_use_parent_budget", true);
            _standIns.Settings.Set("MELRETIX_allocated_budget", "REVISED");
            _standIns.Connect();
            var reader = _standIns.Reader();
            var before = reader.GetProfiledBudgetDictionary("REVISED").Count;

            _standIns.Connections.MelretixSyncTo(null, null);

            // Each entry that cannot be placed gets its own message, and all three are reported.
            Assert.Contains("Nominal: Could not locate nominal code \"5999\".", Messages);
            Assert.Contains("Cost centre: Could not locate cost centre \"CC9\".", Messages);
            Assert.Contains("Ledger mismatch: no account code CC3 in ledger GEN.", Messages);
            Assert.Contains("No budget entries where changed.", Messages);
            // Comparing with the count taken before the job, not a fixed number, keeps the check
            // true whatever earlier tests left in REVISED.
            Assert.Equal(before, reader.GetProfiledBudgetDictionary("REVISED").Count);
        }

        [Fact]
        public void ClearingTheYearKeepsTheBudgetsOtherYears()
        {
            _standIns.Settings.Set("DALTETEC2MELRETIX_budgetentry", true);
            _standIns.Settings.Set("MELRETIX_allocated_budget", "REVISED");
            _standIns.Settings.Set("MELRETIX_clear_budget", (int)ClearBudget.YearOnly);
            _standIns.Connect();

            _standIns.Connections.MelretixSyncTo(null, null);

            Assert.Contains("Clearing REVISED for year 2526...", Messages);
            var profiled = _standIns.Reader().GetProfiledBudgetDictionary("REVISED").Values;
            // YearOnly removes only year code 2526 of REVISED: the single 2425 entry survives, and
            // no profiled row is left for period 09.
            Assert.Single(profiled, e => e.Year == "2425");
            Assert.DoesNotContain(profiled, e => e.Period == "09");
            Assert.Equal(6, profiled.Count);
            Assert.Equal(5, _standIns.Reader().GetTrialBudgetDictionary("REVISED").Count);
        }

        [Fact]
        public void BudgetMonitorSumsEachFigureOverItsMonths()
        {
            _standIns.Settings.Set("MELRETIX_allocated_budget", "CURRENT");
            _standIns.Connect();

            // ReadData returns JSON text, and with the filter "4%" only the two 4000 rows come
            // back.
            var json = _standIns.Melretix.ReadData((int)DataType.BudgetMonitor, new Dictionary<string, string> { ["budget_code_filter"] = "4%" });

            // Rows are keyed by budget code and cost centre joined with "/", and every figure is
            // compared as a string.
            var rows = JObject.Parse(json)["dataset"].ToDictionary(r => (string)r["budget_code"] + "/" + (string)r["cost_centre"]);
            Assert.Equal(2, rows.Count);
            // Actuals run from September to the selected January; budgets and commitments cover
            // the whole year; other years are left out.
            Assert.Equal("150", (string)rows["4000/CC1"]["actuals"]);
            Assert.Equal("500", (string)rows["4000/CC1"]["current_budget"]);
            Assert.Equal("450", (string)rows["4000/CC1"]["fixed_budget"]);
            Assert.Equal("25", (string)rows["4000/CC1"]["commitments"]);
            Assert.Equal("7", (string)rows["4000/CC2"]["actuals"]);
            Assert.Equal("0", (string)rows["4000/CC2"]["current_budget"]);
        }

        [Fact]
        public void PeriodsCountFromTheFinancialYearsFirstMonth()
        {
            _standIns.Connect();
            Assert.True(_standIns.Melretix.InitDaltetecOnline(_standIns.Connections));

            Assert.Equal("01", MelretixConnection.GetMonthName(9));
            // Counting from September as 01, October is 02, November 03 and December 04, and the
            // count runs on through January 05 to August 12.
            Assert.Equal("04", MelretixConnection.GetMonthName(12));
            Assert.Equal("05", MelretixConnection.GetMonthName(1));
            Assert.Equal("12", MelretixConnection.GetMonthName(8));

            _standIns.Settings.Set("MELRETIX2DALTETEC_bmon_month", ConnectionManager.Months()[8]);
            _standIns.Settings.Set("MELRETIX2DALTETEC_bmon_year", 2025);
            // Range 2 runs from period 01 to the selected month, so with index 8 and 2025 it holds
            // only 2526/01; range 3 runs from that month to the year's end, all 12 periods.
            Assert.Equal(new[] { "2526/01" }, Months(2));
            Assert.Equal(12, Months(3).Length);

            _standIns.Settings.Set("MELRETIX2DALTETEC_bmon_month", ConnectionManager.Months()[7]);
            Assert.Equal(12, Months(2).Length);
            // The month at index 7 with 2025 is the last period of year 2425, so range 2 covers
            // all twelve periods from 2425/01, and range 1, the whole year, ends at 2425/12.
            Assert.Equal("2425/01", Months(2).First());
            Assert.Equal("2425/12", Months(1).Last());

            _standIns.Settings.Set("MELRETIX2DALTETEC_bmon_month", ConnectionManager.Months()[0]);
            _standIns.Settings.Set("MELRETIX2DALTETEC_bmon_year", 2026);
            // With index 0 and 2026 the selected month is period 05 of 2526, so range 3 lists 05
            // through 12, eight periods.
            Assert.Equal(new[] { "2526/05", "2526/06", "2526/07", "2526/08", "2526/09", "2526/10", "2526/11", "2526/12" }, Months(3));
            Assert.Equal("2526/01", Months(1).First());
            Assert.Equal(12, Months(1).Length);

            // A financial year from January ends in December of the same year.
            _standIns.Daltetec.GetDefaultBudget().financial_year_start = 1;
            Assert.Equal("2526/01", Months(1).First());
            Assert.Equal("2526/08", Months(1).Last());
            // The start month was changed on the budget object the connection keeps, so it is set
            // back to 9 for later tests that share it.
            _standIns.Daltetec.GetDefaultBudget().financial_year_start = 9;
        }

        private string[] Months(int range)
        {
            return _standIns.Melretix.GetYearsAndMonthsForBudgetMonitor(range).Select(p => p[0] + "/" + p[1]).ToArray();
        }

        [Fact]
        public void MergingKeepsBudgetCodeAndCostCentreApart()
        {
            BudgetEntry Entry(string code, string costCentre, int timestamp, float amount) => new BudgetEntry
            {
                budget_code = code, cost_centre = costCentre, Points = new[] { new BudgetEntryPoint { Timestamp = timestamp, Amount = amount } }
            };
            var entries = new List<BudgetEntry>
            {
                Entry("40", "12", 1, 100), Entry("401", "2", 1, 7), Entry("40", "12", 1, 50),
                Entry("40", "12", 2, 5), Entry("40", "12", 2, 1), Entry("40", "13", 1, 3)
            };

            // Merging keeps budget code and cost centre as separate keys, so "40"+"12" and
            // "401"+"2" stay apart even though both would read "4012" if joined. Points at the
            // same timestamp are summed: 100+50=150 at 1, and 5+1=6 at 2.
            var merged = _standIns.Melretix.MergeBudgetEntries(entries);

            Assert.Equal(new[] { "40/12", "401/2", "40/13" }, merged.Select(e => e.budget_code + "/" + e.cost_centre));
            Assert.Equal(new[] { 150f, 6f }, merged[0].Points.Select(p => p.Amount));
            // The six input entries still hold their own amounts after merging.
            Assert.Equal(new[] { 100f, 7f, 50f, 5f, 1f, 3f }, entries.Select(e => e.Points.Single().Amount));

            // With false, entries are grouped by budget code only, so all three "40" entries join:
            // timestamp 1 sums 100+50+3=153, and timestamp 2 stays 6.
            var byCode = _standIns.Melretix.MergeBudgetEntries(entries, false);
            Assert.Equal(new[] { "40", "401" }, byCode.Select(e => e.budget_code));
            Assert.Equal(new[] { 153f, 6f }, byCode[0].Points.Select(p => p.Amount));
        }

        [Fact]
        public void ReconnectingReadsTheNewDatabase()
        {
            _standIns.Connect();
            _standIns.Settings.Set("MELRETIX_database", "OTHERCO");
            _standIns.Connect();

            Assert.True(_standIns.Connections.IsConnected((int)Client.ClientMelretix));
            // The same date gives a different year code after the switch to OTHERCO, so
            // reconnecting reads year codes from the new database.
            Assert.Equal("Y26", _standIns.Melretix.GetYearCode(new DateTime(2025, 9, 1)));
        }
    }
}
