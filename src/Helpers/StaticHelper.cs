/*
 * Maps data type names to validation regexes: Double takes one digit with up to three decimals
 * after . or , (5,25 matches, 12 fails); Hex takes hex digits and hyphens.
 */
using System;
using System.Collections.Generic;

namespace RaceAbsViewMvvm.Helpers
{
    public class StaticHelper
    {
        public StaticHelper()
        {

        }
        /// <summary>
        /// All available datatypes in our communication
        /// </summary>
        public static Dictionary<string,string> DataTypeDict = new Dictionary<string, string>
        {
            {"Double", @"^[0-9]([.,][0-9]{1,3})?$" },
            {"Hex", @"^[0-9a-fA-F\-]*$" }
        };
    }
}
