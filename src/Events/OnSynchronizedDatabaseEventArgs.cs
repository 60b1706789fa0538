using System;

namespace Pelritro.Jaltelio.Commissining.App.Events
{
    /// <summary>
    /// Raised when a synchronization of the configuration database ends, with or without success.
    /// </summary>
    public delegate void OnSynchronizedDatabaseEventHandler(object sender, OnSynchronizedDatabaseEventArgs e);

    /// <summary>
    /// The outcome of a synchronization and the message that was logged for it.
    /// </summary>
    public class OnSynchronizedDatabaseEventArgs : EventArgs
    {
        #region Constructor

        public OnSynchronizedDatabaseEventArgs(bool syncResult, string message)
        {
            SyncResult = syncResult;
            Message = message;
        }

        #endregion

        #region Properties

        /// <summary>
        /// True when the database was synchronized.
        /// </summary>
        public bool SyncResult { get; }

        public string Message { get; }

        #endregion
    }
}
