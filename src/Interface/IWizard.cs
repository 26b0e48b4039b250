using System;
using System.ComponentModel;
using System.Threading;
using RaceAbsLogic.AbsAccess;

namespace RaceAbsViewMvvm.Interface
{
    /// <summary>
    /// The view that runs a test sequence: it sends the sequence's requests to the unit, reports
    /// their end through <see cref="IOControlByLocalIdentifierCompleted"/> and shows the step,
    /// its text, its image and the status of the last request.
    /// </summary>
    public interface IWizard
    {
        /// <summary>The request sent by the last step has ended.</summary>
        event IOControlByLocalIdentifierCompletedEventHandler IOControlByLocalIdentifierCompleted;

        /// <summary>The step counter as shown, e.g. "2/4" or "End".</summary>
        string Step { set; }

        /// <summary>The text of the current step.</summary>
        string Comment { set; }

        /// <summary>Milliseconds left of the current wait.</summary>
        int CountdownSleep { get; set; }

        /// <summary>The picture of the current step.</summary>
        System.Drawing.Image StepImage { set; }

        /// <summary>The token source of the sensor reads while the sequence runs.</summary>
        CancellationTokenSource SensorTokenSource { get; }

        void SetCommandExeStatus(TestingExeStatus status, string optionalMsg);

        /// <summary>Sends the request the definition names "ReadParameter" + <paramref name="param"/>.</summary>
        void IOControlByLocalIdentifierAsync(string param);

        /// <summary>Changes the diagnostic session with the request named by <paramref name="param"/>.</summary>
        void ChangeSession(string param);

        /// <summary>Resets the unit with the request named by <paramref name="param"/>.</summary>
        void EcuSoftReset(string param);

        /// <summary>The window is shown: the sequence starts.</summary>
        void WizardControl_LayoutUpdated();

        void WindowClosing(CancelEventArgs e);

        void WindowClosed(EventArgs e);
    }
}
