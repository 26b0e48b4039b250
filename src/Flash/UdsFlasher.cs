/*
 * Drives a full ECU reflash through the connected protocol facade as a chain of command objects
 * that run one after another on a background thread. StartFlash first rebuilds three lists through
 * InitializetheExecutionCmds. The setup steps check the device and download a base driver, a
 * CAN-ID patch and a function driver. The critical steps erase and write each application sector
 * of the flash map, and the checksum steps verify a CRC for each map sector. Most steps send one
 * request and then block on a shared AutoResetEvent until a facade event handler releases it or
 * waitTimeBetweenCmds runs out, with LastFlashError carrying the outcome back to the runner. Setup
 * steps are retried a few times and then abandoned, while the critical section and CRC checks are
 * rerun as a whole, asking the user after repeated failures.
 */
using Crypt;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Cmd;
using RaceAbsLogic.CommandCodes;
using RaceAbsLogic.Flash;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogging;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Devices;
using RaceAbsModel.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

namespace RaceAbsViewMvvm.Flash
{
    /// <summary>
    /// UdsFlasher class that handles uds flash and diagnostic funtions
    /// </summary>
    public class UdsFlasher : ILogViewer
    {
        #region "Local Declaration"
        /// <summary>
        /// Application image parsed by LoadHexFile. The write and CRC commands read slices of it by
        /// absolute address, and StartFlash refuses to start while it is null.
        /// </summary>
        private DataFileHex appHex;
        /// <summary>
        /// Function driver image picked in InitializetheExecutionCmds from the resource that
        /// matches the image's device ID. StartFlash clears it first, so a failed match leaves it
        /// null and the build throws.
        /// </summary>
        private DataFileHex functionDriverHex;
        private DataFileHex functionDriverHexXcp;
        /// <summary>
        /// Base driver image parsed once in the constructor. Its first memory segment supplies the
        /// address and size for the base driver download and for the later reset request.
        /// </summary>
        private DataFileHex baseDriverHex;
        /// <summary>
        /// Name of the embedded resource the constructor reads the base driver image from.
        /// </summary>
        private string basedriver_hex_path = "RaceAbsLogic.Drivers.0265R10209_TMSx70BaseDriver_generisch_v113.hex";
        /// <summary>
        /// Shown through the access manager's WarningHighLightMessage while a flash runs. The early
        /// returns of StartFlash and the background finally block set it back to an empty string.
        /// </summary>
        private string HighlightWarningMsg = "Flash process has begun...DO NOT perform a power cycle till the successful completion of this process. \n Disturbing the wires, CAN channel during the process can irrecoverably damage the device. ";
        /// <summary>
        /// Backing field for TokenSrc(). Read it only through that method, which replaces it when
        /// it is missing or cancelled.
        /// </summary>
        private CancellationTokenSource tokenSrc;

        /// <summary>
        /// Device ID bytes reported by the connected ECU. The ReadDeviceType result handler writes
        /// them, and the compatibility step compares them with the facade's known standard and XCP
        /// IDs.
        /// </summary>
        private byte[] device_Id_Device = new byte[4];
        /// <summary>
        /// Four bytes read from the loaded image by LoadHexFile. They are matched against the
        /// facade's hex IDs to choose the flash map and the function driver resource.
        /// </summary>
        private byte[] device_Id_Hex= new byte[4];
        /// <summary>
        /// Setup steps, run in order by StartFlash with up to four attempts each. The list is
        /// cleared and rebuilt on every StartFlash.
        /// </summary>
        private List<ICmd> ExecutionCmds = new List<ICmd>();
        /// <summary>
        /// Erase and write steps for the application sectors, run by ExecuteCriticalSection. A
        /// failed step throws, and the whole list is then run again from its first step.
        /// </summary>
        private List<ICmd> CriticalExecutionCmds = new List<ICmd>();
        /// <summary>
        /// A leading log marker plus one CRC verification step per flash map sector. They run once
        /// per critical-section round, after all writes of that round succeeded.
        /// </summary>
        private List<ICmd> CriticalCheckSumCmds = new List<ICmd>();
        /// <summary>
        /// Stand-alone commands built together with the lists and used outside them: a soft reset
        /// after success or after setup gives up, plus the probe, bus-state, reconnect and
        /// transfer-exit commands used during recovery.
        /// </summary>
        private ICmd EcuSoftResetCmd;
        private ICmd CheckCommunicationCmd;
        private ICmd CheckBusStateCmd;
        private ICmd ReConnectChannelCmd;
        private ICmd TransferExitCmd;
        /// <summary>
        /// Milliseconds each step waits on _autoResetEvent for an answer before it records the
        /// timeout message.
        /// </summary>
        private int waitTimeBetweenCmds = 10000;
        /// <summary>
        /// Set by the compatibility step from the device's own ID. It picks which CAN-ID patch
        /// bytes the Download Patch step sends.
        /// </summary>
        private bool deviceTypeXCP;
        private AutoResetEvent userResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Counts rounds of the critical section plus CRC checks. It starts at 1, and once a failed
        /// round finds it at MaxRetryCount the user is asked whether to go on.
        /// </summary>
        private int criticalSectionCount = 1;
        /// <summary>
        /// critical section eraser started
        /// </summary>
        private bool CriticalEraseStarted { get; set; }
        /// <summary>
        /// critical section can id patch address
        /// </summary>
        private byte[] CANID_PATCH_ADDRESS = new byte[] { 8, 0, 1, 0 };
        /// <summary>
        /// critical section can id patch size
        /// </summary>
        private byte[] CANID_PATCH_SIZE = new byte[] { 0, 0, 16 };
        /// <summary>
        /// Retry count to execute flash cmds
        /// </summary>
        private int MaxRetryCount
        {
            // Used as the retry limit in three places. Setup steps get one attempt plus three
            // retries, the critical rerun loop prompts after three reruns, and failed critical
            // rounds prompt once criticalSectionCount reaches three.
            get
            {
                return 3;
            }
        }
        /// <summary>
        /// last flash error - error for all the streps included
        /// </summary>
        private string LastFlashError { get; set; } = string.Empty;
        /// <summary>
        /// last flash error type - error type for all the steps
        /// </summary>
        private FlashErrorType LastFlashErrorType { get; set; } = FlashErrorType.No_Resp;
        /// <summary>
        /// Main progress bar updated for the overall 
        /// </summary>
        private double MainProgress
        {
            // Running total behind the main progress bar. It is kept as a double so small per-step
            // shares add up, and StartFlash sets it back to 1 for each run.
            get;
            set;
        } = 1;

        /// <summary>
        /// Bytes per TransferData block when the base driver and function driver images are
        /// downloaded.
        /// </summary>
        private uint payLoadSize = 32;
        /// <summary>
        /// Cancels the current source and drops it, so the next TokenSrc() call starts a new one.
        /// If there is none, or it is already cancelled, TokenSrc() first creates a fresh source,
        /// and that one is the source cancelled.
        /// </summary>
        protected void DisposeToken(string message = "")
        {
            mylog.Error("Baseusercontrol --> Canceling Token on  --> " + message);
            TokenSrc()?.Cancel();
            tokenSrc = null;
        }
        /// <summary>
        /// Access Cancellation token. DO NOT use TokenSrc.Token  directly, instead use this method TokenSrc().Token
        /// </summary>
        /// <returns>Return a new cancellation token if its canceled or null</returns>
        protected CancellationTokenSource TokenSrc()
        {
            try
            {
                // A cancelled source is replaced, so requests started after a cancellation get a
                // live token instead of one that is already cancelled.
                if (this.tokenSrc == null || this.tokenSrc.IsCancellationRequested)
                {
                    this.tokenSrc = new CancellationTokenSource();
                }
                // Reading Token throws ObjectDisposedException once the source has been disposed.
                // The catch below then swaps in a new source, so callers still get a usable one.
                var tokenValue = this.tokenSrc.Token;
                return this.tokenSrc;
            }
            catch (Exception ex)
            {
                this.tokenSrc = new CancellationTokenSource();
                mylog.Error("Error accessing token so new token to exe tasks", ex);
                return this.tokenSrc;
            }
        }
        #endregion
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="objs"></param>
        public UdsFlasher(ReadParametersObjs objs)
        {
            //Init properties
            _autoResetEvent = new AutoResetEvent(false);
            // Gives the steps the named MemoryObj entries they look up by key: ReadDeviceType,
            // ResetBaseOs, SoftReset, ReadBB and the unlock code.
            _readObjs = objs;
            _access = AbsAccessManager.Instance();
            _facade = AbsAccessManager.Instance().GetConnectedProtocolFacade();

            //Subscribe events
            _facade.GenericRequestCompleted -= _facade_GenericRequestCompleted;
            // Removing the handler before adding it keeps this instance attached at most once, so
            // one answer cannot release the shared wait twice.
            _facade.GenericRequestCompleted += _facade_GenericRequestCompleted;

            _facade.ReadParameterCompleted -= _facade_ReadParameterCompleted;
            _facade.ReadParameterCompleted += _facade_ReadParameterCompleted;

            _facade.FlashStepCompleted -= _facade_FlashStepCompleted;
            _facade.FlashStepCompleted += _facade_FlashStepCompleted;

            // If the resource is missing, baseDriverHex stays null. Building the commands then
            // fails inside ExecuteHexFileData, which stores the error in LastFlashError, and
            // StartFlash stops before anything is sent.
            using (Stream st = _access.GetResourceStream(basedriver_hex_path))
            {
                if (st != null)
                {
                    HexParser parser = new HexParser();
                    //Read Hex file from resource stream in assembly
                    this.baseDriverHex = parser.LoadStream(st);
                }
                else
                {
                    Console.WriteLine("Resource not found.");
                }
            }
        }


