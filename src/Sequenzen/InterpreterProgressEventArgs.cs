/*
 * Carries one progress report from the sequence interpreter: the command it has reached and a
 * percentage, both fixed at construction and then read-only.
 */
using System;

namespace RaceAbsViewMvvm.Sequenzen
{

    public class InterpreterProgressEventArgs : EventArgs
    {
        private SeqInterpreter.Commands mCommand;
        private int mPercentage;

        public InterpreterProgressEventArgs(SeqInterpreter.Commands command, int progressPercentage)
        {
            mCommand = command;
            // The percentage is stored as given, with no range check.
            mPercentage = progressPercentage;
        }

        public SeqInterpreter.Commands Command
        {
            get { return mCommand; }
        }

        public int Percentage
        {
            get { return mPercentage; }
        }

    }

}
