/*
 * Declares the bindable state a WPF view reads: connection status brushes, tooltips and
 * visibility, status and budget text, border styles and button captions. It also declares the
 * calls that raise change notifications and refresh connection state.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using OnlineSyncCommon.Connection;

namespace JalleRix
{
    public interface IViewManager
    {
        event PropertyChangedEventHandler PropertyChanged;
        IConnectionManager Connections { get; set; }
        bool IsIdle { get; set; }
        RadialGradientBrush DaltetecStatus { get; set; }
        RadialGradientBrush MelretixStatus { get; set; }
        Visibility MelretixVis { get; set; }
        string DaltetecTooltip { get; set; }
        string MelretixTooltip { get; set; }
        string StatusMessage { get; set; }
        string ConfigMessage { get; set; }
        string BudgetName { get; set; }
        Style BudgetStatus { get; set; }
        Style BudgetBorderStatus { get; set; }
        string ToPsFinancialButtonLeftContent { get; set; }
        string ToPsFinancialButtonRightContent { get; set; }
        string VersionString { get; }
        string StatusMessageBad { get; }
        /// <summary>
        /// Implementers raise PropertyChanged with the given property name so bound controls
        /// re-read that property.
        /// </summary>
        void NotifyPropertyChanged(string prop);
        void CheckConnections(bool clear = false);
        /// <summary>
        /// The signature matches a BackgroundWorker RunWorkerCompleted handler, so an
        /// implementation can attach directly to a worker's completion event.
        /// </summary>
        void UpdateConnections(object sender, RunWorkerCompletedEventArgs e);
    }
}
