#if NETFRAMEWORK
using System.Windows.Forms;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The file dialogs the access manager offers the pages.
    /// </summary>
    public class DialogService
    {
        /// <summary>A dialog to choose an OEM file.</summary>
        public OpenFileDialog OEM_FileDialog
        {
            get
            {
                return new OpenFileDialog
                {
                    Title = "Choose the OEM file",
                    Filter = "OEM files (*.xml)|*.xml",
                    Multiselect = false
                };
            }
        }
    }
}
#endif
