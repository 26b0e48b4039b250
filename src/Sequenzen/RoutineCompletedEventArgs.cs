using System.ComponentModel;
using System.Linq;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;

namespace RaceAbsViewMvvm.Sequenzen
{
    /// <summary>
    /// The routind completed event aurgement class
    /// this event will contain all information about 
    /// the return data from the ECU (routine command)
    /// 
    /// </summary>
    public class RoutineCompletedEventArgs : AsyncCompletedEventArgs
    {
        #region properties

        public string Comment { get; private set; }

        public int RoutineCode { get; private set; }

        public AbsCompletedEventArgs<MemoryObj> AbsEvent { get; private set; }
        #endregion

        #region constructors
        /// <summary>
        /// Call base class  construct
        /// </summary>
        /// <param name="e">The abs event </param>
        /// <param name="comment">passed back comments</param>
        public RoutineCompletedEventArgs(AbsCompletedEventArgs<MemoryObj> e, string comment, int routineCompletedCode)
            : base(e.Error, e.Cancelled, null)
        {
            #region constructor
            AbsEvent = e;
            Comment = comment;
            RoutineCode = routineCompletedCode;
            #endregion
        }
        #endregion
    }
}
