/*
 * Supplies status texts; the planner connection shows the bad one when its ping fails.
 */
namespace OnlineSyncCommon
{
    public interface IStatusMessages
    {
        string StatusMessageUnknown { get; }
        string StatusMessageGood { get; }
        string StatusMessageBad { get; }
    }
}
