using System;
using System.Collections.Generic;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The parameters of one page read from an XML export, with who changed them last and when.
    /// </summary>
    public class DeserializedObj
    {
        public DeserializedObj(string protocol, string pageName, List<Parameter> deserializedList, DateTime modifiedDate,
            string modifiedUser)
        {
            Protocol = protocol;
            PageName = pageName;
            DeserializedList = deserializedList;
            ModifiedDate = modifiedDate;
            ModifiedUser = modifiedUser;
        }

        /// <summary>The protocol the file was exported with, as its name.</summary>
        public string Protocol { get; }

        public string PageName { get; }

        public List<Parameter> DeserializedList { get; }

        /// <summary>The last change of the values, in UTC.</summary>
        public DateTime ModifiedDate { get; }

        public string ModifiedUser { get; }
    }
}
