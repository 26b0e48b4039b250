/*
 * Holds the shared access manager and the facade of the protocol connected when it is built;
 * neither is refreshed later.
 */
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsViewMvvm.Models;

using System.Windows;
using DevExpress.Mvvm.DataAnnotations;

namespace RaceAbsViewMvvm.ViewModels
{
    [POCOViewModel]
    public class VehicleDataAbsViewModel
    {
        private AbsAccessManager _access;
        private IFacade _facade;

        protected VehicleDataAbsViewModel()
        {
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
        }
    }
}
