/*
 * Holds one budget line with its code, cost centre and timed amounts, and classifies it as income
 * or brought forward by comparing Type with EntryType values; entries can also have points
 * appended and be deep-copied.
 */
using System;
using System.Collections.Generic;
using OnlineSyncCommon.Enums;

namespace OnlineSyncCommon.Connection
{
    public class BudgetEntry
    {
        public int Type { get; set; }
        public string Description { get; set; }
        public string budget_code { get; set; }
        public string cost_centre { get; set; }
        public BudgetEntryPoint[] Points { get; set; }

        public BudgetEntryPoint[] GetPoints()
        {
            return Points;
        }

        public bool IsIncome()
        {
            return Type == (int) EntryType.Income;
        }

        public bool IsBroughtForward()
        {
            return Type == (int) EntryType.BroughtForward;
        }

        public void AddPoint(BudgetEntryPoint p)
        {
            // Points must already be set, and each call copies the whole array into one a slot
            // longer, so n appends cost about n squared element copies.
            int l = Points.Length;
            BudgetEntryPoint[] newPoints = new BudgetEntryPoint[l+1];
            Points.CopyTo(newPoints, 0);
            newPoints[l] = p;
            Points = newPoints;
        }

        public BudgetEntry Clone()
        {
            BudgetEntry budgetEntry = new BudgetEntry();
            budgetEntry.Type = this.Type;
            budgetEntry.Description = this.Description;
            budgetEntry.budget_code = this.budget_code;
            budgetEntry.cost_centre = this.cost_centre;

            // Each point is rebuilt, so editing the clone's points leaves the original's
            // untouched; the string fields are shared, but strings are immutable.
            budgetEntry.Points = new BudgetEntryPoint[Points.Length];
            for(int i = 0; i < Points.Length; i++)
            {
                budgetEntry.Points[i] = new BudgetEntryPoint
                {
                    Amount = Points[i].Amount,
                    Timestamp = Points[i].Timestamp
                };
            }

            return budgetEntry;
        }
    }
}
