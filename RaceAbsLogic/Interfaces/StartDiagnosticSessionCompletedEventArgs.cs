using System;
using System.ComponentModel;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// The start of the diagnostic session that completes a connection has ended.
    /// </summary>
    public class StartDiagnosticSessionCompletedEventArgs : AsyncCompletedEventArgs
    {
        public StartDiagnosticSessionCompletedEventArgs(Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
        }
    }
}
