/*
 * Keeps the program to one running instance and, in that instance, builds the dependency container
 * and shows the main window. OnStartup lets Velopack handle its own start-up first, then takes a
 * named mutex. A process that finds the mutex already owned broadcasts WmScheme and shuts down
 * before logging or the container are set up. The owner configures log4net, registers one logger
 * and the service singletons, and resolves MainWindow from the container so that its constructor
 * arguments are supplied.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using log4net;
using log4net.Config;
using Unity;
using Velopack;
using JalleRix.Wrappers;
using OnlineSyncCommon;
using OnlineSyncCommon.Connection;
using OnlineSyncCommon.Utils;
using OnlineSyncCommon.Wrappers;

namespace JalleRix
{
    /// <summary>
    /// Starts one instance only: a second start posts WmScheme to every top-level window, so the
    /// running instance comes to the front, and exits.
    /// </summary>
    public partial class App
    {
        private static readonly IntPtr HwndBroadcast = (IntPtr)0xffff;

        /// <summary>
        /// RegisterWindowMessage returns the same number to every process that registers the same
        /// string, so the starting process and the running one agree on this message without
        /// sharing a constant.
        /// </summary>
        public static readonly int WmScheme = RegisterWindowMessage("WM_SHOWME_JALLERIX");

        private static Mutex _mutex;

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        protected override void OnStartup(StartupEventArgs e)
        {
            VelopackApp.Build().Run();
            // With initiallyOwned set to true, createdNew is true only when this call created the
            // mutex, and this process then owns it.
            _mutex = new Mutex(true, "JalleRix-single-instance", out var createdNew);
            if (!createdNew)
            {
                PostMessage(HwndBroadcast, WmScheme, IntPtr.Zero, IntPtr.Zero);
                Shutdown();
                return;
            }

            base.OnStartup(e);
            XmlConfigurator.Configure();

            var container = new UnityContainer();
            container.RegisterInstance(LogManager.GetLogger(typeof(App)));
            container.RegisterSingleton<ISettingsWrapper, SettingsWrapper>();
            container.RegisterSingleton<IClientOnlineMessages, ClientOnlineMessages>();
            container.RegisterSingleton<IStatusMessages, StatusMessages>();
            container.RegisterSingleton<IEncrypter, Encrypter>();
            container.RegisterSingleton<IConnectionManager, ConnectionManager>();
            container.RegisterSingleton<IDaltetecOnlineConnection, DaltetecOnlineConnection>();
            container.RegisterSingleton<IMelretixConnection, MelretixConnection>();
            container.RegisterSingleton<IViewManager, ViewManager>();

            MainWindow = container.Resolve<MainWindow>();
            MainWindow.Show();
        }
    }
}
