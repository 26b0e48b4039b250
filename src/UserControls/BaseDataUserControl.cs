using System.Windows.Controls;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Base of the pages that test the unit (TestingView, TestingViewEBR): the testing tab holds
    /// whichever of them the connected protocol needs.
    /// </summary>
    public class BaseDataUserControl : UserControl
    {
    }
}
