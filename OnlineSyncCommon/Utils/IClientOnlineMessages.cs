/*
 * Collects user-facing messages by level and raises PropertyChanged so a view can refresh; the
 * connection uses it for warnings, errors, debug lines and retry progress.
 */
using System.Collections.Generic;
using System.ComponentModel;


namespace OnlineSyncCommon.Utils
{
    public interface IClientOnlineMessages
    {
        event PropertyChangedEventHandler PropertyChanged;
        string MessageString { get; }
        void NotifyPropertyChanged(string prop);
        void AddInfo(string msg);
        void AddWarn(string msg);
        void AddError(string msg, System.Exception ex);
        void AddSection(string msg);
        void Clear();
        List<string> Get();
        void DebugMessage(string message);
        void ShowProcessMessage(int retries);
    }
}
