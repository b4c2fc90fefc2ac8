/*
 * Numbered values passed between the connections and the manager as plain ints. ConnectionStatus
 * and DataType start at 1, so 0 matches neither; Client is sent by member name in the planner
 * options, and Reporting numbers are matched against School.Reporting.
 */
namespace OnlineSyncCommon.Enums
{
    public enum BudgetMonitorDate
    {
        CurrentMonth = 1,
        PreviousMonth = 2,
        MonthProvided = 3
    }

    public enum ClearBudget
    {
        None = 0,
        YearOnly = 1,
        All = 2
    }

    public enum Client
    {
        ClientDaltetec = 0,
        ClientMelretix = 1
    }

    public enum ConnectionStatus
    {
        InvalidData = 1,
        Failed = 2,
        Succeeded = 3
    }

    public enum DataType
    {
        BudgetCodes = 1,
        UnMappableCodes = 2,
        CostCentres = 3,
        BudgetMonitor = 4,
        Budget = 5,
        School = 6,
        BudgetEntry = 7
    }

    public enum EntryType
    {
        BroughtForward = 1,
        Income = 2,
        Expense = 3
    }

    public enum Month
    {
        FullFinancialYear = 1,
        FromStartOfFinancialYear = 2,
        ForRestOfFinancialYear = 3
    }

    public enum Reporting
    {
        Cfr = 1,
        Gag = 2,
        Custom = 3
    }
}
