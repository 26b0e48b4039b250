/*
 * Hosts one page of ABS parameter controls and moves their values between XML or DCM files, the UI
 * and the device through the singleton AbsAccessManager. On import, a file is deserialized,
 * checked against the connected protocol, filtered by value validity and user level by
 * CheckandWrite, shown in the sub controls, then written to the device with write and modified
 * dates. Export walks GetControlDictionary and writes each control's value as XML or DCM text.
 * Derived pages supply the control and memory dictionaries and can override the hooks. A single
 * lazily created CancellationTokenSource is shared by every write started here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using RaceAbsLogging;
using System.Xml.XPath;
using RaceAbsViewMvvm.Helpers;
using RaceAbsViewMvvm.Interface;
using RaceAbsModel.Utils;
using RaceAbsLogic.Interfaces;
using Microsoft.Win32;
using RaceAbsViewMvvm.Properties;
using Settings = RaceAbsViewMvvm.Properties.Settings;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Response;


namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Base user control.
    /// </summary>
    public partial class BaseUserControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared singleton through which all device access, paths, user level and deserialization
        /// go.
        /// </summary>
        private AbsAccessManager _access;
        private Logger mylog = Logger.GetLogger();

        /// <summary>
        /// Last deserialized import; CheckandWrite looks up existing parameters in it and takes the
        /// returned modified date and user from it.
        /// </summary>
        public DeserializedObj deserializedObj;
        /// <summary>
        /// Raised by RaiseReadcomplete with true on a successful read, false otherwise.
        /// </summary>
        public event EventHandler<bool> ReadDataLoaded;

        /// <summary>
        /// Backing value for PageTabName; set elsewhere.
        /// </summary>
        protected string _fileNameWithoutExt;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseUserControl"/> class.
        /// </summary>
        public BaseUserControl()
        {
            // All instances share one manager, so state such as paths and device state is common
            // to every page.
            _access = AbsAccessManager.Instance();
        }

        protected void DisposeToken(string message = "")
        {
            // Cancels the current token source and forgets it, so the next TokenSrc call hands out
            // a fresh, uncancelled source.
            mylog.Error("Baseusercontrol --> Canceling Token on  --> " + message);
            TokenSrc()?.Cancel();
            tokenSrc = null;
        }

        protected CancellationTokenSource TokenSrc()
        {
            try
            {
                // A source is reused until it is cancelled; after cancellation a new one is made
                // so that new writes are not cancelled at once.
                if (tokenSrc == null || tokenSrc.IsCancellationRequested)
                    tokenSrc = new CancellationTokenSource();
                // Reading Token throws if the source was disposed; the catch then replaces it with
                // a new source instead of failing the caller.
                var tokenValue = tokenSrc.Token;
                return tokenSrc;
            }
            catch (Exception e)
            {
                tokenSrc = new CancellationTokenSource();
                mylog.Error("Error accessing token so new token to exe tasks", e);
                return tokenSrc;
            }
        }

        public void RaiseReadcomplete(bool result)
        {
            // Subscribers are told first; the whole write object is only refreshed in the manager
            // when the read succeeded.
            ReadDataLoaded?.Invoke(this, result);
            if (GetWholeWriteObj != null && result)
            {
                _access.UpdateWholeMemObject(GetNameSpace, GetWholeWriteObj);
            }
        }

        public void ResetProperties()
        {
            // Resets each sub control; with the base empty dictionary this does nothing.
            GetControlDictionary.Values.ToList().ForEach(subControl => subControl.ResetProperties());
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            // Copied to a local so a handler removed on another thread between the check and the
            // call cannot cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
        #region Bindings

        /// <summary>
        /// Tab caption is the page's file name without extension.
        /// </summary>
        public string PageTabName => _fileNameWithoutExt;

        /// <summary>
        /// Shared by WriteParameters and UpdateOfflineXml; only created or replaced through
        /// TokenSrc.
        /// </summary>
        private CancellationTokenSource tokenSrc;

        private bool changeUserLevel;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies on every set, even when the value does not change.
        /// </summary>
        public bool IsUserAllowed
        {
            get
            {
                return changeUserLevel;
            }
            set
            {
                changeUserLevel = value;
                RaisePropertyChanged("IsUserAllowed");
            }
        }
        #endregion



        // Check for valid import whether the input file is valid for device selected.
        // get a list of valid parameters to write
        // make a confirm window to show the parameters and ask for input validation
        public virtual MemoryListHelper CheckandWrite(DeserializedObj desObj)
        {
            // Errors anywhere in the check are logged and shown, and null is returned, so callers
            // treat null as "write nothing".
            try
            {
                if (desObj == null)
                {
                    return null;
                }
                mylog.Info("checking and writing deserialized objects" + desObj?.ToString());
                // A file with no protocol is accepted only when the connected protocol is KWP; a
                // file with a protocol must match the connected protocol text exactly, e.g. "UDS"
                // against a KWP device is rejected.
                if (
                        desObj.Protocol == null && !_access.GetConnectedProtocol.ToString().Equals("KWP")
                        || desObj.Protocol != null && !desObj.Protocol.Equals(_access.GetConnectedProtocol.ToString())
                    )
                {
                    System.Windows.MessageBox.Show(
                        "The File is not valid for the selected Abs device type. Import "
                            + desObj.PageName + " aborted!!!",
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Hand
                    );
                    return null;
                }

                // Holds the control, the matching entry of the stored import (may be null) and the
                // imported parameter, for values that failed validation.
                var invalidImportList = new List<Tuple<ISubUserControl, Parameter, Parameter>>();

                //new import list which has passed the user level validation
                var writeList = new List<MemoryObj>();
                var faults = new StringBuilder();
                // Names not present in GetControlDictionary are ignored; valid values equal to the
                // current control value, or above the user's level while online, are skipped too.
                desObj.DeserializedList.ForEach(obj =>
                {
                    // Looks in the stored import, not in desObj, for an entry to keep in step with
                    // the new value.
                    var param = deserializedObj.DeserializedList.Find(x => x.Name.Equals(obj.Name));
                    if (GetControlDictionary.ContainsKey(obj.Name))
                    {
                        if (GetControlDictionary[obj.Name].IsValueValid(obj.Value) && GetControlDictionary[obj.Name].VersionAllowed)
                        {
                            // Writing is allowed when the user level, as an integer, is at least
                            // the control's access level, or when the device is offline regardless
                            // of level.
                            if (!GetControlDictionary[obj.Name].GetParameterValue.Equals(obj.Value) && ((int)_access.GetUserLevel >= (int)GetControlDictionary[obj.Name].GetAccessLevel || _access.DeviceState == CommunicationState.Offline))
                            {
                                // update output object
                                if (null != deserializedObj && !deserializedObj.Equals(desObj))
                                {
                                    // The stored import is only updated when it is a different
                                    // object from desObj; when they are the same the imported
                                    // value is already in it.
                                    if (param != null)
                                    {
                                        param.Value = obj.Value;
                                    }
                                    else
                                    {
                                        deserializedObj.DeserializedList.Add(new Parameter() { Name = obj.Name, Value = obj.Value });
                                    }
                                }
                                // The memory object for this name is changed in place and queued,
                                // so the name must also exist in GetMemoryObjDictionary.
                                GetMemoryObjDictionary[obj.Name].ValueStr = obj.Value;
                                writeList.Add(GetMemoryObjDictionary[obj.Name]);
                                return;
                            }
                        }
                        else
                        {
                            // Values that fail IsValueValid or come from a disallowed version are
                            // listed by name for the confirmation box.
                            faults.Append(obj.Name + "\n");

                            invalidImportList.Add(Tuple.Create(GetControlDictionary[obj.Name], param, obj));
                        }
                    }
                });

                // If the user answers No, nothing is written, including the valid parameters
                // already queued.
                if (faults.Length > 0) // if atleast one invalid parameter found confirm with user
                {
                    if (MessageBox.Show(RaceAbsViewMvvm.Properties.Resources.InvalidImport + "\n" + faults.ToString(), GetNewName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                    {
                        return null;
                    }
                }

                try
                {
                    // After confirmation each rejected value is replaced by the control's
                    // GetValidValue result and queued under the same user-level or offline rule.
                    invalidImportList.ForEach(tups =>
                    {
                        if (!tups.Item1.GetParameterValue.Equals(tups.Item2.Value))
                        {
                            if ((int)_access.GetUserLevel >= (int)tups.Item1.GetAccessLevel || _access.DeviceState == CommunicationState.Offline)
                            {
                                if (null != deserializedObj && !deserializedObj.Equals(desObj))
                                {
                                    if (tups.Item2 != null)
                                    {
                                        tups.Item2.Value = tups.Item1.GetValidValue(tups.Item3.Value);
                                    }
                                    else
                                    {
                                        deserializedObj.DeserializedList.Add(new Parameter() { Name = tups.Item3.Name, Value = tups.Item1.GetValidValue(tups.Item3.Value) });
                                    }
                                }
                                GetMemoryObjDictionary[tups.Item3.Name].ValueStr = tups.Item1.GetValidValue(tups.Item3.Value);
                                writeList.Add(GetMemoryObjDictionary[tups.Item3.Name]);
                            }
                        }
                    });

                }
                catch (Exception e)
                {
                    // An exception while correcting rejected values aborts the whole import.
                    MessageBox.Show(e.Message, "Invalid import file",MessageBoxButton.OK, MessageBoxImage.Hand);
                    return null;
                }

                // Dates and user come from the stored import, not from desObj.
                return new MemoryListHelper()
                {
                    MemList = writeList,
                    ModifiedDate = deserializedObj.ModifiedDate,
                    ModifiedUser = deserializedObj.ModifiedUser
                };
            }
            catch(Exception e)
            {
                mylog.Error(e.Message, e);
                MessageBox.Show("Error: Write operation failed. check the parameters manually" + e.Message);
                return null;
            }
        }

        protected void GetDumpData()
        {
            // Hands the current UI values, tagged with this page's namespace, to the manager for
            // metadata dumping.
            _access.DumpMetaData(CollectUIParameters());
        }

        protected List<Parameter> CollectUIParameters()
        {
            var tempList = new List<Parameter>();

            // Dispatcher.Invoke runs the loop on the UI thread and blocks until it ends, so
            // tempList is complete before it is returned even when called from a worker thread.
            this.Dispatcher.Invoke(() =>
            {
                foreach (var subCont in GetControlDictionary.Values)
                {
                    // Controls that give no parameter object are logged and left out of the list.
                    var param = subCont.GetParameterObject;
                    if (param != null)
                    {
                        param.Namespace = GetNameSpace;
                        tempList.Add(param);
                    }
                    else
                    {
                        mylog.Info(subCont.GetParameterName + " returned empty parameter for meta dumping");
                    }
                }
            });
            return tempList;
        }


        /// <summary>
        /// To import a readfrommemory of valid Xml formatted input file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="oldName"></param>
        public void MenuItem_OpenClick(string fileName, string oldName)
        {
            // The dialog opens in the last XML folder; the folder is remembered again in the
            // finally block whether the import succeeds or fails.
            var dlg = new OpenFileDialog();
            dlg.InitialDirectory = PathExtensions.GetCorrectFullPath(_access.GetAbsXMLPath);
            mylog.Info("Importing xml file " + fileName, "MenuItem_OpenClick", 269);
            dlg.FileName = fileName;
            dlg.Multiselect = false;
            dlg.Filter = "XML files (*.xml)|*.xml";
            dlg.DefaultExt = "xml";

            if (dlg.ShowDialog().GetValueOrDefault())
            {
                // Opened for reading only, sharing it with a program that has it open, so a
                // read-only file or one open elsewhere can be imported.
                var stream = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var xmlTextReader = new XmlTextReader(stream);
                // With no resolver, external entities and DTDs referenced by the file are not
                // fetched.
                xmlTextReader.XmlResolver = null;

                mylog.Status("Opening " + dlg.FileName + "  file", "MenuItem_OpenClick", 279);
                try
                {
                    var xPathDoc = new XPathDocument(xmlTextReader);
                    // oldName and GetNewName are passed so the manager can map the file's section
                    // name to this page; null means the file does not fit this device.
                    deserializedObj = _access.DeserializeXml(xPathDoc, oldName, GetNewName);

                    if (null == deserializedObj)
                    {
                        System.Windows.MessageBox.Show(
                            dlg.FileName
                                + " File is not valid for the selected Abs device type. Import aborted!!!",
                            "Error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Hand
                        );
                        return;
                    }

                    // A null result means the import was cancelled or rejected; messages were
                    // already shown by CheckandWrite.
                    var res = CheckandWrite(deserializedObj);
                    if (res == null) return;
                    var writeParams = res.MemList;
                    if (writeParams == null) return;
                    foreach (MemoryObj mem in writeParams)
                    {
                        // The UI is updated before writing, so displayed values change even if the
                        // device write later fails.
                        GetControlDictionary[mem.ParameterName].UpdateValueString(mem.ValueStr);
                    }

                    if (_access.DeviceState == CommunicationState.Offline)
                    {
                        // Offline, the security fields show the local time and Windows user as
                        // write data and the file's modified date converted to local time.
                        UpdateSecurityControlsOfffline(DateTime.Now,
                            Environment.UserName,
                            res.ModifiedDate.ToLocalTime(),
                            res.ModifiedUser
                        );
                    }
                    if (writeParams.Count > 0)
                    {
                        // The write date is UTC; the modified date is passed as it came from the
                        // file.
                        WriteParameters(writeParams.ToArray(), DateTime.UtcNow, res.ModifiedDate, Environment.UserName, res.ModifiedUser);
                    }
                    else
                        MessageBox.Show(dlg.FileName + " does not contain any new parameters, Import process is completed!!!",
                            "No New Parameters Found",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );

                    mylog.Status("Import process is executed", "MenuItem_OpenClick", 325);
                    // The serialization folder setting is only updated on a successful import.
                    Settings.Default.SerializationPath = Path.GetDirectoryName(dlg.FileName);

                }

                catch (Exception ex)
                {
                    // The user is told that the import failed, so the values shown are checked
                    // against the unit. The finally block still remembers the folder.
                    mylog.Error(ex.Message, ex);
                    MessageBox.Show("Error: Import failed. check the parameters manually " + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand
                    );
                }
                finally
                {
                    // The reader is closed on every path.
                    xmlTextReader.Close();
                    // Always remembers the chosen folder, even after a failed import.
                    _access.GetAbsXMLPath = Path.GetDirectoryName(dlg.FileName);
                }
            }
        }

        /// <summary>
        /// Each of the four security fields is updated only when this page has a control with that
        /// exact name; dates use the current culture format.
        /// </summary>
        public void UpdateSecurityControlsOfffline(DateTime write_date, string write_User, DateTime modified_date, string modified_user)
        {
            // A new empty MemoryObj is passed because these fields are only refreshed in the view,
            // not taken from device data.
            if (GetControlDictionary.ContainsKey("Write_Date"))
                GetControlDictionary["Write_Date"].UpdateOfflineValueString(
                    write_date.ToString(CultureInfo.CurrentCulture),new MemoryObj()
                );
            if (GetControlDictionary.ContainsKey("Write_User"))
                GetControlDictionary["Write_User"].UpdateOfflineValueString(write_User, new MemoryObj());
            if (GetControlDictionary.ContainsKey("Modified_Date"))
                GetControlDictionary["Modified_Date"].UpdateOfflineValueString(
                    modified_date.ToString(CultureInfo.CurrentCulture), new MemoryObj()
                );
            if (GetControlDictionary.ContainsKey("Modified_User"))
                GetControlDictionary["Modified_User"].UpdateOfflineValueString(modified_user, new MemoryObj());
        }

        protected virtual void WriteParameters(MemoryObj[] memoryObj, DateTime writeDate, DateTime modifiedDate, string userWrite, string userModified)
        {
            
            // Uses the shared token, so DisposeToken cancels this write; the session type comes
            // from the connected protocol facade.
            _access.WriteParameter(memoryObj.ToArray(), GetWholeWriteObj, writeDate, modifiedDate, userWrite, userModified,
                TokenSrc(),_access.GetConnectedProtocolFacade().WriteSessionType, true);
        }

        public void MenuItem_SaveClick_Dcm(string fileName, string savetype = "normal")
        {
            // Opens in the last DCM folder.
            var dlg = new SaveFileDialog();
            dlg.InitialDirectory = PathExtensions.GetCorrectFullPath(_access.GetAbsFilePath);
            // An EBD save proposes the name with a suffix, e.g. "Application" becomes
            // "Application_ebd".
            dlg.FileName = (savetype.Equals("ebd", StringComparison.OrdinalIgnoreCase)) ? fileName + "_" + savetype : fileName;
            dlg.Filter = "DCM files (*.dcm)|*.dcm";
            dlg.DefaultExt = "dcm";

            if (dlg.ShowDialog().GetValueOrDefault())
            {
                mylog.Status("Saving " + fileName + " to DCM file", "MenuItem_SaveClick_Dcm", 373);
                // FileMode.Create overwrites an existing file of the same name.
                FileStream stream = new FileStream(dlg.FileName, FileMode.Create);
                StreamWriter writer = new StreamWriter(stream, Encoding.UTF8);
                try
                {
                    // Writer and stream are closed even if serialization throws.
                    SerializeDCMData(writer, savetype);
                }
                finally
                {
                    writer.Close();
                    stream.Close();
                }
            }
            // After a normal save of a page named with "Application", a second dialog saves the
            // EBD group when the device supports it; this happens even if the first dialog was
            // cancelled, and the recursive call stops because its savetype is "ebd".
            if (fileName.Contains("Application") && _access.IsEbdSupported && savetype.Equals("normal", StringComparison.OrdinalIgnoreCase))
            {
                MenuItem_SaveClick_Dcm(fileName, "ebd");
            }
        }

        public void UpdateOfflineXml(List<MemoryObj> objs, DateTime writeDate, DateTime modifiedDate, string writeUser, string userDownload)
        {
            // A null or empty list does nothing, not even a write.
            if (objs != null && objs.Count > 0)
            {
                foreach (MemoryObj item in objs)
                {
                    // dates are received from the target devices as UTC hence needs conversion before updating it in the view.
                    if (item.Type.Equals("ReadSecuredParameter") && item.ParameterName.Contains("Date"))
                    {
                        // Indexing throws if a parameter name has no control on this page.
                        var control = GetControlDictionary[item.ParameterName];
                        var dateval = DateTimeUtils.ParseAndGiveDateTime(item.ValueStr);
                        dateval = dateval.ToLocalTime();
                        control.UpdateValueString(dateval.ToString(CultureInfo.CurrentCulture));
                    }
                    else
                    {
                        GetControlDictionary[item.ParameterName].UpdateValueString(item.ValueStr);
                    }
                }
                if (_access.DeviceState == CommunicationState.Offline)
                {
                    UpdateSecurityControlsOfffline(writeDate, writeUser, modifiedDate, userDownload);
                }
                // Dates are converted back to UTC for the write, which uses the shared token.
                _access.WriteParameter(objs.ToArray(), GetWholeWriteObj, writeDate.ToUniversalTime(), modifiedDate.ToUniversalTime(),
                    writeUser, userDownload, TokenSrc(), _access.GetConnectedProtocolFacade().WriteSessionType, true);
            }
        }
        /// <summary>
        /// To export the readfrommemory file to Xml format
        /// </summary>
        /// <param name="fileName"></param>
        public void MenuItem_SaveClick(string fileName)
        {
            var dlg = new SaveFileDialog();
            // Opens in the last XML folder.
            dlg.InitialDirectory = PathExtensions.GetCorrectFullPath(_access.GetAbsXMLPath);
            dlg.FileName = fileName;
            dlg.Filter = "XML files (*.xml)|*.xml";
            dlg.DefaultExt = "xml";

            if (dlg.ShowDialog().GetValueOrDefault())
            {
                // FileMode.Create overwrites an existing file.
                var stream = new FileStream(dlg.FileName, FileMode.Create);
                var writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8);
                mylog.Status("Saving " + fileName + " to XML file", "MenuItem_SaveClick", 438);
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                // Layout is a RaceAbs root with the assembly version, a Protocol element with the
                // connected protocol, exporter name and date, then one element named by GetNewName
                // that holds every parameter.
                writer.WriteStartElement("RaceAbs");
                writer.WriteAttributeString("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                writer.WriteStartElement("Protocol");
                writer.WriteAttributeString("caption", _access.GetConnectedProtocol.ToString());
                writer.WriteEndElement();
                UpdateNameAndDate(writer);
                writer.WriteStartElement(GetNewName);
                try
                {
                    // The serialization folder setting is only stored when serialization succeeds.
                    SerializeData(writer);
                    Settings.Default.SerializationPath = Path.GetDirectoryName(dlg.FileName);
                }
                finally
                {
                    // Open elements are closed and the file flushed even if serialization throws,
                    // so a partial export still ends as well-formed XML.
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();
                    _access.GetAbsXMLPath = Path.GetDirectoryName(dlg.FileName);
                }
            }
        }

        /// <summary>
        /// Update the offline only.
        /// </summary>
        /// <param name="_fileName"></param>
        /// <param name="uplist"></param>
        /// <returns></returns>
        public bool UpdateOfflineUpdater(string _fileName, Dictionary<string, List<MemoryObj>> uplist)
        {
            try
            {
                // BeginInvoke only queues the work on the UI thread, so the try covers just the
                // queuing and true means it was queued; errors inside the work are not caught
                // here.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The update is skipped unless the device is offline when the queued work
                    // runs.
                    if (_access.DeviceState == CommunicationState.Offline)
                    {
                        if (uplist.ContainsKey(_fileName))
                        {
                            mylog.Info("Writing offline from file " + _fileName);
                            // Derived pages get the raw list before the controls are updated.
                            UpdateLocalObjectsOnOfflineImport(uplist[_fileName]);
                            uplist[_fileName].ForEach(mem =>
                            {
                                // Parameters with no control on this page are skipped.
                                if (GetControlDictionary.Count > 0 && GetControlDictionary.ContainsKey(mem.ParameterName))
                                {
                                    // Names containing "_Date" are treated as UTC date text and
                                    // shown as local time in the current culture.
                                    if (mem.ParameterName.Contains("_Date"))
                                    {
                                        var control = GetControlDictionary[mem.ParameterName];
                                        var dateval = DateTimeUtils.ParseAndGiveDateTime(mem.ValueStr);
                                        dateval = dateval.ToLocalTime();
                                        control.UpdateOfflineValueString(dateval.ToString(CultureInfo.CurrentCulture), mem);
                                    }
                                    else
                                    {
                                        GetControlDictionary[mem.ParameterName].UpdateOfflineValueString(mem.ValueStr, mem);
                                    }

                                }
                            });
                        }
                        else
                        {
                            // A missing key is only logged; nothing is updated.
                            mylog.Warn("File not found for update " + _fileName);
                        }
                    }
                }));

            }
            catch (Exception e)
            {
                mylog.Error(e.Message, e);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Empty hook; derived pages override it to refresh their own objects from an offline
        /// import.
        /// </summary>
        public virtual void UpdateLocalObjectsOnOfflineImport(List<MemoryObj> paramObjects)
        {

        }

        /// <summary>
        /// Writes ExportedBy and ExportedDate into the XML export header.
        /// </summary>
        public virtual void UpdateNameAndDate(XmlTextWriter XmlWriter)
        {
            // With user level None the level name is recorded instead of the Windows user name.
            XmlWriter.WriteStartElement("ExportedBy");
            // Unlicensed (None) exports record the level name instead of the Windows user name.
            if (_access.GetUserLevel == UserLevel.None)
            {
                XmlWriter.WriteString(UserLevel.None.ToString());
            }
            else
            {
                XmlWriter.WriteString(Environment.UserName);
            }
            XmlWriter.WriteEndElement();

            XmlWriter.WriteStartElement("ExportedDate");
            // The date is stored as UTC ticks, a culture-independent integer.
            XmlWriter.WriteString(DateTime.UtcNow.Ticks.ToString());
            XmlWriter.WriteEndElement();
        }

        public virtual String GetWriteDate
        {
            // Current UTC time in the current culture's default format; derived pages can
            // override.
            get { return DateTime.UtcNow.ToString(); }
        }

        public virtual String GetModifiedDate
        {
            // Same default as GetWriteDate.
            get { return DateTime.UtcNow.ToString(); }
        }

        /// <summary>
        /// One element per control, named after the parameter, with value and caption attributes,
        /// in dictionary order.
        /// </summary>
        public virtual void SerializeData(XmlTextWriter writer)
        {
            GetControlDictionary.Values.ToList().ForEach(ctrl =>
            {
                writer.WriteStartElement(ctrl.GetParameterName);
                writer.WriteAttributeString("value", ctrl.GetParameterValue);
                writer.WriteAttributeString("caption", ctrl.GetCaption);
                writer.WriteEndElement();
            });
        }

        /// <summary>
        /// Every key in GetControlDictionary must also exist in GetMemoryObjDictionary, since its
        /// Group decides which pass writes it.
        /// </summary>
        public virtual void SerializeDCMData(StreamWriter writer, string savetype = "Normal")
        {
            // Header line of the DCM text format.
            writer.WriteLine("KONSERVIERUNG_FORMAT 2.0");
            // The EBD pass writes only parameters whose Group is "ebd" (any case); the normal pass
            // writes all others, so the two files never share a parameter.
            if (savetype.Equals("ebd", StringComparison.OrdinalIgnoreCase))
            {
                GetControlDictionary.Keys.ToList().ForEach(key =>
                {
                    if (savetype.Equals(GetMemoryObjDictionary[key].Group, StringComparison.OrdinalIgnoreCase))
                    {
                        WriteDcmEntry(writer, key);
                    }
                });
                return;
            }

            GetControlDictionary.Keys.ToList().ForEach(key =>
            {
                if (!"ebd".Equals(GetMemoryObjDictionary[key].Group, StringComparison.OrdinalIgnoreCase))
                {
                    WriteDcmEntry(writer, key);
                }
            });
        }

        /// <summary>
        /// Each entry is preceded by a blank line, even when the control writes nothing after it.
        /// </summary>
        public void WriteDcmEntry(StreamWriter writer, string key)
        {
            writer.WriteLine("");
            var ctrlobj = GetControlDictionary[key];

            // Measurement values are not exported.
            if (ctrlobj.GetType() == typeof(UserControlMeasurementValue))
            {
                //donot serialize
            }
            else if (ctrlobj.GetType() != typeof(UserControlKennlinea))
            {
                // Plain values are written as a block: type keyword and name, caption, unit,
                // culture-invariant value and END.
                writer.WriteLine(ctrlobj.GetCustomControlType() + " " + ctrlobj.GetParameterName);
                writer.WriteLine("   LANGNAME \"" + ctrlobj.GetCaption + "\"");
                writer.WriteLine("   EINHEIT_W \"" + GetMemoryObjDictionary[key].Unit + "\"");
                writer.WriteLine("   WERT " + ctrlobj.GetParameterCultureInvariantValue);
                writer.WriteLine("END");
            }
            else
            {
                // Table controls come in pairs whose keys end in "_X" and "_Y"; only the "_X" half
                // writes a block, covering both axes.
                var rightsubstring = key.Substring(key.Length - 2);
                var tableobj = ctrlobj as UserControlKennlinea;
                // The last two characters of the parameter name are dropped, e.g. "Curve_X" gives
                // "Curve", and the Y half is then found under "Curve_Y".
                var name = ctrlobj.GetParameterName.Substring(0, ctrlobj.GetParameterName.Length - 2);
                if (rightsubstring.Equals("_X", StringComparison.OrdinalIgnoreCase))
                {
                    // The point count written after the name is the number of values in the
                    // table's first item.
                    writer.WriteLine(ctrlobj.GetCustomControlType() + " " + name + " " + tableobj.ItemArray[0].Values.Length.ToString());
                    writer.WriteLine("   LANGNAME \"" + ctrlobj.GetCaption + "\"");
                    writer.WriteLine("   EINHEIT_X \"" + GetMemoryObjDictionary[key].Unit + "\"");
                    writer.WriteLine("   EINHEIT_W \"" + GetMemoryObjDictionary[name + "_Y"].Unit + "\"");
                    writer.WriteLine("   ST/X " + ctrlobj.GetParameterCultureInvariantValue);
                    writer.WriteLine("   WERT " + GetControlDictionary[name + "_Y"].GetParameterCultureInvariantValue);
                    writer.WriteLine("END");
                }
            }
        }

        public virtual Dictionary<string, ISubUserControl> GetControlDictionary
        {
            get
            {
                // A new empty dictionary on each call, so the base class sees no controls; derived
                // pages override this with their own.
                return new Dictionary<string, ISubUserControl>();
            }
        }

        /// <summary>
        /// Unhooks and disposes every sub control, empties both dictionaries and unregisters the
        /// child observer from the manager.
        /// </summary>
        protected virtual void DisposeSubControls(IObserver child)
        {
            try
            {
                GetControlDictionary.Values.ToList().ForEach(ctrl =>
                {
                    // Each control must also implement IRebuildObserver, or the cast throws and
                    // the rest of the cleanup is skipped.
                    ctrl.WriteParameterFromUser -= SubControl_WriteParameterFromUser;
                    ((IRebuildObserver)ctrl).DisposeSubControls();
                });
                GetControlDictionary.Clear();
                GetMemoryObjDictionary.Clear();
                ((Notifier)_access).UnregisterObserver(child);
            }
            catch (Exception e)
            {                
                // Any failure during cleanup is only logged and not passed to the caller.
                mylog.Error("Unable to dispose controls properly" + e.Message);
            }
        }
    }
}
