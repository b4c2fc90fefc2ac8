/*
 * Typed access to stored settings such as the planner URL and credentials, with Set and Save to
 * store changes.
 */
using OnlineSyncCommon.Utils;
using log4net;
using System.Data.SqlClient;
using System.Runtime.Versioning;
using System.Security.Cryptography;



namespace OnlineSyncCommon.Wrappers
{
    public interface ISettingsWrapper
    {
        T Get<T>(string name);
        void Set<T>(string name, T value);
        void Save();
        void Upgrade();
    }
}
