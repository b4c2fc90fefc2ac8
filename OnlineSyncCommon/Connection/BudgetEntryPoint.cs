/*
 * A single budget amount tied to an integer timestamp, copied field by field in BudgetEntry.Clone.
 */
namespace OnlineSyncCommon.Connection
{
    public class BudgetEntryPoint
    {
        public int Timestamp { get; set; }
        public float Amount { get; set; }
    }
}
