/*
 * Runs a WPF page that shows ECU information and diagnostic fault groups. The constructor loads
 * the EcuInfo.xml parameter set, buckets its read objects by type into _readGrouping, builds one
 * header control for the common group and one UserControlFpsX per FPS group, and subscribes to
 * facade events. Gaining tab focus clears focusLost and calls GetErrors, which starts a chain of
 * requests. Each completion handler pushes its MemoryObj results into the group control named by
 * the object's Group on the dispatcher, then issues the next request, while a 6-second timer
 * repeats the cycle. The chain splits on whether the connected protocol ranks above NOT_RACEABS,
 * two AutoResetEvents join steps across threads, and the group header reports whether the loaded
 * diagnostic error file matches the ECU software number and version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;
using RaceAbsLogging;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Utils;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsViewMvvm.Helpers;
using RaceAbsViewMvvm.Interface;
using RaceAbsViewMvvm.UserControls;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    ///     Interaction logic for EcuFpsView1.xaml
    /// </summary>
    public partial class EcuFpsView1 : IObserver
    {
        /// <summary>
        /// Keyed by group name from the parameter XML: the common group maps to EcuInfo_Head and
        /// each group starting with "FPS" maps to a UserControlFpsX. The handlers route every
        /// received MemoryObj here by its Group, and objects whose group has no entry are skipped.
        /// </summary>
        private readonly Dictionary<string, ISubUserControl> _ControlGroupDictionary = new Dictionary<string, ISubUserControl>();
        /// <summary>
        /// Read objects bucketed by their ReadParameters key minus its last character (see
        /// EaseReadObjDict), so "ReadFps0" and "ReadFps1" both land in "ReadFps". The request paths
        /// look up the "ReadEcu", "ReadFps" and "ReadIc" buckets by exact key.
        /// </summary>
        private readonly Dictionary<string, List<MemoryObj>> _readGrouping = new Dictionary<string, List<MemoryObj>>();
        /// <summary>
        /// Returned by GetNewName and so used as the save name, as the Namespace of dumped metadata
        /// and as the key into GetNameMap for offline data.
        /// </summary>
        private readonly string _newName = "EcuInfo";
        private readonly ReadParametersObjs _readObj;
        private readonly IFacade _facade;
        private readonly AbsAccessManager _access;
        private readonly Logger mylog = Logger.GetLogger();
        /// <summary>
        /// Once set, neither version check shows the file-choice dialog again for this view
        /// instance; nothing in this class sets it back to false.
        /// </summary>
        private bool _donotAskAgain;
        /// <summary>
        /// Counts version checks since the last file the user loaded; both checks increment it at
        /// their end and reset it to 0 after a new file is read.
        /// </summary>
        private int versionCheckCount;
        /// <summary>
        /// Starts true, so completion handlers ignore results until TabGotFocusObserver clears it;
        /// Unloaded and dispatcher shutdown set it back to true.
        /// </summary>
        private bool focusLost = true;
        /// <summary>
        /// Polls GetErrors while the page is active; handlers switch it off during a read cycle and
        /// back on when the cycle's step completes, so the interval counts from the end of a cycle.
        /// </summary>
        private DispatcherTimer tmrUpdate = new DispatcherTimer();
        /// <summary>
        /// Equals the length of defaultVersion: six two-digit fields plus five dots make 17
        /// characters.
        /// </summary>
        private int maxVersion = 17;
        /// <summary>
        /// Reset at the start of GetErrors and set by _facade_ReadEcuCompleted when EcuInfo.xml
        /// data arrives; it lets the path at or below NOT_RACEABS wait up to 5 seconds between
        /// ReadEcu and ReadFps.
        /// </summary>
        private AutoResetEvent m4Slow = new AutoResetEvent(false);
        /// <summary>
        /// Reset before the ICC request in _facade_ReadEcuCompleted and set by
        /// _facade_ReadFpsCompleted when a common ReadIcc object arrives, so ReadFps follows the
        /// ICC read.
        /// </summary>
        private AutoResetEvent iccReset = new AutoResetEvent(false);
        /// <summary>
        /// Supplies the missing tail when padding versions: "12.34" (length 5) gets
        /// defaultVersion.Substring(5) = ".00.00.00.00", giving "12.34.00.00.00.00".
        /// </summary>
        private string defaultVersion = "00.00.00.00.00.00";
        /// <summary>
        /// Display names passed to UserControlFpsX; an FPS group not listed here, such as "FPS7",
        /// keeps its own key as its name.
        /// </summary>
        private Dictionary<string, string> groupNameDictionary = new Dictionary<string, string>
            {
                { "FPS1", "Error1" },
                { "FPS2", "Error2" },
                { "FPS3", "Error3" },
                { "FPS4", "Error4" },
                { "FPS5", "Error5" },
                { "FPS6", "Error6" }
            };

        /// <summary>
        ///     Initializes a new instance of the <see cref="EcuFpsView1" /> class.
        /// </summary>
        public EcuFpsView1()
        {
            InitializeComponent();
            // Bindings in this view resolve against the view itself, which is where RTAVisibility
            // and ECUResetVisibility live.
            DataContext = this;
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            // Parameter definitions come from EcuInfo.xml in the application common path, selected
            // by the connected protocol's name.
            _readObj = _access.ReadParameterXmls(_facade.ApplicationCommonPath() + "\\EcuInfo.xml", _access.GetConnectedProtocol.ToString());
            // ReadEcuCompleted and ReadParameterCompleted share one handler, because the path at
            // or below NOT_RACEABS reads with ReadEcu and the other path reads with ReadParameter.
            _facade.ReadEcuCompleted += _facade_ReadEcuCompleted;
            _facade.ReadParameterCompleted += _facade_ReadEcuCompleted;
            _facade.ReadFpsCompleted += _facade_ReadFpsCompleted;
            _facade.WriteParameterCompleted += _facade_WriteParameterCompleted;
            _facade.ClearDiagInfoCompleted += _facade_ClearDiagInfoCompleted;
            _facade.GenericRequestCompleted += _facade_GenericRequestCompleted;
            EcuInfo_Head.Clear_Faults.Click += Clear_Faults_Click;
            _facade.DeviceNotAckowledging += _facade_DeviceNotAckowledging;
            EcuInfo_Head.Save_Faults.Click += Save_Faults_Click;
            Dispatcher.ShutdownStarted += DispatcherOnShutdownStarted;

            // 6000 milliseconds between automatic refreshes.
            tmrUpdate.Interval = new TimeSpan(0, 0, 0, 0, 6000);
            tmrUpdate.Tick += TmrUpdate_Tick;

            GotKeyboardFocus += EcuFpsView1_GotKeyboardFocus;
            // _readGrouping must be filled before any request runs, and the controls must exist
            // before the view registers as an observer, because UpdateObserver can call GetErrors
            // right away.
            EaseReadObjDict();
            ConstructParameters();
            _access.RegisterObserver(this);
            // Unloading only pauses the view; event handlers are detached on dispatcher shutdown
            // instead.
            Unloaded += EcuFpsView_Unloaded;
        }

        /// <summary>
        /// Detaches every handler attached in the constructor except Unloaded, and leaves the
        /// observer registration in place.
        /// </summary>
        private void DispatcherOnShutdownStarted(object sender, EventArgs e)
        {
            focusLost = true;
            tmrUpdate.IsEnabled = false;
            _facade.ReadEcuCompleted -= _facade_ReadEcuCompleted;
            _facade.ReadParameterCompleted -= _facade_ReadEcuCompleted;
            _facade.ReadFpsCompleted -= _facade_ReadFpsCompleted;
            _facade.WriteParameterCompleted -= _facade_WriteParameterCompleted;
            _facade.ClearDiagInfoCompleted -= _facade_ClearDiagInfoCompleted;
            _facade.GenericRequestCompleted -= _facade_GenericRequestCompleted;
            EcuInfo_Head.Clear_Faults.Click -= Clear_Faults_Click;
            _facade.DeviceNotAckowledging -= _facade_DeviceNotAckowledging;
            EcuInfo_Head.Save_Faults.Click -= Save_Faults_Click;
            tmrUpdate.Tick -= TmrUpdate_Tick;
            GotKeyboardFocus -= EcuFpsView1_GotKeyboardFocus;
            Dispatcher.ShutdownStarted -= DispatcherOnShutdownStarted;
        }

        /// <summary>
        /// Cancels the pending requests and stops polling; polling resumes only when a focus
        /// change, an observer update or a later completion turns the timer back on.
        /// </summary>
        private void _facade_DeviceNotAckowledging(object sender, string e)
        {
            mylog.Debug("cancelling token", nameof(_facade_DeviceNotAckowledging), 103);
            DisposeToken(string.Empty);
            tmrUpdate.IsEnabled = false;
        }

        private void TmrUpdate_Tick(object sender, EventArgs e)
        {
            GetErrors();
        }

        private void Save_Faults_Click(object sender, RoutedEventArgs e)
        {
            MenuItem_SaveClick(GetNewName);
        }

        private void _facade_GenericRequestCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            // Every facade handler except the clear handler drops results while the page is not
            // focused, so background completions do not repaint a hidden page.
            if (focusLost)
            {
                return;
            }

            if (e.Error == null)
            {
                switch (e.GenericRequest)
                {
                    // A completed "ReadEcu" generic request restarts the full read cycle.
                    case "ReadEcu":
                        GetErrors();
                        break;
                    case "ECUSoftReset_ECU_Completed":
                        // Waits 2 seconds on the thread that raised the event before telling the
                        // user and re-reading, so the reset ECU has time before it is queried
                        // again.
                        Thread.Sleep(2000);
                        MessageBox.Show("Ecu soft reset completed successfully", "RaceABS", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        GetErrors();
                        break;
                }

                mylog.Status("Generic request successfully executed", nameof(_facade_GenericRequestCompleted));
            }
            else
            {
                mylog.Error("generic request error : ", e.Error,nameof(_facade_GenericRequestCompleted));
                // Only a failed soft reset is shown to the user; other generic request failures
                // are only logged.
                if (e.GenericRequest.Contains("ECUSoftReset_ECU_Completed"))
                {
                    MessageBox.Show(e.Error.Message, "RaceABS", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Protocol values ordered above NOT_RACEABS take the ReadParameter/ICC path; for
                // them a failure cancels the pending calls, passing the error text, and starts a
                // new read cycle.
                if (_access.GetConnectedProtocol > RaceAbs_Protocol.NOT_RACEABS)
                {
                    DisposeToken(e.Error.Message);
                    GetErrors();
                }
            }
        }

        private void _facade_ClearDiagInfoCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            // Runs even while the page is not focused, unlike the other facade handlers.
            if (e.Error != null)
            {
                mylog.Error(e.Error.Message, nameof(_facade_ClearDiagInfoCompleted),160);
            }
            else
            {
                mylog.Status("Diagnostic faults cleared", nameof(_facade_ClearDiagInfoCompleted),164);
                MessageBox.Show("The Diagnostics faults are cleared successfully, New faults will be displayed after powercycle", "Diagnostics Fault Page", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }

            if (_access.GetConnectedProtocol > RaceAbs_Protocol.NOT_RACEABS)
            {
                // Only the FPS group controls are cleared; the common header keeps its values.
                _ControlGroupDictionary.Keys.ToList().ForEach(key =>
                    {
                        if (!key.Equals("Common"))
                        {
                            if (_ControlGroupDictionary[key] is UserControlFpsX)
                                _ControlGroupDictionary[key].ClearDiagInfo();
                        }
                    });
                // Re-reads fault memory right after clearing with a fresh token and resumes
                // polling; for protocols at or below NOT_RACEABS nothing is re-read here.
                _access.ReadFps(_readGrouping["ReadFps"].ToArray(), TokenSrc(), _facade.ECUSessionType);
                tmrUpdate.IsEnabled = true;
            }
        }

        private void EcuFpsView1_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Gets the name of the new.
        /// </summary>
        /// <value>The name of the new.</value>
        public override string GetNewName
        {
            get { return _newName; }
        }

        public bool RTAVisibility
        {
            // True only for protocols at or below NOT_RACEABS; ECUResetVisibility returns the
            // opposite, so exactly one of the two is true.
            get { return _access.GetConnectedProtocol > RaceAbs_Protocol.NOT_RACEABS ? false : true; }
        }

        public bool ECUResetVisibility
        {
            get { return _access.GetConnectedProtocol > RaceAbs_Protocol.NOT_RACEABS ? true : false; }
        }
        /// <summary>
        /// Gets the control dictionary which contains user controls that is
        /// contained in each Group as specified in the parameter xml
        /// </summary>
        /// <value>The control dictionary.</value>
        public override Dictionary<string, ISubUserControl> GetControlDictionary
        {
            get { return _ControlGroupDictionary; }
        }

        /// <summary>
        /// Serials the data.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public override void SerializeData(XmlTextWriter writer)
        {
            // The common entry must be a UserControlEcuInfoHead, whose values are written first as
            // one element per parameter.
            var userCtrl = GetControlDictionary["Common"] as UserControlEcuInfoHead;

            PrintXmlSubDictionary(userCtrl.GetControlDictionary, writer);

            // If the group header is set but is not a Label, the method returns here and no FPS
            // groups are written.
            if ((Title_Group != null) && (Title_Group.Header != null))
            {
                var faultLabel = Title_Group.Header as Label;
                if (faultLabel == null)
                {
                    return;
                }

                writer.WriteStartElement("Diagnosis_Translation_File_Status");
                writer.WriteAttributeString("value", faultLabel.Content.ToString());
                writer.WriteEndElement();
            }


            // Each non-common entry is cast to UserControlFpsX, which ConstructParameters
            // guarantees, and written as an element named by its parameter name holding Error,
            // Root_Cause, Node, Description and Recoverable, followed by its sub-control values.
            GetControlDictionary.Keys.ToList().ForEach(keyctrl =>
            {
                var userCt = GetControlDictionary[keyctrl];
                if (!keyctrl.Equals("Common"))
                {
                    UserControlFpsX userCtrlFps = userCt as UserControlFpsX;
                    writer.WriteStartElement(userCt.GetParameterName);

                    writer.WriteStartElement("Error");
                    writer.WriteAttributeString("value", userCtrlFps.GetKlarText);
                    writer.WriteEndElement();

                    writer.WriteStartElement("Root_Cause");
                    writer.WriteAttributeString("value", userCtrlFps.RootCause);
                    writer.WriteEndElement();

                    writer.WriteStartElement("Node");
                    writer.WriteAttributeString("value", userCtrlFps.Node);
                    writer.WriteEndElement();

                    writer.WriteStartElement("Description");
                    writer.WriteAttributeString("value", userCtrlFps.DetailedDesc);
                    writer.WriteEndElement();

                    writer.WriteStartElement("Recoverable");
                    writer.WriteAttributeString("value", userCtrlFps.Recoverable);
                    writer.WriteEndElement();

                    PrintXmlSubDictionary(userCtrlFps.GetControlDictiony, writer);
                    writer.WriteEndElement();
                }
            });
        }

        /// <summary>
        /// Writes one element per key, named by the key, with the control's current value as its
        /// value attribute; every key must therefore be a valid XML element name.
        /// </summary>
        public void PrintXmlSubDictionary(Dictionary<string, ISubUserControl> ctrlDict, XmlTextWriter writer)
        {
            ctrlDict.Keys.ToList().ForEach(subKey =>
            {
                var uCtrl = ctrlDict[subKey];
                writer.WriteStartElement(subKey);
                writer.WriteAttributeString("value", uCtrl.GetParameterValue);
                writer.WriteEndElement();
            });
        }

        private void _facade_WriteParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (focusLost)
            {
                return;
            }

            // Writes for other parameter files are ignored; a null or empty MemoryData passes this
            // filter.
            if ((e.MemoryData != null) && (e.MemoryData.Length > 0))
            {
                if (!e.MemoryData[0].FileName.Contains("EcuInfo"))
                {
                    return;
                }
            }

            if (e.Error == null)
            {
                if (_access.GetConnectedProtocol > RaceAbs_Protocol.NOT_RACEABS)
                {
                    // For protocols above NOT_RACEABS any successful EcuInfo write restarts the
                    // full read cycle.
                    GetErrors();
                }
                else
                {
                    if (e.MemoryData[0].FileName.Contains("EcuInfo"))
                    {
                        // An RTAReset write gets a confirmation box queued with BeginInvoke, so
                        // ReadFps is issued without waiting for the user.
                        if (e.MemoryData[0].ParameterName.Equals("RTAReset", StringComparison.OrdinalIgnoreCase))
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show(Application.Current.MainWindow, "RTA Reset has been completed successfully", "RTA Reset Result", MessageBoxButton.OK, MessageBoxImage.Information);
                            }));
                        }
                        _access.ReadFps(_readGrouping["ReadFps"].ToArray(), TokenSrc(), _facade.ECUSessionType);
                    }
                }
            }
            else
            {
                mylog.Error("ECU FPS write error : ", e.Error, "_facade_WriteParameterCompleted");
            }
            // Reached after both success and failure, so polling always resumes after a write
            // result that passes the focus and file filters.
            tmrUpdate.IsEnabled = true;
        }

        private void GetErrors()
        {
            // Everything runs inside the action handed to PerformanceUtils.DoAsync; the protocol
            // decides which chain of requests is started.
            PerformanceUtils.DoAsync(() =>
            {
                // Clears any signal left from an earlier ReadEcu result, so the wait below only
                // ends on this cycle's result or the 5-second timeout.
                m4Slow.Reset();
                if (_access.DeviceState != CommunicationState.Online)
                {
                    return;
                }

                if (_access.GetConnectedProtocol <= RaceAbs_Protocol.NOT_RACEABS)
                {
                    // ReadEcu goes first; ReadFps is sent once _facade_ReadEcuCompleted sets
                    // m4Slow or after 5 seconds, whichever comes first.
                    PerformanceUtils.DoAsync(() =>
                    {
                        _access.ReadEcu(_readGrouping["ReadEcu"].ToArray(), TokenSrc(), _facade.ECUSessionType);
                        m4Slow.WaitOne(5000);
                        _access.ReadFps(_readGrouping["ReadFps"].ToArray(), TokenSrc(), _facade.ECUSessionType);
                    });
                   
                    return;
                }

                // Polling stops until _facade_ReadEcuCompleted re-enables it at the end of this
                // cycle.
                tmrUpdate.IsEnabled = false;
                if (!focusLost)
                {
                    try
                    {
                        if (_access.BuildInfoRequired)
                        {
                            // Build name and date already held by _access are shown directly;
                            // otherwise ReadBuildInfo is requested and the fields are filled on a
                            // later cycle.
                            if (!string.IsNullOrEmpty(_access.BuildName)
                                && !string.IsNullOrEmpty(_access.BuildDate))
                            {
                                if (EcuInfo_Head.ControlDictionary.ContainsKey("meaBuildName"))
                                {
                                    EcuInfo_Head.ControlDictionary["meaBuildName"].UpdateValueString(_access.BuildName);
                                }

                                if (EcuInfo_Head.ControlDictionary.ContainsKey("meaBuildDate"))
                                {
                                    EcuInfo_Head.ControlDictionary["meaBuildDate"].UpdateValueString(_access.BuildDate);
                                }
                            }
                            else
                            {
                                _access.ReadBuildInfo(TokenSrc());
                            }
                        }
                        else
                        {
                            mylog.Info("Build info not required",nameof(GetErrors));
                            // When build info is not required, the two header fields are blanked
                            // so values from an earlier ECU do not linger.
                            if (EcuInfo_Head.ControlDictionary.ContainsKey("meaBuildName"))
                            {
                                EcuInfo_Head.ControlDictionary["meaBuildName"].UpdateValueString(string.Empty);
                            }

                            if (EcuInfo_Head.ControlDictionary.ContainsKey("meaBuildDate"))
                            {
                                EcuInfo_Head.ControlDictionary["meaBuildDate"].UpdateValueString(string.Empty);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        mylog.Error(ex.Message, ex, nameof(GetErrors));
                    }
                    finally
                    {
                        // Runs even if the build info step threw; its completion arrives in
                        // _facade_ReadEcuCompleted, which continues the chain.
                        _access.ReadParameter(_readGrouping["ReadEcu"].ToArray(), TokenSrc(), _facade.ECUSessionType);
                    }
                }
            });
        }

        private void Reload_Faults_Click(object sender, RoutedEventArgs e)
        {
            mylog.Status("Reloading Faults...", nameof(Reload_Faults_Click));
            GetErrors();
        }

        private void Clear_Faults_Click(object sender, RoutedEventArgs e)
        {
            // Cancels requests still running so their results do not arrive in the middle of the
            // clear.
            DisposeToken("Dispose on cancel existing diag error calls");

            if (_access.GetConnectedProtocol > RaceAbs_Protocol.NOT_RACEABS)
            {
                // For protocols above NOT_RACEABS the clear runs inside PerformanceUtils.DoAsync
                // with a wait cursor set and reset through Dispatcher.Invoke; the result arrives
                // in _facade_ClearDiagInfoCompleted.
                PerformanceUtils.DoAsync(() =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        Cursor = Cursors.Wait;
                    }));

                    tmrUpdate.IsEnabled = false;
                    mylog.Info("Clearing all faults", nameof(Clear_Faults_Click), 416);
                    _access.ClearDiagInfo(_readObj.ReadSeperateParameters["WriteParameter"].ToArray(), TokenSrc(), _facade.ECUSessionType);

                    Dispatcher.Invoke(new Action(() =>
                    {
                        Cursor = Cursors.Arrow;
                    }));
                });
            }
            else
            {
                _access.ClearDiagInfo(_readObj.ReadSeperateParameters["WriteParameter"].ToArray(), TokenSrc(), _facade.ECUSessionType);
            }
        }

        private void RTA_Reset()
        {
        }

        private void EaseReadObjDict()
        {
            _readObj.ReadParameters.Keys.ToList().ForEach(ParamType =>
                {
                    // Drops the last character of the key, e.g. "ReadFps3" becomes "ReadFps"; a
                    // one-character key yields "" and an empty key makes Substring throw, because
                    // the length becomes -1.
                    string subType = ParamType.Substring(0, ParamType.Length - 1);
                    if (!_readGrouping.ContainsKey(subType))
                    {
                        _readGrouping.Add(subType, new List<MemoryObj>());
                    }
                    _readGrouping[subType].Add(_readObj.ReadParameters[ParamType]);
                });
        }

        private void ConstructParameters()
        {
            _readObj.ReadGroupSeperateParameters.Keys.ToList().ForEach(group =>
                {
                    ISubUserControl sUc;
                    // The common group is matched without regard to case, but it is stored under
                    // the key as spelled in the XML, while the handlers and SerializeData look it
                    // up as "Common".
                    if (group.Equals("common", StringComparison.OrdinalIgnoreCase))
                    {
                        _readObj.ReadGroupSeperateParameters[group].ForEach(objs =>
                            {
                                // Only visible parameters get a read-only value control in the
                                // header; hidden ones are still read but not shown.
                                if (objs.Visible)
                                {
                                    var mVal = new UserControlMeasurementValue
                                                   {
                                                       Name = objs.ParameterName,
                                                       ValidateMeasuredValue = false,
                                                       MeasurementName = objs.DisplayName,
                                                       Height = 35,
                                                       Width = 200,
                                                       Margin = new Thickness(0, 1, 5, 0),
                                                       ShowWarning = objs.Showwarning
                                                   };
                                    mVal.Item_Name.Width = new GridLength(3, GridUnitType.Star);
                                    mVal.Item_Value.Width = new GridLength(5, GridUnitType.Star);
                                    mVal.LabelFont = 11;
                                    mVal.ValueFont = 12;
                                    mVal.TextBox_Obj.IsReadOnly = true;
                                    sUc = mVal;
                                    if (sUc != null)
                                    {
                                        EcuInfo_Head.AddCommonElement(sUc);
                                    }
                                }
                            });
                        _ControlGroupDictionary.Add(group, EcuInfo_Head);
                        return;
                    }
                    // Matched with case, so only groups starting with "FPS" get a fault panel;
                    // groups that match neither test get no control and their read results are
                    // skipped.
                    if (group.StartsWith("FPS"))
                    {
                        string name = group;
                        if (groupNameDictionary.ContainsKey(group))
                        {
                            name = groupNameDictionary[group];
                        }

                        sUc = new UserControlFpsX(_readObj.ReadGroupSeperateParameters[group], name) { Height = 650, Width = 290, Margin = new Thickness(0, 0, 0, 0) };
                        Fps_WrapPanel.Children.Add((UIElement)sUc);
                        _ControlGroupDictionary.Add(group, sUc);
                    }
                });
        }

        private void EcuFpsView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Pauses the view without detaching handlers; the next TabGotFocusObserver call
            // restarts the cycle.
            focusLost = true;
            tmrUpdate.IsEnabled = false;
        }

        private void _facade_ReadEcuCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (focusLost)
            {
                return;
            }

            // Signalled before the error and cancel checks, so a waiting GetErrors moves on to
            // ReadFps even when this read failed or was cancelled.
            if ((e.MemoryData != null) && (e.MemoryData.Length > 0) && (e.MemoryData[0].FileName.Equals("EcuInfo.xml")))
            {
                m4Slow.Set();
            }
            // The early returns for an offline device or data from another file leave the timer
            // off until something else re-enables it.
            if ((e.Error == null) && (!e.GetCancelToken.IsCancellationRequested))
            {
                if (_access.DeviceState != CommunicationState.Online)
                {
                    return;
                }

                if ((e.MemoryData != null) && (!e.MemoryData[0].FileName.Equals("EcuInfo.xml")))
                {
                    return;
                }

                if (e.MemoryData != null)
                {
                    foreach (var MemObj in e.MemoryData)
                    {
                        if (MemObj != null)
                        {
                            if (_ControlGroupDictionary.ContainsKey(MemObj.Group))
                            {
                                // Invoke runs each update on the UI thread and waits for it, so
                                // the header holds the new software number and version before the
                                // version check below reads them.
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    _ControlGroupDictionary[MemObj.Group].UpdateSubSubControls(MemObj, e.GetCancelToken);
                                }));
                            }
                        }
                    }
                }

                // Protocols at or below NOT_RACEABS only check the diagnostic file here; their
                // ReadFps was already requested by GetErrors.
                if (_access.GetConnectedProtocol <= RaceAbs_Protocol.NOT_RACEABS)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        CheckFpsFileVersion();
                    }));
                }
                else
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        CheckUdsFpsFileVersion();
                    }));

                    mylog.Info("Reading ICC: Has focus -->" + focusLost.ToString(), nameof(_facade_ReadEcuCompleted), 551);
                    // Clears any earlier ICC signal, then blocks the thread that raised this event
                    // for up to 5 seconds until _facade_ReadFpsCompleted reports the ICC result;
                    // ReadFps is sent after a timeout as well.
                    iccReset.Reset();
                    _access.ExecuteGenericRequests("Read_MemorybyAddress", "Read_MemorybyAddress_ICC_Completed", _readGrouping["ReadIc"].ToArray(), TokenSrc(), _facade.ECUSessionType);
                    mylog.Trace("Is main thread" + (SynchronizationContext.Current != null).ToString(), nameof(_facade_ReadEcuCompleted), 559);
                    if (!iccReset.WaitOne(5000))
                    {
                        mylog.Error("icc did not complete in time",nameof(_facade_ReadEcuCompleted),562);
                    }
                    mylog.Info("Reading UDS error memory: " + focusLost.ToString(), nameof(_facade_ReadEcuCompleted), 565);
                    _access.ReadFps(_readGrouping["ReadFps"].ToArray(), TokenSrc(), _facade.ECUSessionType);
                }
            }
            else
            {
                mylog.Error("read ecu error : ", e.Error, nameof(_facade_ReadEcuCompleted));
            }
            // Also reached on error or cancellation, so polling resumes after a failed read.
            tmrUpdate.IsEnabled = true;
        }

        private void CheckUdsFpsFileVersion()
        {
            // With no software number from the ECU or no loaded error file version there is
            // nothing to compare, and the header is left as it was.
            if ((EcuInfo_Head.ControlDictionary["meaSoftwareNumber"].GetParameterValue == null) || (EcuInfo_Head.ControlDictionary["meaSoftwareNumber"].GetParameterValue.Equals(string.Empty)) || (_access.GetUdsTkWinxErrors == null) || (_access.GetUdsTkWinxErrors.Version == null))
            {
                return;
            }

            // The file version is first dotted into pairs, then the regex keeps everything from
            // the first "dd." on: "X1.23.45" yields "23.45".
            var filever = ConvertTkVersiontoMachineVersion(_access.GetUdsTkWinxErrors.Version);
            string fileVersion = string.Empty;
            Match match = Regex.Match(filever, @"\d\d\..*");
            // get substring after software number
            if (match.Success)
            {
                fileVersion = match.Value;
            }

            Label labelName;
            string softWareVersion = EcuInfo_Head.ControlDictionary["meaSoftwareVersion"].GetParameterValue;

            // Both sides are padded to 17 characters with the tail of defaultVersion so that a
            // shorter value compares equal to its zero-filled form; longer values are compared as
            // they are.
            if (EcuInfo_Head.ControlDictionary["meaSoftwareVersion"].GetParameterValue.Length < maxVersion)
            {
                softWareVersion += defaultVersion.Substring(EcuInfo_Head.ControlDictionary["meaSoftwareVersion"].GetParameterValue.Length);
            }
            if (fileVersion.Length < maxVersion)
            {
                fileVersion += defaultVersion.Substring(fileVersion.Length);
            }

            // The first two characters of the padded software version are read as a number, e.g.
            // "12.34.00.00.00.00" gives 12; non-digits there make Convert.ToInt32 throw out of
            // this method. This method only ever sets the flag to true, never to false.
            if (Convert.ToInt32(softWareVersion.Substring(0,2)) >= _access.GetBuildInfoStartIndex)
            {
                _access.BuildInfoRequired = true;
            }
            // A match needs both the software number equal to the file's BB and the padded
            // versions equal.
            if ((EcuInfo_Head.ControlDictionary["meaSoftwareNumber"].GetParameterValue == _access.GetUdsTkWinxErrors.BB)
                && (softWareVersion == fileVersion))
            {
                labelName = new Label
                {
                    Content = string.Format("Diagnostic errors file ({0}/v{1})", _access.GetUdsTkWinxErrors.BB, fileVersion),
                    Background = Brushes.Transparent
                };
            }
            else
            {
                labelName = new Label
                {
                    Content = "Attention not all fault entries are translated in text format. Please choose the correct diagnostic errors file \r\n for the software. For more information please look into latest ABS/EBS manual. "
                                             + "Diagnostic Error File (V" + _access.GetUdsTkWinxErrors.BB
                                             + "/" + fileVersion + ")",
                    Background = Brushes.Goldenrod
                };
                // The prompt needs the counter above 1 (the third check since it last restarted), no
                // earlier prompt, no file opened by the user, and a version without "T".
                if ((versionCheckCount > 1) && (!_donotAskAgain) && (!_access.UserFpsOpened) && (!EcuInfo_Head.ControlDictionary["meaSoftwareVersion"].GetParameterValue.Contains("T")))
                {
                    try
                    {
                        _donotAskAgain = true;
                        MessageBox.Show(labelName.Content.ToString(), "Choose diagnosis error description file", MessageBoxButton.OK, MessageBoxImage.Warning);
                        var ofd = new OpenFileDialog();
                        // A null directory throws InvalidOperationException, which the catch below
                        // logs; the method then still sets the warning header and increments the
                        // counter.
                        ofd.InitialDirectory = Path.GetDirectoryName(_access.GetDiagFilePath.GetCorrectFullPath()) ?? throw new InvalidOperationException();
                        ofd.FileName = Path.GetFileName(_access.GetDiagFilePath);
                        ofd.Multiselect = false;
                        ofd.Filter = "XML files (*.xml)|*.xml|All Files|*.*";
                        ofd.DefaultExt = "xml";
                        if (ofd.ShowDialog() != true)
                        {
                            _donotAskAgain = true;
                            // On cancel the header stays as it was and the counter is not incremented.
                            return;
                        }

                        // After loading, the counter goes to 0 and then to 1 below, so the warning
                        // header stays until a later check compares against the new file.
                        _access.ReadTkWinxErrors(ofd.FileName);
                        versionCheckCount = 0;
                    }
                    catch (Exception ex)
                    {
                        mylog.Error(ex.Message, ex, nameof(CheckUdsFpsFileVersion));
                    }
                }
            }

            Title_Group.Header = labelName;

            versionCheckCount++;
        }

        /// <summary>
        /// Inserts a dot after every second character except the last: "012345" gives "01.23.45",
        /// and an odd-length "12345" gives "12.34.5".
        /// </summary>
        private string ConvertTkVersiontoMachineVersion(string val)
        {
            StringBuilder strb = new StringBuilder(val);
            StringBuilder machineVersion = new StringBuilder();
            val = strb.ToString();
            for (int i = 0; i < val.Length; i++)
            {
                if ((i + 1) % 2 != 0 || (i + 1) == val.Length)
                    machineVersion.AppendFormat("{0}", val[i]);
                else
                    machineVersion.AppendFormat("{0}.", val[i]);
            }
            return machineVersion.ToString();
        }

        private void _facade_ReadFpsCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (focusLost)
            {
                return;
            }

            if (e.Error == null)
            {
                // The whole batch is skipped unless its first object comes from EcuInfo.xml; a
                // null or empty MemoryData with no error would fail on this index.
                if (!e.MemoryData[0].FileName.Equals("EcuInfo.xml"))
                {
                    return;
                }

                foreach (var MemObj in e.MemoryData)
                {
                    if (MemObj != null)
                    {
                        if (_ControlGroupDictionary.ContainsKey(MemObj.Group))
                        {
                            // A common ReadIcc object releases the 5-second wait in
                            // _facade_ReadEcuCompleted before its values are shown.
                            if (MemObj.Group.Equals("Common")
                                && MemObj.Type.Equals("ReadIcc"))
                            {
                                mylog.Trace("Read ICC completed successfully", nameof(_facade_ReadFpsCompleted), 724);
                                iccReset.Set();
                            }
                            Dispatcher.Invoke(new Action(() =>
                            {
                                _ControlGroupDictionary[MemObj.Group].UpdateSubSubControls(MemObj, e.GetCancelToken);
                            }));
                        }

                        // Every common object, ReadIcc or not, pushes its converted
                        // meaIgnitionCycleCounter into MainICC of each FPS control, so it must
                        // carry that segment and lookup entry.
                        if (MemObj.Group.Equals("Common"))
                        {
                            _ControlGroupDictionary.Keys.ToList().ForEach(key =>
                                {
                                    if (!key.Equals("Common"))
                                    {
                                        UserControlFpsX userCtrlFps = _ControlGroupDictionary[key] as UserControlFpsX;
                                        ArraySegment<byte> mVal = MemObj.DataSegments["meaIgnitionCycleCounter"];
                                        userCtrlFps.MainICC = MemObj.SubLookup["meaIgnitionCycleCounter"].
                                            AbsConverter.EcuToUser(ref mVal);
                                    }
                                });
                        }
                    }
                }
                mylog.Status("FPS Error information loaded successfully", nameof(_facade_ReadFpsCompleted), 754);
            }
            else
            {
                mylog.Error("read diagnostic error : ", e.Error, nameof(_facade_ReadFpsCompleted), 758);
            }
        }

        private void CheckFpsFileVersion()
        {
            // Uses _access.Fps directly rather than the UDS error file, and compares its
            // SoftwareVersion without dotting it first.
            mylog.Info("diag file path" + _access.GetDiagFilePath.GetCorrectFullPath(), nameof(CheckFpsFileVersion), 764);

            // Unlike the UDS check, missing data shows a message box on each call and sets
            // _donotAskAgain, which suppresses the later file-choice dialog.
            if ((EcuInfo_Head.ControlDictionary["meaSoftwareNumber"].GetParameterValue == null) || (EcuInfo_Head.ControlDictionary["meaSoftwareNumber"].GetParameterValue.Equals(string.Empty)) || (_access.Fps == null) || (_access.Fps.SoftwareVersion == null))
            {
                _donotAskAgain = true;
                MessageBox.Show("The Diagnosis error file is not linked, choose the file manually!!!", "Choose diagnosis error description file", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string fileVersion = string.Empty;
            string softWareVersion = EcuInfo_Head.ControlDictionary["meaSoftwareVersion"].GetParameterValue;
            Match match = Regex.Match(_access.Fps.SoftwareVersion, @"\d\d\..*");
            // get substring after software number
            if (match.Success)
            {
                fileVersion = match.Value;
            }

            if (EcuInfo_Head.ControlDictionary["meaSoftwareVersion"].GetParameterValue.Length < maxVersion)
            {
                softWareVersion += defaultVersion.Substring(EcuInfo_Head.ControlDictionary["meaSoftwareVersion"].GetParameterValue.Length);
            }
            if (fileVersion.Length < maxVersion)
            {
                fileVersion += defaultVersion.Substring(fileVersion.Length);
            }
            Label labelName;
            if ((EcuInfo_Head.ControlDictionary["meaSoftwareNumber"].GetParameterValue == _access.Fps.SoftwareNumber)
                && (softWareVersion == fileVersion))
            {
                labelName = new Label
                {
                    Content = string.Format("Diagnostic error file ({0}/v{1})", _access.Fps.SoftwareNumber, fileVersion),
                    Background = Brushes.Transparent
                };
            }
            else
            {
                labelName = new Label
                {
                    Content = "Attention not all fault entries are translated in text format. Please choose the correct diagnostic error file \r\n for the software. For more information please look into latest ABS manual. "
                                             + "Diagnostic Error File (V" + _access.Fps.SoftwareNumber
                                             + "/" + fileVersion + ")",
                    Background = Brushes.Goldenrod
                };
                // Same gate as in CheckUdsFpsFileVersion; here the dialog offers only .fps files,
                // and errors from it are not caught in this method.
                if ((versionCheckCount > 1) && (!_donotAskAgain) && (!_access.UserFpsOpened) && (!EcuInfo_Head.ControlDictionary["meaSoftwareVersion"].GetParameterValue.Contains("T")))
                {
                    _donotAskAgain = true;
                    MessageBox.Show(labelName.Content.ToString(), "Choose diagnosis error description file", MessageBoxButton.OK, MessageBoxImage.Warning);
                    var ofd = new OpenFileDialog();
                    ofd.InitialDirectory = Path.GetDirectoryName(_access.GetDiagFilePath.GetCorrectFullPath());
                    ofd.FileName = Path.GetFileName(_access.GetDiagFilePath);
                    ofd.Multiselect = false;
                    ofd.Filter = "FPS files (*.fps)|*.fps";
                    ofd.DefaultExt = "fps";
                    if (ofd.ShowDialog() != true)
                    {
                        _donotAskAgain = true;
                        return;
                    }

                    _access.readFpsFile(ofd.FileName);
                    versionCheckCount = 0;
                }
            }

            Title_Group.Header = labelName;
            versionCheckCount++;
        }

        /// <summary>
        ///     Updates the observer.
        /// </summary>
        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
            // Does nothing while the page is not focused; otherwise it cancels pending calls,
            // restarts the cycle for protocols above NOT_RACEABS and resumes polling.
            if (!focusLost)
            {
                DisposeToken("eps view disposing before update observer");
                if (_access.GetConnectedProtocol > RaceAbs_Protocol.NOT_RACEABS)
                {
                    GetErrors();
                }
                tmrUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        ///     Tabs the got focus observer.
        /// </summary>
        /// <param name="e">
        ///     The <see cref="KeyboardFocusChangedEventArgs" /> instance containing the event
        ///     data.
        /// </param>
        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
            // Acts only on the change from unfocused to focused; focusLost is cleared before
            // GetErrors because GetErrors and the handlers check it.
            if (focusLost)
            {
                focusLost = false;
                DisposeToken("Dispose on ecufps got focus");
                mylog.Debug("Error page got focus", nameof(TabGotFocusObserver));
                // Passes false to both SetRibbonStatus and SetTerminalStatus while this page is
                // active.
                _access.SetRibbonStatus(false);
                _access.SetTerminalStatus(false);
                GetErrors();
                tmrUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        ///     Menus the save click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void MenuItem_SaveClick(object sender, RoutedEventArgs e)
        {
            // Saves under GetNewName, i.e. "EcuInfo".
            MenuItem_SaveClick(GetNewName);
        }

        private void MenuItem_RTAClick(object sender, RoutedEventArgs e)
        {
            // Stops polling and writes the WriteRTAReset group with the current UTC time and user
            // name; _facade_WriteParameterCompleted confirms an RTAReset write and re-reads.
            tmrUpdate.IsEnabled = false;
            _access.WriteParameter(_readObj.ReadSeperateParameters["WriteRTAReset"].ToArray(), null, DateTime.UtcNow, DateTime.UtcNow, Environment.UserName, Environment.UserName,TokenSrc(),_facade.WriteSessionType);
        }


        /// <summary>
        ///     Updates the user level.
        /// </summary>
        /// <param name="level">The level.</param>
        public void UpdateUserLevel(UserLevel level)
        {
        }

        public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            try
            {
                // The update is only queued with BeginInvoke, so the method returns true before it
                // runs, and exceptions thrown inside the queued action do not reach this catch.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var label = new Label { Content = "Diagnostic Error", Foreground = Brushes.Black };
                    Title_Group.Header = label;
                    // Offline data is looked up under the name mapped from "EcuInfo"; each group
                    // control receives the whole list and takes from it what it needs.
                    if (!uplist.ContainsKey(_access.GetNameMap[_newName]))
                    {
                        return;
                    }
                    List<MemoryObj> list = uplist[_access.GetNameMap[_newName]];
                    _ControlGroupDictionary.Values.ToList().ForEach(x =>
                    {
                        x.UpdateValue(list);
                    });
                }));
            }
            catch (Exception ex)
            {
                mylog.Error(ex.Message, ex, nameof(UpdateOfflineUpdater));
                return false;
            }

            return true;
        }

        public void DumpMetatData()
        {
            // Runs only when a build name is known; BuildDate is overwritten with the current
            // local time in the current culture's format.
            if (!string.IsNullOrEmpty(_access.BuildName))
            {
                var paramlist = new List<RaceAbsLogic.AbsAccess.Parameter>();
                var dt = DateTime.Now;
                _access.BuildDate = dt.ToString(CultureInfo.CurrentCulture);

                foreach (var obj in _readObj.ReadSeperateParameters["ReadParameter0"])
                {
                    var par = new RaceAbsLogic.AbsAccess.Parameter
                    {
                        Name = obj.ParameterName,
                        Text = string.Empty,
                        Namespace = _newName,
                        Value = string.Empty
                    };
                    // Only the listed build parameters get values; any other parameter in
                    // ReadParameter0 is sent with an empty value.
                    switch (obj.ParameterName)
                    {
                        case "meaBuildName":
                            par.Value = _access.BuildName;
                            break;
                        case "meaBuildYear":
                            // Keeps the last two digits of the four-digit year.
                            par.Value = (dt.Year).ToString().Substring(2, 2);
                            break;
                        case "meaBuildDate":
                            // The build date is sent as UTC ticks rather than as formatted text.
                            par.Value = dt.ToUniversalTime().Ticks.ToString();
                            break;
                        case "meaBuildDay":
                            par.Value = (dt.Day).ToString();
                            break;
                        case "meaBuildHour":
                            par.Value = (dt.Hour).ToString();
                            break;
                        case "meaBuildMin":
                            par.Value = (dt.Minute).ToString();
                            break;
                        case "meaBuildSec":
                            par.Value = (dt.Second).ToString();
                            break;
                        case "meaBuildMonth":
                            par.Value = (dt.Month).ToString();
                            break;
                        case "meaBuildCanActive":
                            par.Value = _access.BuildCanActive;
                            break;
                    }
                    paramlist.Add(par);
                }
                _access.DumpMetaData(paramlist);
            }
        }

        private void MenuItem_EcuResetClick(object sender, RoutedEventArgs e)
        {
            // Cancels pending calls and stops polling before the reset; the
            // "ECUSoftReset_ECU_Completed" result is handled in _facade_GenericRequestCompleted,
            // which reports it and restarts the read cycle.
            DisposeToken(string.Empty);
            tmrUpdate.IsEnabled = false;
            PerformanceUtils.DoAsync(() =>
                {
                    _access.ExecuteGenericRequests("ECUSoftReset",
                        "ECUSoftReset_ECU_Completed",
                        new[] { _readObj.ReadParameters["SoftReset"] }, TokenSrc(), _facade.ReadECUSessionType);
                });
        }
    }
}
