/*
 * Holds one budget's name and financial year periods, shortens the name for display, and turns a
 * chosen year's start and end seconds into a short-date range via
 * ConnectionManager.EpochToDateTime.
 */
using System;
using System.Web;
using log4net;
using OnlineSyncCommon.Connection;

namespace OnlineSyncCommon.Connection
{
    public class Budget
    {
        private readonly log4net.ILog _log;

        public int Id { get; set; }
        public string Name { get; set; }
        public int financial_year_start { get; set; }
        /// <summary>
        /// Each inner array should hold two epoch-second values, start then end, and the outer
        /// index is the year passed to the methods below.
        /// </summary>
        public int[][] financial_year_periods { get; set; }

        public Budget(log4net.ILog log)
        {
            _log = log;
        }

        public string GetShortName(int max = 32)
        {
            string shortName = Name;
            if (shortName.Length > max)
            {
                // Keeps the last max-3 characters behind an ellipsis: a 40-character name with max
                // 32 starts at index 11, leaving 29 characters plus three dots.
                shortName = "..." + shortName.Substring(shortName.Length + 3 - max);
            }

            return shortName;
        }

        public string GetFinancialYearDescription(int year = 0)
        {
            if (financial_year_periods == null || financial_year_periods.Length < 1 || year >= financial_year_periods.Length || year < 0 || financial_year_periods[year].Length != 2)
            {
                _log.Warn(string.Format("No valid year ({0})", year));
                return "No valid year";
            }

            DateTime periodStart = ConnectionManager.EpochToDateTime(financial_year_periods[year][0]);
            DateTime periodEnd = ConnectionManager.EpochToDateTime(financial_year_periods[year][1]);

            // The d format gives the current culture's short date for the UTC values.
            return string.Format("{0:d} - {1:d}", periodStart, periodEnd);
        }

        public bool HasFinancialYear(int year)
        {
            if(financial_year_periods == null)
            {
                return false;
            }

            // Checks only the upper bound, not whether the entry holds a start-end pair.
            return financial_year_periods.Length > year;
        }
    }
}
