using System;
using System.Collections.Generic;
using RaceAbsLogic.Response;

namespace RaceAbsViewMvvm.Helpers
{
    /// <summary>
    /// The parameters of an import that are to be written, with who changed them last and when.
    /// </summary>
    public class MemoryListHelper
    {
        public List<MemoryObj> MemList { get; set; }

        /// <summary>The last change of the values, in UTC.</summary>
        public DateTime ModifiedDate { get; set; }

        public string ModifiedUser { get; set; }
    }
}
