/*
 * Reads a single application setting by key, as a string.
 */
using log4net;
using System.Runtime.Versioning;


namespace OnlineSyncCommon.Wrappers
{
    public interface IAppSettings
    {
        string Get(string key);
    }
}
