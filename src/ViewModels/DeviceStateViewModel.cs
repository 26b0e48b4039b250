/*
 * Empty view model for DevExpress POCO generation; holds no state.
 */
using DevExpress.Mvvm.DataAnnotations;

namespace RaceAbsViewMvvm.ViewModels
{
    [POCOViewModel]
    public class DeviceStateViewModel
    {
        public DeviceStateViewModel()
        {

        }
    }
}
