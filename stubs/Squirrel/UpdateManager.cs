// Stand-in for Squirrel's UpdateManager, which NuGet does not serve: only the members that
// MainWindow calls, handing the work on to Velopack's UpdateManager.
using System;
using System.Threading.Tasks;
using Velopack;

namespace Squirrel
{
    public class UpdateManager : IDisposable
    {
        private readonly Velopack.UpdateManager _manager;

        public UpdateManager(string urlOrPath)
        {
            _manager = new Velopack.UpdateManager(urlOrPath);
        }

        /// <summary>
        /// Checks the feed, downloads a newer release and has it applied once the program exits,
        /// so that it takes effect on the next start. Returns null when there is nothing newer.
        /// </summary>
        public async Task<VelopackAsset> UpdateApp()
        {
            var update = await _manager.CheckForUpdatesAsync();
            if (update == null) return null;

            await _manager.DownloadUpdatesAsync(update);
            _manager.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: true, restart: false);
            return update.TargetFullRelease;
        }

        public void Dispose()
        {
        }
    }
}
