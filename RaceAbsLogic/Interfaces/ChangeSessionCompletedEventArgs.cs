using System;
using System.ComponentModel;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A change of the diagnostic session has ended.
    /// </summary>
    public class ChangeSessionCompletedEventArgs : AsyncCompletedEventArgs
    {
        public ChangeSessionCompletedEventArgs(SessionState sessionState, bool testingRequested, Exception error,
            bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            SessionState = sessionState;
            TestingRequested = testingRequested;
        }

        /// <summary>The session the unit is in now.</summary>
        public SessionState SessionState { get; }

        /// <summary>True when a test asked for the change.</summary>
        public bool TestingRequested { get; }
    }
}