        #region "Events"
        /// <summary>
        /// SubProgressChanged event
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> SubProgressChanged;

        /// <summary>
        ///Raise SubProgressChanged To view models 
        /// </summary>
        /// <param name="e"></param>
        private void RaiseSubProgressChanged(int progress, bool finalstep = false)
        {
            // The final-step flag overrides the passed value, so callers can force the sub bar to
            // full.
            if (finalstep)
            {
                progress = 100;
            }
            SubProgressChanged?.Invoke(this, new ProgressChangedEventArgs(progress, true));
        }

        /// <summary>
        /// FlashProgressChanged event
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> FlashProgressChanged;

        /// <summary>
        ///Raise ProgressChanged
        /// </summary>
        /// <param name="e"></param>
        private void RaiseFlashProgressChanged(double progress, bool finalstep = false)
        {
            // Example: at 2.6 with a share of 0.5 the total becomes 3.1, the integer part changes
            // and 3 is reported. A further 0.5 gives 3.6 and raises no event.
            var oldVal = MainProgress;
            MainProgress += progress;
            //Dont update positions that wont translate to anything in whole number
            if ((int)MainProgress == (int)oldVal)
            {
                return;
            }
            // The final-step check comes after the early return, so a final call must still move
            // the integer part. The one final call passes 100, which does.
            if (finalstep)
            {
                MainProgress = 100;
            }
            else
            {
                // Anything short of the final step is held at 99. The per-step shares and rerun
                // critical sections therefore never show a finished bar before the last step.
                if (!finalstep && MainProgress >= 100)
                {
                    MainProgress = 99;
                }
            }
            FlashProgressChanged?.Invoke(this, new ProgressChangedEventArgs((int)MainProgress, true));
        }
        /// <summary>
        ///DumpItemLogs Event
        /// </summary>
        public event EventHandler<LogEvent> DumpItemLogs;
        /// <summary>
        /// ClearView LogEvent
        /// </summary>
        public event EventHandler ClearView; //Clear all the messages
        /// <summary>
        /// Flash process completed Evnet
        /// </summary>
        public event EventHandler<bool> FlashProcessCompleted;


