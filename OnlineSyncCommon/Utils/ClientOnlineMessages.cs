/*
 * Keeps status messages in an in-memory list while also logging each at a matching log4net level.
 * After every change it raises PropertyChanged for "MessageString", so bound views can refresh the
 * joined text. Clear empties only the list, and ShowProcessMessage rebuilds it as one dotted
 * progress line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using log4net;

namespace OnlineSyncCommon.Utils
{
    public class ClientOnlineMessages : INotifyPropertyChanged, IClientOnlineMessages
    {
        private readonly ILog _log;
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string prop)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        public const bool Debug = false;

        /// <summary>
        /// Get hands out this same list, so outside edits change MessageString without raising any
        /// notification.
        /// </summary>
        readonly List<string> _messageList = new List<string>();

        public ClientOnlineMessages(ILog log)
        {
            _log = log;
        }

        public void AddInfo(string msg)
        {
            _log.Info(msg);
            _messageList.Add(msg);
            NotifyPropertyChanged("MessageString");
        }

        public void AddWarn(string msg)
        {
            _log.Warn(msg);
            _messageList.Add(msg);
            NotifyPropertyChanged("MessageString");
        }

        public void AddError(string msg, Exception ex)
        {
            _log.Error(msg, ex);
            // The exception goes only to the log; the list keeps just the text.
            _messageList.Add(msg);
            NotifyPropertyChanged("MessageString");
        }

        public void AddSection(string msg)
        {
            // The leading newline yields a blank line before the section once joined.
            AddInfo("\n" + msg);
        }

        public void Clear()
        {
            _messageList.Clear();
            NotifyPropertyChanged("MessageString");
            // Marks the reset in the log, which itself is never cleared.
            _log.Info("====================");
        }

        public List<string> Get()
        {
            return this._messageList;
        }

        public void DebugMessage(string message)
        {
        }

        public string MessageString
        {
            get
            {
                return String.Join("\n", _messageList);
            }
        }

        public void ShowProcessMessage(int retries)
        {
            Clear();
            var processingMessage = "Processing ";
            // Runs retries + 1 times, so retries 2 gives nine dots and a negative count gives
            // none.
            for (var i = 0; i <= retries; i++)
                processingMessage += "...";
            AddSection(processingMessage);
        }
    }
}
