using System.ComponentModel;

namespace RaceAbsLogic.VAF
{
    /// <summary>
    /// One vehicle application function of a check list: its bit in the function byte, its name
    /// and the software version of the unit from which on it is supported.
    /// </summary>
    public class VAFDisplayArgs : INotifyPropertyChanged
    {
        private bool _isChecked;
        private bool _isEnabled = true;

        public VAFDisplayArgs(byte vafId, string vafName, int supportSoftwareVersion)
        {
            VAF_ID = vafId;
            VAF_Name = vafName;
            GetSupportSoftwareVersion = supportSoftwareVersion;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The function's bit in the function byte.</summary>
        public byte VAF_ID { get; }

        public string VAF_Name { get; }

        /// <summary>The lowest software version of the unit that supports the function.</summary>
        public int GetSupportSoftwareVersion { get; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }
    }
}