        #endregion
        #region "Event Invokers"
        /// <summary>
        /// Handy Event for Read parameter completed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _facade_ReadParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                // Handles results of the ReadParameter calls made by the device-type step and the
                // communication probe. Only items whose FileName is UdsFlash.xml are looked at.
                if (e.Error == null)
                {
                    // Any successful read proves the link is alive, which turns off the bus
                    // recovery in ExecuteCriticalSection.
                    this.CheckCommunication = false;
                    foreach (var item in e.MemoryData)
                    {
                        if (item != null && item.FileName.Equals("UdsFlash.xml"))
                        {
                            foreach (var res in item.DataSegments.ToList())
                            {
                                var resultKey = res.Key;
                                var data = res.Value;
                                if (item.Type.Equals("ReadDeviceType"))
                                {
                                    // The Type test sits inside the segment loop. With several
                                    // segments, the last segment's bytes end up in
                                    // device_Id_Device, and Set is called once per segment.
                                    device_Id_Device = data.Array;
                                    _autoResetEvent.Set();
                                }
                                //Do this for reading the battery volatage
                                if (item.Type.Equals("ReadBB"))
                                {
                                    mylog.Info("BB Number - " + BitConverter.ToString(data.Array));
                                    _autoResetEvent.Set();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // On a read error the wait is not released. The waiting step then times out
                    // and replaces this message with the timeout text.
                    LastFlashError = Environment.NewLine + "Flash step Failed " + e.Error.Message;
                    mylog.Error(LastFlashError, e.Error);
                }
            }
            catch (Exception ex)
            {
                this.LastFlashError = Environment.NewLine + ex.Message;
                mylog.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// Local 
        /// </summary>
        /// <param name="log"></param>
        public void RaiseLogEvent(Log log)
        {
            // Every user-visible log line also goes to the file log at Info level, whatever its
            // own level is.
            mylog.Info(log.Type + " --> " + log.Message);
            DumpItemLogs?.Invoke(this, new LogEvent(log));
        }

        private void _facade_RoutineCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            _autoResetEvent.Set();
        }
        private void _facade_FlashStepCompleted(object sender, FlashStepCompletedEventArgs e)
        {
            try
            {
                // An answer of any kind clears CheckCommunication. A missing answer while the
                // device is not offline sets it, so ExecuteCriticalSection checks the bus before
                // the failed step is reported.
                if (e.Response != null)
                {
                    this.CheckCommunication = false;
                    mylog.Debug("Flash Response" + BitConverter.ToString(e.Response.Data));
                    // A negative answer records the text and the Neg_Resp type but does not
                    // release the wait. The step still waits the full waitTimeBetweenCmds and ends
                    // with the timeout message, while LastFlashErrorType stays Neg_Resp.
                    if (!e.Response.IsPositiveResponse)
                    {
                        LastFlashError = "Negative Response from device" + Environment.NewLine + e.Response.Response_Info;
                        LastFlashErrorType = FlashErrorType.Neg_Resp;
                        mylog.Error(LastFlashError);
                    }
                }
                else
                { //No response
                    // In offline mode a missing answer leaves CheckCommunication, the error text
                    // and the error type as they were.
                    if (_access.DeviceState != CommunicationState.Offline)
                    {
                        this.CheckCommunication = true;
                        LastFlashError = "No response from the system";
                        LastFlashErrorType = FlashErrorType.No_Resp;
                        RaiseLogEvent(new Log("No response from device. check your connections now", LogLevel.Error, DateTime.Now));
                    }
                }
                //Make sure the session is infact changed
                if (e.Error == null && e.Response != null && e.Response.IsPositiveResponse)
                {
                    _autoResetEvent.Set();
                }
                else if (e.Error != null)
                {
                    LastFlashError = Environment.NewLine + "Flash step Failed " + e.Error?.Message;
                    mylog.Error(LastFlashError, e.Error);
                }
                else
                {
                    if (_access.DeviceState == CommunicationState.Offline)
                    {
                        RaiseLogEvent(new Log("Potential offline logs", LogLevel.Error, DateTime.Now));
                    }
                }
            }
            catch (Exception ex)
            {
                mylog.Error(ex.Message, ex);
                LastFlashError = Environment.NewLine + ex.Message;
            }

        }
        /// <summary>
        /// Generic request complete cb func
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _facade_GenericRequestCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                if (e.Error == null)
                {
                    this.CheckCommunication = false;
                    // The request key names which completion this is. Only the three keys that
                    // flash steps wait for release the wait.
                    if (e != null && !string.IsNullOrEmpty(e.GenericRequest))
                    {
                        var key = e.GenericRequest;
                        if (key == "ECUResetToBaseOS_Completed" || key == "ECUSoftResetFlash_Completed" || key == "Flash_Write_MemoryItem_Completed")
                        {
                            _autoResetEvent.Set();
                        }
                    }
                    mylog.Status("Generic request successfully executed");
                }
                else
                {
                    LastFlashError = Environment.NewLine + "Generic request error : " + e.Error.Message;
                    if (e != null && !string.IsNullOrEmpty(e.GenericRequest))
                    {
                        var key = e.GenericRequest;
                        // These keys release the wait even on error, so the step returns at once.
                        // Steps that check LastFlashError then fail on the error text instead of
                        // waiting for the timeout.
                        if (key == "ECUResetToBaseOS_Completed" || key == "ECUSoftResetFlash_Completed" || key == "Flash_Write_MemoryItem_Completed")
                        {
                            _autoResetEvent.Set();
                        }
                    }
                    mylog.Error("    ", e.Error);
                }
            }
            catch (Exception ex)
            {
                mylog.Error("error while flashing and executing generic requests " + ex);
                LastFlashError = Environment.NewLine + "generic request error : " + ex.Message;
            }
        }
        #endregion

        #region "Prepare Flash"
        /// <summary>
        /// Load Hex file
        /// </summary>
        /// <param name="filename"></param>
        public void LoadHexFile(string filename, RaceAbs_Protocol protocol)
        {
            try
            {
                mylog.Info("Parsing App Hex " + filename);
                HexParser parser = new HexParser();
                // Parse errors land in the catch below. StartFlash later overwrites that text with
                // its own missing-file warning, because appHex is then null.
                this.appHex = parser.LoadFile(filename);

                //save deviceid from hex file
                appHex.getDataBytes(44, 4, ref device_Id_Hex);
            }
            catch (Exception ex)
            {
                // A refused file unloads the previous one: FlashStart() then flashes nothing and
                // asks for a file.
                this.appHex = null;
                LastFlashError = Environment.NewLine + ex.Message;
            }
            finally
            {
                // The path is handed to the facade even when parsing failed.
                _facade.AbsFlashPath = filename;
            }
        }
        /// <summary>
        /// return a random value when progress needs to be updated on cmdexecs 
        /// </summary>
        /// <param name="start"></param>
        /// <param name="last"></param>
        /// <returns></returns>
        private int GetRandom(int start, int last)
        {
            // Returns a value from start up to last minus one. The sub-progress values it feeds
            // are picked at random within each range.
            Random rd = new Random();
            return rd.Next(start, last);
        }
        /// <summary>
        /// segment
        /// </summary>
        /// <param name="hexData"></param>
        private void ExecuteHexFileData(DataFileHex hexData)
        {
            // Builds one TransferData command per slice of at most payLoadSize bytes of each
            // memory segment and appends them to ExecutionCmds. Nothing is sent here, because the
            // commands run later in list order.
            try
            {
                foreach (MemorySegment mem in hexData.MemorySegmentList)
                {
                    uint addressOffset = 0;
                    // The block counter restarts for each segment and runs 1, 2, ... 255, 0, 1, so
                    // the first block after a request-download carries 1. The offset advances by
                    // the length actually returned, so a shorter last slice ends the loop.
                    // Example: a 40-byte segment yields counter 1 at offset 0 and counter 2 at
                    // offset 32.
                    byte blockCounter = 0;
                    while (addressOffset < mem.Size)
                    {
                        if (blockCounter < 255)
                            blockCounter++;
                        else
                            blockCounter = 0;

                        var transferBytes = mem.getDataBytes(addressOffset, payLoadSize);
                        // The counter is copied per block because the lambda runs later, after the
                        // loop variable has moved on. transferBytes is declared inside the loop,
                        // so each block keeps its own slice.
                        var tempByte = blockCounter;
                        ExecutionCmds.Add(new DelegateCommand("Download driver " + blockCounter, () =>
                        {
                            //update progress
                            RaiseSubProgressChanged(GetRandom(5, 30));
                            _access.Transfer_Data_Download(tempByte, transferBytes.ToArray(), Session_Control_Type.Programming_Session, TokenSrc().Token);
                            //update progress
                            RaiseSubProgressChanged(GetRandom(31, 70));
                            if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                            {
                                LastFlashError = "Timeout occured while waiting for the executing step";
                            }
                            //update progress
                            RaiseSubProgressChanged(100);
                            // The step reports success only if no handler wrote an error and the
                            // wait did not time out.
                            return string.IsNullOrEmpty(LastFlashError);
                        }));
                        addressOffset += (uint)transferBytes.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here only records the message. InitializetheExecutionCmds keeps
                // building, and StartFlash then stops on the non-empty LastFlashError.
                LastFlashError = ex.Message;
            }


        }
      
        #endregion

        /// <summary>
        /// calculate checksum
        /// </summary>
        /// <param name="size"></param>
        /// <param name="mData"></param>
        /// <returns></returns>
        public uint getChecksum32(uint size, byte[] mData)
        {
            // Adds the first size bytes as unsigned values, wrapping past uint.MaxValue. Example:
            // bytes 0xFF and 0x01 with size 2 give 0x100. Size 0 gives 0, and a size larger than
            // the array throws IndexOutOfRangeException.
            uint checksum = 0;
            for (int i = 0; i < size; i++)
            {
                checksum = checksum + mData[i];
            }
            return checksum;
        }


        /// <summary>
        /// Initlize flash exec cmds
        /// </summary>
        private void InitializetheExecutionCmds()
        {
            // Builds the whole plan up front, before any request goes out. Any exception in here
            // only lands in LastFlashError, and StartFlash checks that before starting, so a
            // partly built plan is never run.
            try
            {
                ExecutionCmds.Add(new DelegateCommand("Read device type", () =>
                {
                    RaiseSubProgressChanged(GetRandom(5, 10));
                    // Without a ReadDeviceType entry nothing is sent. The step then waits out the
                    // full timeout and fails.
                    if (_readObjs.ReadParameters.ContainsKey("ReadDeviceType"))
                    {
                        RaiseSubProgressChanged(GetRandom(10, 30));
                        _access.ReadParameter(new MemoryObj[] { _readObjs.ReadParameters["ReadDeviceType"] }, TokenSrc(),
                            _facade.ProgrammingSessionType);
                        RaiseSubProgressChanged(GetRandom(31, 50));
                    }
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));

                // The flash map and function driver are chosen from the image's device ID, not the
                // device's. The device's own ID is checked only later, when the compatibility step
                // runs.
                List<FlashSector> flashmap = null;

                if (_facade.Device_Id_Hex.SequenceEqual(device_Id_Hex))
                {
                    flashmap = _facade.GetFlashMap;
                    using (Stream st = _access.GetResourceStream(_facade.GetFunctionDriverFile))
                    {
                        if (st != null)
                        {
                            HexParser parser = new HexParser();
                            //Read Function driver file
                            this.functionDriverHex = parser.LoadStream(st);
                        }
                        else
                        {
                            mylog.Error("Resource not found, while reading function driver");
                        }
                    }
                }
                else if (_facade.Device_Id_XCP_Hex.SequenceEqual(device_Id_Hex))
                {
                    flashmap = _facade.GetFlashMapXCP;
                    using (Stream st = _access.GetResourceStream(_facade.GetFunctionDriverFileXCP))
                    {
                        if (st != null)
                        {
                            HexParser parser = new HexParser();
                            //Read Function driver file
                            this.functionDriverHex = parser.LoadStream(st);
                        }
                        else
                        {
                            mylog.Error("Resource not found, while reading function driver");
                        }
                    }
                }

                ExecutionCmds.Add(new DelegateCommand("Verification of device compatibility with selected file", () =>
                {
                    //update progress
                    RaiseSubProgressChanged(GetRandom(0, 20));
                    // Offline mode skips the ID comparison and treats the device as the standard
                    // type.
                    if (_facade.Device_Id.SequenceEqual(device_Id_Device) || _access.DeviceState == CommunicationState.Offline)
                    {
                        this.deviceTypeXCP = false;
                        //update progress
                        RaiseSubProgressChanged(GetRandom(21, 50));
                    }
                    else if (_facade.Device_XCP_Id.SequenceEqual(device_Id_Device))
                    {
                        this.deviceTypeXCP = true;
                        //update progress
                        RaiseSubProgressChanged(GetRandom(21, 50));
                    }
                    else
                    {
                        // The runner retries this like any setup step, but the compared IDs do not
                        // change. It therefore fails all four attempts, and the flash aborts
                        // before anything is erased.
                        LastFlashError = "Selected HEX file is not compatible with the connected device";
                        RaiseLogEvent(new Log(LastFlashError, LogLevel.Error, DateTime.Now));
                        //update progress
                        RaiseSubProgressChanged(100);
                        return false;
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));
                #region "install Base driver"
                //install Base driver
                this.ExecutionCmds.Add(new DelegateCommand("", () =>
                {
                    // Marker step with an empty description. The runner logs nothing for such
                    // steps, so it writes its own user-facing message.
                    RaiseLogEvent(new Log("Installing base drivers., This will take a few seconds... ", LogLevel.Info, DateTime.Now));
                    RaiseSubProgressChanged(25);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));
                //Read session status
                if (_access.GetConnectedProtocol == RaceAbs_Protocol.UDS)
                {
                    // The unlock write is planned only for UDS, and only when the facade reports
                    // no security access yet.
                    if (!_facade.IsSecurityAccess)
                    {
                        ExecutionCmds.Add(new DelegateCommand("Read pre-flash Information", () =>
                        {
                            //update progress
                            RaiseSubProgressChanged(GetRandom(0, 20));
                            if (_readObjs.ReadSeperateParameters.ContainsKey("ReadUnlockCode"))
                            {
                                //update progress
                                RaiseSubProgressChanged(GetRandom(21, 50));
                                //ECU_INITIALIZATION
                                _access.ExecuteGenericRequests("Write_MemorybyAddress", "Flash_Write_MemoryItem_Completed",
                                    _readObjs.ReadSeperateParameters["ReadUnlockCode"].ToArray(),
                                    TokenSrc(), Session_Control_Type.Programming_Session);
                                //update progress
                                RaiseSubProgressChanged(GetRandom(51, 70));
                            }
                            if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                            {
                                mylog.Warn("Timeout in unlock code");
                                LastFlashError = "Timeout occured while waiting for the executing step";
                            }
                            //update progress
                            RaiseSubProgressChanged(100);
                            // Returns true even after a timeout, so this step is never retried.
                            // The timeout text is cleared when the next step starts.
                            return true;
                        }));
                    }
                }
                //Reset base OS
                this.ExecutionCmds.Add(new DelegateCommand("Reset base OS", () =>
                {
                    //update progress
                    RaiseSubProgressChanged(GetRandom(0, 10));
                    // Without a ResetBaseOs entry nothing is sent, and the step times out after
                    // the sleep.
                    if (_readObjs.ReadParameters.ContainsKey("ResetBaseOs"))
                    {
                        //update progress
                        RaiseSubProgressChanged(GetRandom(11, 30));
                        _access.ExecuteGenericRequests("ECUSoftReset", "ECUResetToBaseOS_Completed",
                            new MemoryObj[] { _readObjs.ReadParameters["ResetBaseOs"] },
                            TokenSrc(),
                            _facade.ProgrammingSessionType);
                        //update progress
                        RaiseSubProgressChanged(GetRandom(31, 50));
                    }
                    //ECU_INITIALIZATION
                    Thread.Sleep(2000);
                    // The completion event may arrive during the two-second sleep. _autoResetEvent
                    // stays signalled until a wait consumes it, so the WaitOne below still sees
                    // it.
                    RaiseSubProgressChanged(GetRandom(51, 70));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));

                //request app donwload to ECU
                this.ExecutionCmds.Add(new DelegateCommand("Request download base driver", () =>
                {
                    // Address and size come from the first segment only. On little-endian hosts
                    // GetBytes gives the low byte first, Take(3) keeps the three low bytes, and
                    // reversing makes both big-endian. Example: size 0x00012000 gives 00 20 01,
                    // which is sent as 01 20 00. Bits above three bytes are dropped.
                    byte[] addr = BitConverter.GetBytes(baseDriverHex.MemorySegmentList.FirstOrDefault().Address);
                    byte[] size = BitConverter.GetBytes(baseDriverHex.MemorySegmentList.FirstOrDefault().Size).Take(3).ToArray();
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(addr);
                        Array.Reverse(size);
                    }
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    _access.Request_Download(addr, size, _facade.ProgrammingSessionType, TokenSrc().Token);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));

                // Step with an empty description and nothing to wait for. It only fills the sub
                // bar.
                this.ExecutionCmds.Add(new DelegateCommand("", () =>
                {
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));

                // Appends the base driver's TransferData blocks at this point in the list. They
                // therefore run between the request-download step above and the transfer-exit step
                // below.
                this.ExecuteHexFileData(baseDriverHex);
                this.ExecutionCmds.Add(new DelegateCommand("Request Transfer exit", () =>
                {
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    _access.Request_Transferexit(Session_Control_Type.Programming_Session, TokenSrc().Token);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));

                //we know the base driver downloaded, can continue with the other stuff in base driver
                this.ExecutionCmds.Add(new DelegateCommand("Request download patch", () =>
                {
                    // CANID_PATCH_ADDRESS and CANID_PATCH_SIZE go out byte for byte as stored,
                    // with no reversal.
                    mylog.Info("Flash : Request download patch CAN-IDs");
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    //ECU_INITIALIZATION
                    _access.Request_Download(CANID_PATCH_ADDRESS.ToArray(), CANID_PATCH_SIZE.ToArray(), _facade.ProgrammingSessionType, TokenSrc().Token);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100); ;
                    return string.IsNullOrEmpty(LastFlashError);
                }));
                this.ExecutionCmds.Add(new DelegateCommand("Download Patch", () =>
                {
                    mylog.Info("Flash : Download patch CAN-IDs");
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    //update progress
                    if (deviceTypeXCP)
                    {
                        // Either patch variant goes out as a single block with counter 1,
                        // following the fresh download request before it.
                        _access.Transfer_Data_Download(1, _facade.Get_CAN_ID_PATCH_XCP.ToArray(), Session_Control_Type.Programming_Session, TokenSrc().Token);
                    }
                    else
                    {
                        _access.Transfer_Data_Download(1, this._facade.Get_CAN_ID_PATCH.ToArray(), Session_Control_Type.Programming_Session, TokenSrc().Token);
                    }
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));

                this.ExecutionCmds.Add(new DelegateCommand("Request transfer exit", () =>
                {
                    mylog.Info("Flash : Request transfer exit CAN-IDs");
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    _access.Request_Transferexit(Session_Control_Type.Programming_Session, TokenSrc().Token);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));
                //Reset basedriver
                this.ExecutionCmds.Add(new DelegateCommand("Reset Base driver", () =>
                {
                    // Sends a request-download to the base driver's address with a size of three
                    // zero bytes. The transfer-exit step after it closes that request.
                    byte[] addr = BitConverter.GetBytes(baseDriverHex.MemorySegmentList.FirstOrDefault().Address);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(addr);
                    }
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    _access.Request_Download(addr, new byte[3], _facade.ProgrammingSessionType, TokenSrc().Token);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));

                this.ExecutionCmds.Add(new DelegateCommand("Request transfer exit", () =>
                {
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    _access.Request_Transferexit(Session_Control_Type.Programming_Session, TokenSrc().Token);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));

                //Start Routine
                this.ExecutionCmds.Add(new DelegateCommand("Start routine", () =>
                {
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    // Starts the routine with an empty option record. After a short pause, a later
                    // step asks for its results.
                    _access.RoutineControl(Routine_Control.Start_Routine, RoutineControl_SubFunction.start,
                        new byte[] { }, TokenSrc(), Session_Control_Type.Programming_Session);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));

                this.ExecutionCmds.Add(new DelegateCommand("Wait till request for results", () =>
                {
                    // A fixed 100 ms pause between starting the routine and asking for its
                    // results; nothing is sent.
                    Thread.Sleep(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));
                this.ExecutionCmds.Add(new DelegateCommand("Request routine results", () =>
                {
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    // Uses the same Start_Routine identifier with the requestRoutineResults
                    // sub-function to read back the routine started above.
                    _access.RoutineControl(Routine_Control.Start_Routine, RoutineControl_SubFunction.requestRoutineResults,
                        new byte[] { }, TokenSrc(), Session_Control_Type.Programming_Session);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));

                //Function driver download
                this.ExecutionCmds.Add(new DelegateCommand("Request function driver download ", () =>
                {
                    mylog.Info("Flash : Request function driver download ");
                    RaiseLogEvent(new Log("Request function driver download", LogLevel.Info, DateTime.Now));
                    // functionDriverHex is dereferenced only when this step runs. The null check
                    // below makes the build throw earlier if no driver was loaded.
                    byte[] addr = BitConverter.GetBytes(functionDriverHex.MemorySegmentList.FirstOrDefault().Address);
                    byte[] size = BitConverter.GetBytes(functionDriverHex.MemorySegmentList.FirstOrDefault().Size).Take(3).ToArray();
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(addr);
                        Array.Reverse(size);
                    }
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    _access.Request_Download(addr, size, _facade.ProgrammingSessionType, TokenSrc().Token);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));
                this.ExecutionCmds.Add(new DelegateCommand("", () =>
                {
                    mylog.Info("Flash : function driver download ");
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));


                #endregion
                // Null here means no resource matched the image ID or the matching resource was
                // missing. Throwing ends the build through the catch at the end of this method.
                if (this.functionDriverHex != null)
                {
                    ExecuteHexFileData(this.functionDriverHex);
                }
                else
                {
                    throw new Exception("The selected HEX file is not compatible with the connected Device");
                }
                this.ExecutionCmds.Add(new DelegateCommand("", () =>
                {
                    RaiseLogEvent(new Log("Download function driver completed ", LogLevel.Success, DateTime.Now));
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));
                this.ExecutionCmds.Add(new DelegateCommand("Request transfer exit function driver", () =>
                {
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    _access.Request_Transferexit(Session_Control_Type.Programming_Session, TokenSrc().Token);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));
                ExecutionCmds.Add(new DelegateCommand("Wait till request for results", () =>
                {
                    Thread.Sleep(10);
                    return string.IsNullOrEmpty(LastFlashError);
                }));
                this.ExecutionCmds.Add(new DelegateCommand("Request check device id routine", () =>
                {
                    //update progress
                    RaiseSubProgressChanged(GetRandom(10, 30));
                    // Runs the CheckDeviceID routine as the last request before the critical
                    // section.
                    _access.RoutineControl(Routine_Control.CheckDeviceID, RoutineControl_SubFunction.start,
                        new byte[] { }, TokenSrc(), Session_Control_Type.Programming_Session);
                    //update progress
                    RaiseSubProgressChanged(GetRandom(31, 60));
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }));
                //Adding extra invisible command which is our mark of completion of new OS Setup
                //can use it to perform additional stuff
                ExecutionCmds.Add(new DelegateCommand("", () =>
                {
                    // Last setup step. It always succeeds and marks the point after which erasing
                    // begins.
                    mylog.Info("Set Critical sector");
                    //Set to initiate the critical erase
                    CriticalEraseStarted = true;
                    return CriticalEraseStarted;
                }));

                // Numbers the erase steps 1, 2, 3 in map order. It is incremented while the list
                // is built, so each description holds its own number.
                uint sector_counter = 1;

                #region "Start Flash process"
                this.CriticalExecutionCmds.Add(new DelegateCommand("", () =>
                {
                    RaiseLogEvent(new Log("Erasing current software", LogLevel.Info, DateTime.Now));
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));
                // Checked only now, after the setup list is built. Without a map there are no
                // sectors to erase or write.
                if (flashmap == null)
                {
                    throw new Exception("The selected HEX file is not compatible with the connected Device");

                }
                //		Erase all application sectors
                foreach (FlashSector sector in flashmap)
                {
                    // Only Application sectors are erased and written. Other sector types are left
                    // as they are.
                    if (sector.Type == FlashSectorType.Application)
                    {
                        // Each lambda captures its own sector, since C# gives a foreach variable a
                        // new binding per iteration.
                        this.CriticalExecutionCmds.Add(new DelegateCommand("Erase sector " + sector_counter++, () =>
                        {
                            // These bytes are computed when the step runs, from the captured
                            // sector.
                            byte[] addr = BitConverter.GetBytes(sector.StartAddress);
                            byte[] size = BitConverter.GetBytes(sector.Size).Take(3).ToArray();
                            if (BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(addr);
                                Array.Reverse(size);
                            }
                            //update progress
                            RaiseSubProgressChanged(GetRandom(10, 30));
                            // The erase payload is the 4-byte big-endian start address followed by
                            // the 3-byte big-endian size.
                            _access.RoutineControl(Routine_Control.Erase_Block, RoutineControl_SubFunction.start,
                                addr.Concat(size).ToArray(), TokenSrc(), Session_Control_Type.Programming_Session);
                            //update progress
                            RaiseSubProgressChanged(GetRandom(31, 60));
                            if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                            {
                                LastFlashError = "Timeout occured while waiting for the executing step";
                            }
                            //update progress
                            RaiseSubProgressChanged(100);
                            return string.IsNullOrEmpty(LastFlashError);
                        }));
                    }
                }
                this.CriticalExecutionCmds.Add(new DelegateCommand("", () =>
                {
                    if (string.IsNullOrEmpty(LastFlashError))
                    {
                        RaiseLogEvent(new Log("Erase process completed", LogLevel.Success, DateTime.Now));
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));
                this.CriticalExecutionCmds.Add(new DelegateCommand("", () =>
                {
                    RaiseLogEvent(new Log("Begin flashing selected software", LogLevel.Info, DateTime.Now));
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));

                //Write all logical contents no retries here this needs to be successfull
                for (int i = 0; i < flashmap.Count(); i++)
                {
                    // Addresses, sizes and data for each write step are computed while the list is
                    // built, not when the step runs.
                    var sector = flashmap[i];
                    if (sector.Type == FlashSectorType.Application)
                    {
                        byte[] addr = BitConverter.GetBytes(sector.StartAddress).ToArray();
                        byte[] size = BitConverter.GetBytes(sector.Size).Take(3).ToArray();
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(addr);
                            Array.Reverse(size);
                        }
                        // After reversal addr[0] is the most significant byte, so this adds 0x80
                        // to the top byte of the download address. Example: 0x00010000 becomes
                        // 0x80010000. The data slices below still read appHex at the unmodified
                        // StartAddress.
                        addr[0] += 0x80;

                        //request app donwload to ECU
                        this.CriticalExecutionCmds.Add(new DelegateCommand("Request app driver download", () =>
                        {
                            //update progress
                            RaiseSubProgressChanged(GetRandom(10, 30));
                            // Each lambda gets its own addr and size, because both arrays are
                            // declared inside this iteration of the loop.
                            _access.Request_Download(addr.ToArray(), size.ToArray(), _facade.ProgrammingSessionType, TokenSrc().Token);
                            //update progress
                            RaiseSubProgressChanged(GetRandom(31, 60));
                            if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                            {
                                LastFlashError = "Timeout occured while waiting for the executing step";
                            }
                            //update progress
                            RaiseSubProgressChanged(100);
                            return string.IsNullOrEmpty(LastFlashError);
                        }));
                        // Each TransferData block carries packagesize - 2, which is 1024 data
                        // bytes.
                        uint packagesize = 1026;//app driver download paylaod 1026
                        byte blockCounter = 0;
                        uint address = sector.StartAddress;
                        // Last address of the sector, inclusive. The loop runs until address has
                        // passed it, so a last block of one byte is sent too.
                        uint end = address + sector.Size - 1;
                        //Downloading app driver
                        while (address <= end)
                        {
                            if (blockCounter < 255)
                                blockCounter += 1;
                            else
                                blockCounter = 0;
                            // Example with a 2500-byte sector: 2500 and then 1476 remaining bytes
                            // exceed 1024, which gives two full blocks with counters 1 and 2. The
                            // last 452 bytes go in a third block. A remainder of exactly 1024
                            // takes the else branch as the last block.
                            if (((1 + end - address) > (packagesize - 2)))
                            {
                                byte[] payLoad = new byte[packagesize - 2];
                                appHex.getDataBytes(address, packagesize - 2, ref payLoad);
                                // The counter and sector index are copied so each lambda keeps the
                                // values of its own block.
                                var tempCounter = blockCounter;
                                var tempsector = i;
                                CriticalExecutionCmds.Add(new DelegateCommand("Application download " + i, () =>
                                {
                                    mylog.Info("Flash : Payload download Sector -> " + tempsector + " Block Counter -> " + tempCounter);
                                    //update progress
                                    RaiseSubProgressChanged(GetRandom(10, 30));
                                    _access.Transfer_Data_Download(tempCounter, payLoad.ToArray(), Session_Control_Type.Programming_Session, TokenSrc().Token);
                                    //update progress
                                    RaiseSubProgressChanged(GetRandom(31, 60));
                                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                                    {
                                        LastFlashError = "Timeout occured while waiting for the executing step";
                                    }
                                    //update progress
                                    RaiseSubProgressChanged(100);
                                    return string.IsNullOrEmpty(LastFlashError);
                                }));
                                address += packagesize - 2;
                            }
                            else
                            {
                                // The last block is sized to whatever remains, from 1 up to 1024
                                // bytes.
                                byte[] payLoad = new byte[1 + end - address];
                                appHex.getDataBytes(address, 1 + end - address, ref payLoad);
                                CriticalExecutionCmds.Add(new DelegateCommand("App driver download " + i, () =>
                                {
                                    //update progress
                                    RaiseSubProgressChanged(GetRandom(10, 30));
                                    // blockCounter is read when the step runs. This is the
                                    // sector's last block, so by then the variable still holds
                                    // this block's counter.
                                    _access.Transfer_Data_Download(blockCounter, payLoad.ToArray(), Session_Control_Type.Programming_Session, TokenSrc().Token);
                                    //update progress
                                    RaiseSubProgressChanged(GetRandom(31, 60));
                                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                                    {
                                        LastFlashError = "Timeout occured while waiting for the executing step";
                                    }
                                    //update progress
                                    RaiseSubProgressChanged(100);
                                    return string.IsNullOrEmpty(LastFlashError);
                                }));
                                // Moving address past end ends the while loop after the last
                                // block.
                                address = sector.StartAddress + sector.Size;
                            }
                        }

                        // Each sector's write ends with its own transfer exit, before the next
                        // sector's request-download.
                        this.CriticalExecutionCmds.Add(new DelegateCommand("transfer exit app driver download", () =>
                        {
                            //update progress
                            RaiseSubProgressChanged(GetRandom(10, 30));
                            _access.Request_Transferexit(Session_Control_Type.Programming_Session, TokenSrc().Token);
                            //update progress
                            RaiseSubProgressChanged(GetRandom(31, 60));
                            if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                            {
                                LastFlashError = "Timeout occured while waiting for the executing step";
                            }
                            //update progress
                            RaiseSubProgressChanged(100);
                            return string.IsNullOrEmpty(LastFlashError);
                        }));
                    }
                }
                this.CriticalExecutionCmds.Add(new DelegateCommand("", () =>
                {
                    if (string.IsNullOrEmpty(LastFlashError))
                    {
                        RaiseLogEvent(new Log("Flashing new software completed..", LogLevel.Success, DateTime.Now));
                    }
                    //update progress
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));
                #endregion
                this.CriticalCheckSumCmds.Add(new DelegateCommand("", () =>
                {
                    mylog.Info("Flash - Verify CRC in all sectors");
                    RaiseLogEvent(new Log("Verify CRC", LogLevel.Info, DateTime.Now));
                    RaiseSubProgressChanged(100);
                    return string.IsNullOrEmpty(LastFlashError);
                }, true));
                // Unlike erase and write, a CRC check is planned for every sector in the map,
                // whatever its type.
                for (int i = 0; i < flashmap.Count(); i++)
                {
                    var sector = flashmap[i];
                    // The CRC-32 starts from 0 and runs over the sector's bytes as taken from the
                    // image.
                    byte[] bArray = appHex.getDataBytesBig(sector.StartAddress, sector.Size);
                    uint crc = 0x00000000;
                    //Calculate CRC
                    crc = Crypt.Crc32.CRC32(bArray, (uint)bArray.Length, crc);
                    // Here the plain StartAddress is sent, without the 0x80 added to the write
                    // requests.
                    byte[] addr = BitConverter.GetBytes(sector.StartAddress);
                    byte[] size = BitConverter.GetBytes(sector.Size).Take(3).ToArray();
                    byte[] padding = new byte[4];
                    byte[] crcBytes = BitConverter.GetBytes(crc);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(addr);
                        Array.Reverse(size);
                        Array.Reverse(crcBytes);
                    }
                    this.CriticalCheckSumCmds.Add(new DelegateCommand("Verify CRC in sector " + i, () =>
                    {
                        //update progress
                        RaiseSubProgressChanged(GetRandom(10, 30));
                        // The payload is 15 bytes: 4-byte address, 3-byte size, 4 zero bytes from
                        // padding, then the 4-byte CRC, all big-endian.
                        _access.RoutineControl(Routine_Control.Verify_CRC, RoutineControl_SubFunction.start,
                            addr.Concat(size).Concat(padding).Concat(crcBytes).ToArray(), TokenSrc(), Session_Control_Type.Programming_Session);
                        //update progress
                        RaiseSubProgressChanged(GetRandom(31, 60));
                        if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                        {
                            LastFlashError = "Timeout occured while waiting for the executing step";
                        }
                        //update progress
                        RaiseSubProgressChanged(100);
                        return string.IsNullOrEmpty(LastFlashError);
                    }));
                }
                // Runs after a successful flash and when setup steps give up. With no SoftReset
                // entry it sends nothing. Both callers ignore its result.
                this.EcuSoftResetCmd = new DelegateCommand("ECU Soft reset", () =>
                {
                    if (_readObjs.ReadParameters.ContainsKey("SoftReset"))
                    {
                        _access.ExecuteGenericRequests("ECUSoftReset", "ECUSoftResetFlash_Completed", new MemoryObj[] { _readObjs.ReadParameters["SoftReset"] },
              TokenSrc(),
              _facade.ProgrammingSessionType);

                        if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                        {
                            LastFlashError = "Timeout occured while waiting for the executing step";
                        }
                    }
                    return string.IsNullOrEmpty(LastFlashError);
                }, true);

                // Reads ReadBB and waits for the reply as a liveness probe. CheckConnection runs
                // it repeatedly.
                this.CheckCommunicationCmd = new DelegateCommand("Checking Communication", () =>
                {
                    if (_readObjs.ReadParameters.ContainsKey("ReadBB"))
                    {
                        _access.ReadParameter(new MemoryObj[] { _readObjs.ReadParameters["ReadBB"] }, TokenSrc(),
                        _facade.ProgrammingSessionType);
                        if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                        {
                            LastFlashError = "Timeout occured while waiting for the executing step";
                        }
                    }
                    return string.IsNullOrEmpty(LastFlashError);
                }, true);
                // Reports the CAN hardware's bus state as the command result, without sending any
                // request to the ECU.
                this.CheckBusStateCmd = new DelegateCommand("Checking CAN Bus State", () =>
                {
                    return _facade.GetChannel.CurrentHardware().GetBusState;
                }, true);
                // Reconnects the channel in the current session using the access manager's connect
                // token, and always reports success.
                this.ReConnectChannelCmd = new DelegateCommand("Reconnecting CAN Channel", () =>
                {
                    _facade.ReConnectDevice(_access.CurrentSessionType, _access.GetConnectTokenSrc());
                    return true;
                }, true);
                // Returns true whether or not the exit was answered. It closes an open transfer
                // after a failure.
                this.TransferExitCmd = new DelegateCommand("Request Transfer exit", () =>
                {
                    _access.Request_Transferexit(Session_Control_Type.Programming_Session, TokenSrc().Token);
                    if (!_autoResetEvent.WaitOne(waitTimeBetweenCmds))
                    {
                        LastFlashError = "Timeout occured while waiting for the executing step";
                    }
                    return true;
                }, true);
            }
            catch (Exception ex)
            {
                // Build errors only set LastFlashError. The lists may be partly filled, and
                // StartFlash refuses to run them.
                mylog.Error(ex.Message, ex);
                LastFlashError = Environment.NewLine + ex.Message;
            }
        }
        /// <summary>
        /// Shared flag. The flash-step handler sets it when a request got no answer while online,
        /// and any answer or successful read clears it. ExecuteCriticalSection reads it to decide
        /// whether to check the bus first.
        /// </summary>
        bool CheckCommunication = false;
        /// <summary>
        /// Check communication
        /// </summary>
        /// <returns></returns>
        private bool CheckConnection()
        {
            // Runs the ReadBB probe until it succeeds, at most 11 times: the first try plus ten
            // retries. Each try may wait up to waitTimeBetweenCmds.
            bool connected = false;
            int retryCount = 0;
            while (!connected)
            {
                connected = CheckCommunicationCmd.Execute();
                if (connected || retryCount >= 10)
                {
                    break;
                }
                retryCount++;
            }
            return connected;
        }
        /// <summary>
        /// check can bus state
        /// </summary>
        /// <returns></returns>
        private bool CheckBusState()
        {
            // Each try reconnects the channel, waits 200 ms, then reads the bus state. There are
            // at most three tries with 500 ms between them, and the result of the last try is
            // returned.
            bool busState = false;
            int retry = 0;
            while (!busState)
            {
                ReConnectChannelCmd.Execute();
                Thread.Sleep(200);
                busState = CheckBusStateCmd.Execute();
                if (busState)
                {
                    RaiseLogEvent(new Log("CAN Bus Active", LogLevel.Info));
                    break;
                }
                else
                {
                    RaiseLogEvent(new Log("CAN Bus Not Active .. Check Cables & Connection now.. DO NOT perform POWER CYCLE !!!", LogLevel.Error));
                }

                if (retry >= 2)
                {
                    break;
                }
                Thread.Sleep(500);
                retry++;
            }
            return busState;
        }
        /// <summary>
        /// Critical section process
        /// </summary>
        private bool ExecuteCriticalSection(double ProgressLimit)
        {
            // Runs CriticalExecutionCmds once, in order. A failing step gets channel recovery, is
            // logged and then throws, so the first failure ends the pass and the caller decides on
            // a rerun. A pass that returns normally has completed every step.
            Dictionary<int, bool> failureCmdList = new Dictionary<int, bool>();
            bool cancellationRequested = false;
            try
            {
                #region "Execute the Critical section again, always retry .. ALways"
                //Execute the commands this needs to be succesful
                foreach (ICmd cmd in this.CriticalExecutionCmds)
                {
                    bool success = false;
                    int retryCount = 0;
                    int retryLoopCounter = 0;
                    while (!success && !cancellationRequested)
                    {
                        // The error text is cleared and the event reset before each attempt. A
                        // leftover signal from an earlier step is therefore dropped before this
                        // step sends its request.
                        LastFlashError = string.Empty;
                        _autoResetEvent.Reset();
                        if (!string.IsNullOrEmpty(cmd.Description))
                        {
                            mylog.Info("Executing Step - " + cmd.Description);
                            if (cmd.DisplayDescription)
                            {
                                RaiseLogEvent(new Log("Executing Step - " + cmd.Description, LogLevel.Info));
                            }
                        }
                        success = cmd.Execute();//Execute Step
                        #region "Handle failures here"
                        if (!success)
                        {
                            try
                            {
                                // Only after a request got no answer while online does it check
                                // the bus and flush the pending frames in the transport layer.
                                if (CheckCommunication)
                                {
                                    if (CheckBusState())
                                    {//Device connected but failed for other reasons including but not limited to
                                     //Flash voltage, device busy , flash to read, communication still alive then reset the state and make the transportflush 
                                        mylog.Info("Trying to re-establish connection. Please wait..");
                                        RaiseLogEvent(new Log("Trying to re-establish connection. Please wait..", LogLevel.Info));
                                        _access.currentstate.GetTransportLayerObject.FlushPendingCFFrames();
                                    }
                                }
                                // The cast to IUdsFacade throws InvalidCastException for other
                                // facades. The catch then sends a transfer exit instead.
                                if (((IUdsFacade)_facade).FlushChannel())
                                {
                                    mylog.Info("RX msg queue flushed");
                                }
                            }
                            catch (Exception ex)
                            {
                                mylog.Warn("Flash flush failed " + ex.Message);
                                TransferExitCmd.Execute();
                            }

                            if (!string.IsNullOrEmpty(cmd.Description))
                            {
                                RaiseLogEvent(new Log("Step - " + cmd.Description + " failed...", LogLevel.Error));
                            }

                            if (failureCmdList.ContainsKey(retryLoopCounter))
                            {
                                failureCmdList[retryLoopCounter] = success;
                            }
                            else
                            {
                                failureCmdList.Add(retryLoopCounter, success);
                            }
                            retryLoopCounter++;
                            retryCount++;
                            // Throwing with the step's error text carries it to the catch below
                            // and on to the caller.
                            throw new Exception(LastFlashError);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(cmd.Description))
                            {
                                mylog.Info("Step - " + cmd.Description + " Completed successfully");
                                if (cmd.DisplayDescription)
                                {
                                    RaiseLogEvent(new Log("Step - " + cmd.Description + " Completed successfully", LogLevel.Success));
                                }
                            }
                        }
                        #endregion

                    }
                    //update progress
                    RaiseFlashProgressChanged(ProgressLimit, false);

                }
                #endregion
            }
            catch (Exception ex)
            {
                RaiseLogEvent(new Log(ex.Message, LogLevel.Error));
                // A transfer exit closes any download the failed step left open, before the error
                // goes up to the critical loop in StartFlash.
                TransferExitCmd.Execute();
                throw ex;
            }

            return failureCmdList.Count <= 0;
        }

        /// <summary>
        /// Start flash process
        /// </summary>        
        public void StartFlash()
        {
            try
            {
                // Clears the log view and resets per-run state. The command lists are rebuilt for
                // every run, so a previous run's lists are never reused.
                ClearView?.Invoke(this, null);
                CriticalEraseStarted = false;
                criticalSectionCount = 1;
                _access.WarningHighLightMessage = HighlightWarningMsg;
                _autoResetEvent.Reset();
                // Cleared so that InitializetheExecutionCmds loads the function driver again for
                // the current image.
                functionDriverHex = null;
                if (appHex == null)
                {
                    LastFlashError = "Please select the Hex file to flash to continue";

                    RaiseLogEvent(new Log(LastFlashError, LogLevel.Warn));
                    // Both early exits restore the idle or offline state, re-enable the tester and
                    // report completion with false, because LastFlashError is set at that point.
                    _access.State = _access.DeviceState == CommunicationState.Offline ? _access.Offlinestate : _access.Initialstate;
                    _facade.RunTester = true;
                    _access.WarningHighLightMessage = string.Empty;
                    FlashProcessCompleted?.Invoke(this, string.IsNullOrEmpty(LastFlashError));
                    return;
                }
                //Initialize flash command lists and Other properties
                this.LastFlashError = string.Empty;
                this.ExecutionCmds.Clear();
                CriticalCheckSumCmds.Clear();
                CriticalExecutionCmds.Clear();
                //Initialize cmds to install basedriver or functiondriver
                this.InitializetheExecutionCmds();
                if (!string.IsNullOrEmpty(this.LastFlashError))
                {
                    RaiseLogEvent(new Log(LastFlashError, LogLevel.Error));
                    RaiseLogEvent(new Log("Please fix the above errors and start the flash process again", LogLevel.Warn));
                    _access.State = _access.DeviceState == CommunicationState.Offline ? _access.Offlinestate : _access.Initialstate;
                    _facade.RunTester = true;
                    _access.WarningHighLightMessage = string.Empty;
                    FlashProcessCompleted?.Invoke(this, string.IsNullOrEmpty(LastFlashError));
                    return;
                }
                //Do Flashing here in a background thread
                RaiseLogEvent(new Log("Start flash process ", LogLevel.Info));
                // Offline mode runs the same steps and is only announced as a simulation.
                if (_access.State == _access.Offlinestate)
                {
                    RaiseLogEvent(new Log("Offline state - Flash Simulation", LogLevel.Success));
                }
                // Flash state and RunTester = false hold until the finally block of the background
                // work restores them.
                _access.State = _access.Flashstate;
                _facade.RunTester = false;
                MainProgress = 1;
                RaiseSubProgressChanged(0);
                RaiseFlashProgressChanged(1);

                // The work below runs inside PerformanceUtils.DoAsync. Its outcome is reported
                // only through FlashProcessCompleted from its finally block.
                PerformanceUtils.DoAsync(() =>
                {
                    try
                    {
                        bool exitCriticalSectionLoop = false;
                        // Each step of the three lists gets an equal share of the bar. Example: 20
                        // setup, 150 critical and 10 CRC commands give 100/180, about 0.56 per
                        // step.
                        double flashProgress = 100.0 / (this.ExecutionCmds.Count + CriticalExecutionCmds.Count + CriticalCheckSumCmds.Count);
                        bool abortFlashing = false;
                        LastFlashError = string.Empty;
                        #region "Flash App in background"
                        //Normal initlization comm
                        foreach (var item in this.ExecutionCmds)
                        {
                            bool success = false;
                            if (!string.IsNullOrEmpty(item.Description))
                            {
                                mylog.Info("Executing Step - " + item.Description);
                                if (item.DisplayDescription)
                                {
                                    RaiseLogEvent(new Log("Executing Step - " + item.Description, LogLevel.Info));
                                }
                            }
                            // Attempts are counted from 1, and the step aborts once the count
                            // passes MaxRetryCount. With the limit of 3, a step runs at most four
                            // times.
                            int retryCount = 1;
                            while (!success && !abortFlashing)
                            {
                                LastFlashError = string.Empty;
                                _autoResetEvent.Reset();
                                success = item.Execute();//Execute Step
                                #region "Handle failures here"
                                if (!success)
                                {

                                    if (!string.IsNullOrEmpty(item.Description))
                                    {
                                        RaiseLogEvent(new Log("Step failed...", LogLevel.Error));
                                        mylog.Error("Step - " + item.Description + " failed...");
                                    }

                                    if (retryCount <= MaxRetryCount)
                                    {

                                        if (!string.IsNullOrEmpty(item.Description))
                                        {
                                            RaiseLogEvent(new Log("Retrying (DO NOT PERFORM POWERCYCLE)....please wait", LogLevel.Warn));
                                            mylog.Warn("Retrying Step - " + item.Description + " " + (retryCount + 1) + ". time .." + item.Description + " failed...");
                                        }

                                    }
                                    else
                                    {
                                        abortFlashing = true;
                                    }
                                    retryCount++;
                                }
                                else
                                {
                                    //Update progress
                                    RaiseFlashProgressChanged(flashProgress);
                                    if (!string.IsNullOrEmpty(item.Description))
                                    {
                                        mylog.Info("Step - " + item.Description + " Completed successfully");
                                        if (item.DisplayDescription)
                                        {
                                            RaiseLogEvent(new Log("Step - " + item.Description + " Completed successfully", LogLevel.Success));
                                        }
                                    }
                                }
                                #endregion
                            }
                            // The loop stops here whether or not the step has a description; only
                            // the log line differs.
                            if (abortFlashing)
                            {
                                if (!string.IsNullOrEmpty(item.Description))
                                {
                                    RaiseLogEvent(new Log("All retries are exhausted, Exiting flash process --> " + LastFlashError, LogLevel.Fatal));
                                }
                                else
                                {
                                    break;
                                }
                                break;
                            }
                        }
                        //throw an exception
                        if (abortFlashing)
                        {
                            // Before giving up, the ECU gets a soft reset request; its result is
                            // not checked.
                            EcuSoftResetCmd.Execute();
                            throw new Exception("Flash process failed with errors. see the information window for detailed error description, Perform a Powercycle and retry!!!");
                        }
                        #endregion
                        #region "Handle Critical section here"

                        //Backup the flash progress
                        var backupProgress = MainProgress;
                        // Rebuilt for each round. Any entry left after the CRC checks forces
                        // another round.
                        Dictionary<int, FlashErrorType> failureCmdList;
                        do
                        {
                            // Each round reruns the erase and write steps from the first one, then
                            // the CRC checks. It repeats while the round aborted or a CRC step
                            // failed.
                            exitCriticalSectionLoop = false;
                            int counter = 0;
                            abortFlashing = false;
                            mylog.Info("Executing critical section - " + criticalSectionCount + ". time");
                            try
                            {
                                // A failed step inside ExecuteCriticalSection throws. The throw
                                // lands in the catch below, which marks the round as aborted.
                                while (!ExecuteCriticalSection(flashProgress) && !exitCriticalSectionLoop)
                                {
                                    MainProgress = backupProgress;
                                    RaiseLogEvent(new Log("All retries are exhausted while executing the critical flash section --> Retrying " + LastFlashError, LogLevel.Fatal));
                                    counter++;
                                    // After MaxRetryCount reruns the user is asked. Cancel sets
                                    // exitCriticalSectionLoop, which ends this loop.
                                    if (counter >= MaxRetryCount)
                                    {
                                        mylog.Info("Most critical blocks retry reached ..");
                                        // Dispatcher.Invoke blocks this worker thread until the
                                        // user answers the dialog on the UI thread.
                                        Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            if (MessageBox.Show(Application.Current.MainWindow, "Non-Recoverable Flash error occured, Check the connection or the error logs in the Information Window, DO NOT RESTART the device." + Environment.NewLine +
                                        "Press Ok to execute the Critical section again or Cancel to exit the process", "Critical Flash Process error", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                                            {
                                                exitCriticalSectionLoop = true;
                                            }
                                        }));
                                    }
                                }
                                // Progress reached after a full pass becomes the restore point for
                                // later reruns.
                                backupProgress = MainProgress;
                            }
                            catch (Exception ex)
                            {
                                abortFlashing = true;
                                mylog.Info("Cricitical block execution - unsuccessful " + ex.Message);
                            }

                            failureCmdList = new Dictionary<int, FlashErrorType>();
                            // CRC checks run only when every erase and write step of this round
                            // succeeded.
                            if (!abortFlashing)
                            {
                                #region "CRC"
                                abortFlashing = false;
                                //This needs to be successfull
                                try
                                {
                                    exitCriticalSectionLoop = false;
                                    foreach (ICmd cmd in this.CriticalCheckSumCmds)
                                    {
                                        // Each CRC step gets one attempt per round. retryCount
                                        // stays 0, so the test just below passes unless the round
                                        // has already aborted.
                                        int retryCount = 0;
                                        if (!string.IsNullOrEmpty(cmd.Description))
                                        {
                                            mylog.Info("Executing Step - " + cmd.Description);
                                            if (cmd.DisplayDescription)
                                            {
                                                RaiseLogEvent(new Log("Executing Step - " + cmd.Description, LogLevel.Info));
                                            }
                                        }
                                        int retryLoopCounter = 0;
                                        if (retryCount == 0 && !abortFlashing)
                                        {
                                            LastFlashError = string.Empty;
                                            _autoResetEvent.Reset();
                                            if (!cmd.Execute())//Execute Step
                                            {
                                                try
                                                {
                                                    ((IUdsFacade)_facade).FlushChannel();
                                                }
                                                catch (Exception ex)
                                                {
                                                    mylog.Warn("Flash flush failed " + ex.Message);
                                                }
                                                if (!string.IsNullOrEmpty(cmd.Description))
                                                {
                                                    RaiseLogEvent(new Log("Step failed...", LogLevel.Error));
                                                    RaiseLogEvent(new Log("Retrying (DO NOT PERFORM POWERCYCLE)....please wait", LogLevel.Warn));
                                                    mylog.Error("Step - " + cmd.Description + " failed...!");

                                                    mylog.Warn("Retrying Step - " + cmd.Description + " " + (retryLoopCounter + 1) + ". time ..");
                                                }
                                                // The entry is keyed by the attempt number, which is
                                                // 0 here, and stores LastFlashErrorType. That type
                                                // is not cleared between steps and holds whatever a
                                                // handler last wrote.
                                                if (failureCmdList.ContainsKey(retryLoopCounter))
                                                {
                                                    failureCmdList[retryLoopCounter] = LastFlashErrorType;
                                                }
                                                else
                                                {
                                                    failureCmdList.Add(retryLoopCounter, LastFlashErrorType);
                                                }
                                                // No answer aborts the round through the throw
                                                // below, whose catch also sends a transfer exit. A
                                                // negative answer stops the CRC loop by break with
                                                // the failure recorded. Either way the round
                                                // repeats.
                                                if (LastFlashErrorType == FlashErrorType.No_Resp)
                                                {
                                                    abortFlashing = true;
                                                }
                                                else
                                                {
                                                    mylog.Error("Adding result in failure dictionary " + retryLoopCounter);
                                                    break;
                                                }
                                                retryLoopCounter++;
                                                throw new Exception("Checksum exec failed");
                                            }
                                            else
                                            {
                                                if (!string.IsNullOrEmpty(cmd.Description))
                                                {
                                                    mylog.Info("Step - " + cmd.Description + " Completed successfully");
                                                    if (cmd.DisplayDescription)
                                                    {
                                                        RaiseLogEvent(new Log("Step - " + cmd.Description + " Completed successfully", LogLevel.Success));
                                                    }
                                                }
                                            }
                                        }
                                        if (abortFlashing)
                                        {
                                            if (!string.IsNullOrEmpty(cmd.Description))
                                            {
                                                RaiseLogEvent(new Log("All retries are exhausted, Exiting flash process --> " + LastFlashError, LogLevel.Fatal));
                                            }
                                            else
                                            {
                                                break;
                                            }
                                            break;
                                        }
                                        RaiseFlashProgressChanged(flashProgress);
                                    }
                                    // The success line is logged only if the last step left no
                                    // error.
                                    if (string.IsNullOrEmpty(LastFlashError))
                                    {
                                        RaiseLogEvent(new Log("CRC verification successful.", LogLevel.Success, DateTime.Now));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    TransferExitCmd.Execute();
                                    mylog.Error(ex.Message, ex);
                                }
                                #endregion
                            }
                            if (abortFlashing || failureCmdList.Count > 0)
                            {
                                // Example: criticalSectionCount starts at 1, so rounds 1 and 2
                                // fail without asking. When round 3 fails the user is asked. OK
                                // sets the count to 0 and the increment below makes it 1, so the
                                // question comes back after three more failed rounds; Cancel
                                // leaves the loop.
                                if (criticalSectionCount >= MaxRetryCount)
                                {
                                    mylog.Info("Most critical section retry reached .." + criticalSectionCount);
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        if (MessageBox.Show(Application.Current.MainWindow, "Some sectors are incorrectly programmed, Check the connection or the error logs in the Information Window, DO NOT RESTART the device." + Environment.NewLine +
                                    "Press Ok to execute the Critical section again or Cancel to exit the process", "Critical Flash Process error", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                                        {
                                            exitCriticalSectionLoop = true;
                                        }
                                        else
                                        {
                                            criticalSectionCount = 0;
                                        }
                                    }));

                                }
                                if (exitCriticalSectionLoop)
                                {
                                    break;
                                }
                                RaiseLogEvent(new Log("Flash process step failed, retrying Critical section --> " + LastFlashError, LogLevel.Fatal));
                                // The bar goes back to the saved restore point, so a rerun counts
                                // from there.
                                MainProgress = backupProgress;
                                criticalSectionCount++;
                            }
                        } while (abortFlashing || failureCmdList.Count > 0);

                        #endregion
                        // Success needs a round with no abort, no cancelled dialog and no failed
                        // CRC step. The ECU then gets a soft reset.
                        if (!abortFlashing && !exitCriticalSectionLoop && failureCmdList.Count == 0)
                        {
                            RaiseSubProgressChanged(100, true);
                            RaiseFlashProgressChanged(100, true);
                            RaiseLogEvent(new Log("Flash process completed successfully...", LogLevel.Success));
                            EcuSoftResetCmd.Execute();
                        }
                        else
                        {
                            throw new Exception("Flash process failed with errors, see the information window for detailed error description");
                        }
                    }
                    catch (Exception ex)
                    {
                        mylog.Error(ex.ToString(), ex);
                        // The exception text becomes LastFlashError, which the finally block turns
                        // into a false result.
                        LastFlashError = ex.Message;
                    }
                    finally
                    {
                        // Runs on every outcome of the background work. It restores the idle or
                        // offline state, re-enables the tester, clears the warning and reports
                        // success only when LastFlashError is empty.
                        _access.State = _access.DeviceState == CommunicationState.Offline ? _access.Offlinestate : _access.Initialstate;
                        _facade.RunTester = true;
                        _access.WarningHighLightMessage = string.Empty;
                        FlashProcessCompleted?.Invoke(this, string.IsNullOrEmpty(LastFlashError));

                    }
                });
            }
            catch (Exception ex)
            {
                mylog.Error(ex.ToString(), ex);
                // Exceptions raised before the background work starts go back to the caller after
                // logging.
                throw ex;
            }
        }
        #region "local Vars"
        private ReadParametersObjs _readObjs;
        private AbsAccessManager _access;
        /// <summary>
        /// Facade of the protocol that was connected when this flasher was created. Its events
        /// release the waits of the running steps.
        /// </summary>
        private IFacade _facade;
        /// <summary>
        /// Single wait handle shared by the steps and the facade handlers. Steps reset it before
        /// sending and handlers set it when the awaited answer arrives, so only one step may be in
        /// flight at a time.
        /// </summary>
        private AutoResetEvent _autoResetEvent;
        private Logger mylog = Logger.GetLogger();
        #endregion
    }
}
