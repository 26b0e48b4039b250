/*
 * Splits a "key=text" string into an integer key and display text; two items are equal when their
 * keys match.
 */
using System;
using System.Linq;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// class to explode values from the treeview combo string.
    /// </summary>
    public class RaceAbsComboxItem : IEquatable<RaceAbsComboxItem>
    {
        /// <summary>
        /// "3=Left" gives key 3 and text "Left"; "x=Left" takes the list index as key; a string
        /// without '=' leaves key 0 and text null.
        /// </summary>
        public RaceAbsComboxItem(string item, int index)
        {
            string[] result = item.Split(new char[] { '=' });
            if (result.Length > 1)
            {
                if (!int.TryParse(result[0], out key))
                {
                    key = index;
                }
                displayValue = result[1];
            }
        }

        private int key;
        public int Key
        {
            get
            { return key; }
        }

        private string displayValue;
        public string DisplayValue
        {
            get { return displayValue; }
        }

        public bool Equals(RaceAbsComboxItem other)
        {
            return other.key == key;
        }

        public override string ToString()
        {
            return displayValue;
        }
    }
}
