/*
 * Event data naming which internal sequence an event refers to.
 */
using System;

namespace RaceAbsViewMvvm.Sequenzen
{
    public class SeqArgs : EventArgs
    {

        public SeqInterpreter.InternalSequences Sequence { get; set; }
    }
}
