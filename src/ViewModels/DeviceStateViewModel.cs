using DevExpress.Mvvm.DataAnnotations;
using RaceAbsLogic.AbsAccess;

namespace RaceAbsViewMvvm.ViewModels
{
    /// <summary>
    /// Marked for DevExpress POCO proxy generation; the class holds no state.
    /// </summary>
    [POCOViewModel]
    public class DeviceStateViewModel
    {
        public DeviceStateViewModel()
        {

        }
    }
}
