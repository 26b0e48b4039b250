using DevExpress.Mvvm.DataAnnotations;

namespace RaceAbsViewMvvm.ViewModels
{
    /// <summary> ViewModel to control the ABS-Testing </summary>
    [POCOViewModel]
    public class TestingViewModel
    {
        #region Constructor/Destructor
        /// <summary> Constructor </summary>
        public TestingViewModel()
        {

        }
        #endregion
    }
}
