/*
 * Supplies the fixed texts shown for a connection whose settings are incomplete, that connected,
 * or that failed.
 */
using log4net;
using Newtonsoft.Json;
using OnlineSyncCommon.Connection;
using OnlineSyncCommon.Wrappers;

namespace OnlineSyncCommon
{
    public class StatusMessages : IStatusMessages
    {
        /// <summary>
        /// Each text is a get-only property set once per instance.
        /// </summary>
        public string StatusMessageUnknown { get; } = "The connection settings for this service are incomplete. Please review them from the 'Options' menu.";

        public string StatusMessageGood { get; } = "Successfully connected.";
        public string StatusMessageBad { get; } = "There was a problem connecting to this service. Please review the connection settings from the 'Options' menu.";
    }
}
