/*
 * Presents buttons that start maintenance sequences. Each click handler raises StartWizard with a
 * SeqArgs naming one of the SeqInterpreter.InternalSequences values, and does nothing when no
 * handler is subscribed. The control runs no sequence itself. ResetOffsetSensorVisibility depends
 * on the protocol reported by the shared AbsAccessManager instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RaceAbsModel.DeviceService;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogging;
using System.Xml.Schema;
using RaceAbsViewMvvm.Sequenzen;
using System.Collections.Concurrent;
using System.Xaml;
using System.Windows.Markup;

using Microsoft.Win32;


namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserControlWizards.xaml
    /// </summary>
    public partial class UserControlWizards : UserControl
    {
        /// <summary>
        /// Shared instance, obtained once in the constructor and used only to read the connected
        /// protocol.
        /// </summary>
        private AbsAccessManager _access;

        public event EventHandler<SeqArgs> StartWizard;
        

        public UserControlWizards()
        {
            this.InitializeComponent();
            _access = AbsAccessManager.Instance();
            // Lets the XAML bind to properties of this control, such as
            // ResetOffsetSensorVisibility.
            DataContext = this;
        }

        /// <summary>
        /// Visible only on a CAN connection. The value is read when the binding evaluates and
        /// there is no change notification, so later protocol changes are not reflected. Hidden
        /// still keeps the button's space in the panel.
        /// </summary>
        public System.Windows.Visibility ResetOffsetSensorVisibility
        {
            get
            {
                if (_access.GetConnectedProtocol == RaceAbs_Protocol.CAN)
                {
                    return System.Windows.Visibility.Visible;
                }
                else
                {
                    return System.Windows.Visibility.Hidden;
                }
            }
        }

        private void RepairBleedingStandard_Click(object sender, RoutedEventArgs e)
        {
            // Raised synchronously from the click, so subscribers run on the UI thread.
            if (StartWizard != null)
            {
                StartWizard(this, new SeqArgs() { Sequence = SeqInterpreter.InternalSequences.RepairBleeding_Standard });
            }

        }

        private void RepairBleedingBalancedBar_Click(object sender, RoutedEventArgs e)
        {
             if (StartWizard != null)
            {
                StartWizard(this, new SeqArgs() { Sequence = SeqInterpreter.InternalSequences.RepairBleeding_BanacedBar });
            }

        }

        private void RepairBleedingLlrr_Click(object sender, RoutedEventArgs e)
        {
            if (StartWizard != null)
            {
                StartWizard(this, new SeqArgs() { Sequence = SeqInterpreter.InternalSequences.RepairBleeding_LLRR });
            }
        }

        /// <summary>
        /// Raises the same event as the other handlers; only the sequence value differs.
        /// </summary>
        private void ResetOffsetSensors_Click(object sender, RoutedEventArgs e)
        {
            if (StartWizard != null)
            {
                StartWizard(this, new SeqArgs() { Sequence = SeqInterpreter.InternalSequences.Reset_Pressure_Sensor_Offset });
            }
        }
    }
}
