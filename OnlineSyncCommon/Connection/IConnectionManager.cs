/*
 * Declares the manager that tracks connection status per client number (Client enum values), hands
 * out the two concrete connections, and runs connection attempts and syncing in each direction as
 * DoWork handlers for a BackgroundWorker.
 */
using OnlineSyncCommon.Enums;
using OnlineSyncCommon.Wrappers;
using log4net;
using System.ComponentModel;
using OnlineSyncCommon.Utils;
using OnlineSyncCommon.Connection;


namespace OnlineSyncCommon.Connection
{
    public interface IConnectionManager
    {

        bool HasStatus(int client, int clientStatus);
        bool IsConnected(int client);
        bool HasValidConnectionSettings(int client);

        DaltetecOnlineConnection GetDaltetecOnlineConnection();
        MelretixConnection GetMelretixConnection();

        void AttemptConnectionsAsync(object sender, DoWorkEventArgs e);
        void MelretixSyncFrom(object sender, DoWorkEventArgs e);
        void MelretixSyncTo(object sender, DoWorkEventArgs e);
        IConnectionManager GetManager(IMelretixConnection melretixConnection, IDaltetecOnlineConnection daltetecOnlineConnection);
    }
}
