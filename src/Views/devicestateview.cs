/*
 * Shows the device's communication state in a WPF user control and reacts when the shared
 * AbsAccessManager reports a state change. The constructor subscribes to
 * CommunicationStateChanged. The handler stores each new state as an integer for the status light
 * and its Description text. It then either closes the connection on OnlineStart or switches the
 * manager's State to its offline or online state object. The two menu handlers save the chosen
 * mode to user settings; going online while offline asks the manager to raise OnlineStart, and
 * going offline closes the connection directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Reflection;
using DevExpress.Xpf.Bars;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using System.ComponentModel;
using RaceAbsViewMvvm.Helpers;

namespace RaceAbsViewMvvm.Views
{
    public static class EnumExtension
    {
        /// <summary>
        /// Returns null when the value matches no named member, such as an undefined numeric value,
        /// or when that member has no DescriptionAttribute.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var type = value.GetType();
            string name = Enum.GetName(type, value);
            if (name != null)
            {
                var field = type.GetField(name);
                if (field != null)
                {
                    var attr = Attribute.GetCustomAttribute(field,
                        typeof(DescriptionAttribute)) as DescriptionAttribute;
                    if (attr != null)
                    {
                        return attr.Description;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Interaction logic for DeviceStateView.xaml
    /// </summary>
    public partial class DeviceStateView : UserControl, INotifyPropertyChanged
    {
        #region Logger
        RaceAbsLogging.Logger mylog = RaceAbsLogging.Logger.GetLogger();
        #endregion

        IFacade _facade = null;
        AbsAccessManager _access = null;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds the state's integer enum value for binding the light, and is compared with
        /// incoming states to filter repeats.
        /// </summary>
        private int _stateLight;
        private string _stateString;

        public DeviceStateView()
        {
            InitializeComponent();

            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            _access.CommunicationStateChanged += new EventHandler<DeviceStateArgs>(_access_CommunicationStateChanged);
            DataContext = this; //For correct Binding !!
        }

        private void _access_CommunicationStateChanged(object sender, DeviceStateArgs e)
        {
            // Convert.ToInt32 on the enum gives its underlying numeric value, which is what the
            // light binds to.
            int newStateLight = Convert.ToInt32(e.DeviceStateObj);
            // Only a state different from the current one updates the light, the text and the
            // manager's state.
            if (newStateLight != StateLightProperty)
            {
                StateLightProperty = newStateLight;
                StateString = e.DeviceStateObj.GetDescription();

                mylog.Status(StateString, "_access_CommunicationStateChanged");

                // OnlineStart is not stored in the manager's State. It only triggers closing the
                // current connection, and the return skips the offline and online checks.
                if (StateLightProperty == (int)CommunicationState.OnlineStart)
                {
                    mylog.Info("Initiate Closing Connection in DeviceState", "_access_CommunicationStateChanged");
                    ConnectionHelper.GetConnectionHelper().CloseConnection();
                    return;
                }

                if (StateLightProperty == (int)CommunicationState.Offline)
                {
                    _access.State = _access.Offlinestate;
                    return;
                }

                if (StateLightProperty == (int)CommunicationState.Online)
                {
                    _access.State = _access.Onlinestate;
                    return;
                }
            }
            else
            {
                // A repeated OnlineStart still closes the connection, so a second online request
                // is acted on; every other repeat is only logged.
                if (StateLightProperty == (int)CommunicationState.OnlineStart)
                {
                    mylog.Info("Initiate Closing Connection in DeviceState", "_access_CommunicationStateChanged");
                    ConnectionHelper.GetConnectionHelper().CloseConnection();
                    return;
                }

                mylog.Warn("Tried setting device state ignored", "_access_CommunicationStateChanged");
            }
        }

        public int StateLightProperty
        {
            get
            {
                return _stateLight;
            }

            set
            {
                _stateLight = value;
                RaisePropertyChanged("StateLightProperty");
            }
        }

        public string StateString
        {
            get
            {
                return _stateString;
            }

            set
            {
                _stateString = value;
                RaisePropertyChanged("StateString");
            }
        }

        /// <summary>
        /// Copying the delegate to a local keeps a subscriber removed after the null check from
        /// causing a null invocation.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OnlineItem_ItemClick(object sender, ItemClickEventArgs e)
        {
            mylog.Info("Online mode selected by user in " + _access.State, "OnlineItem_ItemClick");

            //Memorize device State
            RaceAbsViewMvvm.Properties.Settings.Default.DeviceStateMemory = CommunicationState.Online.ToString();
            RaceAbsViewMvvm.Properties.Settings.Default.Save();


            // The setting is already saved at this point, so the online choice is remembered even
            // when the manager is not offline and nothing else happens.
            if (_access.State == _access.Offlinestate)
            {
                _access.RaiseCommunicationStateChanged(CommunicationState.OnlineStart);
            }
        }

        private void OfflineItem_ItemClick(object sender, ItemClickEventArgs e)
        {
            mylog.Info("Offline mode selected by user", "OfflineItem_ItemClick");


            //Memorize device State
            RaceAbsViewMvvm.Properties.Settings.Default.DeviceStateMemory = CommunicationState.Offline.ToString();
            RaceAbsViewMvvm.Properties.Settings.Default.Save();


            // Unlike the online item, this closes the connection without checking the current
            // state.
            ConnectionHelper.GetConnectionHelper().CloseConnection();
        }

    }
}
