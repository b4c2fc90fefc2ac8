/*
 * Declares the calls both connections share: checking and snapshotting stored settings,
 * connecting, and reading or writing JSON text chosen by a DataType number, with optional string
 * options. AttemptConnection returns a ConnectionStatus number.
 */
using Newtonsoft.Json.Linq;
using OnlineSyncCommon.Enums;
using OnlineSyncCommon.Wrappers;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using OnlineSyncCommon.Utils;
using System.Data.SqlClient;
using IsolationLevel = System.Data.IsolationLevel;

namespace OnlineSyncCommon.Connection
{
    public interface ISyncConnection
    {
        bool HasValidConnectionSettings();
        Dictionary<string, string> GetConnectionSettings();
        bool ConnectionSettingsChanged(Dictionary<string, string> settings);
        bool HasConnection();
        int AttemptConnection(bool clear = false);
        string ReadData(int dataType, Dictionary<string, string> opts = null);
        void WriteData(int dataType, string json, Dictionary<string, string> opts = null);
        Dictionary<string, string> GetOptions(int dataType);
    }
}
