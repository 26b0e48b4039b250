/*
 * Runs a scripted service procedure. A sequence stream is parsed once by SeqParser into a fixed
 * array of Code slots; the stream is either an embedded resource chosen from InternalSequences and
 * the connected protocol, or one the caller supplies. runInterpreter then walks these slots from
 * index 0 until it meets a slot whose Command is 0. COMMENT and IMAGE feed text and pictures to
 * the IWizard, and BREAK pauses for continueInterpreter. SLEEP hands over to a repeating timer,
 * and KWP sends a request to the wizard and waits for its completion event. That event's result
 * resumes the walk, repeats the same command while the result is pending, or ends the run as
 * failed. Start, progress and end go out through three events, and the page counters computed
 * while parsing drive the "n/m" text shown at each BREAK. Each resumption runs on the thread that
 * raised the timer tick or the wizard event.
 */
using System;
using System.ComponentModel;
using System.Timers;
using RaceAbsLogging;
using RaceAbsLogic.Interfaces;
using RaceAbsModel.DeviceService;
using RaceAbsViewMvvm.Interface;

namespace RaceAbsViewMvvm.Sequenzen
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;

    using RaceAbsLogic.AbsAccess;

    public sealed class SeqInterpreter
    {
        private readonly IWizard mWizard ;
        /// <summary>
        /// Sized to 400 slots by the constructor. Slots past the last parsed command keep the
        /// default Code, whose Command is 0, and that 0 is what ends the run loop. A longer
        /// sequence throws while parsing.
        /// </summary>
        private readonly Code [ ] mSequenceCode ;
        /// <summary>
        /// Index of the command to execute next. Each case advances it before returning, so after a
        /// SLEEP or KWP it already points past that command. The code-2 re-poll steps it back by
        /// one.
        /// </summary>
        private int mCodeIndex ;
        /// <summary>
        /// Number of parsed commands, set once at the end of readSequence and used as the
        /// denominator of the progress percentage.
        /// </summary>
        private int mCommandCount ;
        /// <summary>
        /// Repeating countdown timer for SLEEP. Its Interval is also the shortest wait a sequence
        /// may contain.
        /// </summary>
        private readonly System.Timers.Timer mTimer ;
        /// <summary>
        /// One-shot timeout, started when a routine first answers with code 2. When it elapses it
        /// only sets exitInterpreter, and the next code-2 reply turns that into a failure.
        /// </summary>
        private readonly System.Timers.Timer exitTimer ;
        /// <summary>
        /// COMMENT text gathered since it was last handed to the wizard. BREAK, SLEEP, a reset and
        /// the end of a run clear it, but KWP does not, so failure text appended by the completion
        /// handler joins it.
        /// </summary>
        private readonly StringBuilder mComment ;
        /// <summary>
        /// True from InterpreterStarted until OnInterpreterDone, including while paused at a BREAK.
        /// </summary>
        private bool mActive ;
        /// <summary>
        /// False only while paused at a BREAK or when no run is under way. A pending SLEEP or KWP
        /// keeps it true, which is why continueInterpreter ignores calls during those waits.
        /// </summary>
        private bool mRunning ;
        /// <summary>
        /// Used only while parsing: the loop whose start was read and whose end is still missing.
        /// BREAKs inside it count several pages, and SEQ_LOOP_END takes this object to share.
        /// </summary>
        private InstructionsLoop mLoop ;
        /// <summary>
        /// Pages counted while parsing: one per BREAK, or the loop count for a BREAK inside a loop,
        /// plus one after the last command. Exposed less one as Steps.
        /// </summary>
        private int mSteps ;
        /// <summary>
        /// Runtime page counter, raised by each executed BREAK and once more at the end. Exposed
        /// less one as Step.
        /// </summary>
        private int mStep ;
        /// <summary>
        /// Set by exitTimer_Tick when the routine timeout elapses. While it is set, progress events
        /// are suppressed.
        /// </summary>
        private bool exitInterpreter ;
        /// <summary>
        /// Comment texts grouped by page index, using the value of Steps at parse time. Comments
        /// before the first BREAK are not stored, because Steps is -1 then.
        /// </summary>
        public Dictionary<int, List<string>> MainSteps = new Dictionary<int, List<string>>();

        /// <summary>
        /// Raised by runInterpreter(true) only on a fresh start, not on resuming.
        /// </summary>
        public event EventHandler InterpreterStarted;
        /// <summary>
        /// Raised once per run: with null on normal completion, with the wizard's failed args, or
        /// with cancelled args that wrap the routine or timeout message.
        /// </summary>
        public event EventHandler<AsyncCompletedEventArgs> InterpreterDone;
        /// <summary>
        /// Raised for each executed COMMENT, BREAK, SLEEP, KWP, LOOP and IMAGE with the current
        /// command and a 0 to 100 percentage. Unknown commands raise nothing, and nothing is raised
        /// while the timeout flag is set.
        /// </summary>
        public event InterpreterProgressChangedEventHandler InterpreterProgressChanged;

        /// <summary>
        /// Name of the last routine requested through KWP, except PressureReleaseResult. A failing
        /// result poll is therefore looked up under the request that came before it.
        /// </summary>
        private string currentRoutine = string.Empty;

        /// <summary>
        /// Troubleshooting hints keyed by routine name. A failure with code 3 or above appends the
        /// hint for currentRoutine, or the default text when that name is not a key.
        /// </summary>
        private Dictionary<string, string> RoutineTroubleShoot = new Dictionary<string, string>
        {
            { "PressureReleaseRequest_3", "Restart the procedure and make sure to press and release completely the brake pedal at least 5 times " },
            { "PressureReleaseRequest_4A", "Restart the procedure and make sure to open the Bleeding screw 3 during the step " },
            { "PressureReleaseRequest_4F", "Restart the procedure and make sure to press and release completely the brake pedal at least 5 times " },
        };

        /// <summary>
        /// mSteps less one. With three BREAKs outside loops, parsing ends with mSteps 4, so Steps
        /// is 3. At run time the first BREAK then shows no counter, the second "1/2" and the third
        /// "2/2". It reads -1 during parsing until the first BREAK.
        /// </summary>
        public int Steps
        {
            get
            {
                return mSteps - 1;
            }
        }


        /// <summary>
        /// mStep less one, so -1 before any BREAK has run. SLEEP shows it as the current page.
        /// </summary>
        public int Step
        {
            get
            {
                return mStep - 1;
            }
        }

        private readonly Logger mLogger = Logger.GetLogger();

        /// <summary>
        /// Prefix and fallback text for the troubleshooting line that failures append to mComment.
        /// </summary>
        private string optionalTrblShootHeader = "TroubleShooting --> ";
        private string optionTrblShootDefaultMsg = "Fix all the faults and follow the steps properly where applicable and try again";

        #region INNER CLASSES

        /// <summary>
        /// Runtime command kinds. Values start at 1, so the default 0 of an unused Code slot marks
        /// the end of the sequence.
        /// </summary>
        public enum Commands
        {
            BREAK = 1,
            COMMENT = 2,
            LOOP = 3,
            GOTO = 4,
            SLEEP = 5,
            KWP = 6,
            IMAGE = 7,
        }

        /// <summary>
        /// Base payload; it keeps the slot index it was created for. BREAK slots carry a plain
        /// instance.
        /// </summary>
        public class Instructions
        {
            private int mIndex ;

            public Instructions(int index)
            {
                mIndex = index ;
            }
        }

        /// <summary>
        /// Payload for COMMENT: one line of text, appended to mComment when the command runs.
        /// </summary>
        private class InstructionsComment : Instructions
        {
            private string mComment ;

            public InstructionsComment(int index, string comment) : base(index)
            {
                mComment = comment ;
            }

            public string Comment
            {
                get
                {
                    return mComment ;
                }
                set
                {
                    mComment = value ;
                }
            }
        }

        /// <summary>
        /// Payload for both the start slot and the end slot of one loop. The same object sits at
        /// IndexStart and IndexEnd, and Counter changes while running.
        /// </summary>
        private class InstructionsLoop : Instructions
        {
            private int mCounter ;
            private readonly int mRepeats ;
            private int mIndexStart ;
            private int mIndexEnd ;

            /// <summary>
            /// indexEnd is 0 when created at the loop start and is set once the matching end is
            /// parsed.
            /// </summary>
            public InstructionsLoop(int index, int counter, int indexStart, int indexEnd) : base(index)
            {
                mCounter = counter ;
                mRepeats = counter ;
                mIndexStart = indexStart ;
                mIndexEnd = indexEnd ;
            }

            /// <summary>
            /// Remaining passes. At parse time it still equals the count read, and BREAK counting
            /// relies on that.
            /// </summary>
            public int Counter
            {
                get
                {
                    return mCounter ;
                }
                set
                {
                    mCounter = value ;
                }
            }

            /// <summary>
            /// The loop's count as read; Counter starts from it each time the loop is entered.
            /// </summary>
            public int Repeats
            {
                get
                {
                    return mRepeats ;
                }
            }

            public int IndexStart
            {
                get
                {
                    return mIndexStart ;
                }
                set
                {
                    mIndexStart = value ;
                }
            }

            public int IndexEnd
            {
                get
                {
                    return mIndexEnd ;
                }
                set
                {
                    mIndexEnd = value ;
                }
            }
        }

        private class InstructionsGoto : Instructions
        {
            private int mIndexJump ;

            public InstructionsGoto(int index, int indexJmp) : base(index)
            {
                mIndexJump = indexJmp ;
            }

            public int IndexJump
            {
                get
                {
                    return mIndexJump ;
                }
                set
                {
                    mIndexJump = value ;
                }
            }
        }

        /// <summary>
        /// Payload for SLEEP: the wait, in the same unit as mTimer.Interval (milliseconds) that it
        /// is checked against and counted down by.
        /// </summary>
        private class InstructionsSleep : Instructions
        {
            private int mTime ;

            public InstructionsSleep(int index, int time) : base(index)
            {
                mTime = time ;
            }

            public int Time
            {
                get
                {
                    return mTime ;
                }
                set
                {
                    mTime = value ;
                }
            }
        }

        /// <summary>
        /// Payload for KWP: the request name passed to the wizard. Its prefix chooses a session
        /// change, a soft reset or a routine request.
        /// </summary>
        private class InstructionsKwp : Instructions
        {
            private string mParamName ;

            public InstructionsKwp(int index, string param) : base(index)
            {
                mParamName = param ;
            }

            public string ParamName
            {
                get
                {
                    return mParamName ;
                }
                set
                {
                    mParamName = value ;
                }
            }
        }

        /// <summary>
        /// Payload for IMAGE: the name of an embedded resource under the Sequenzen namespace.
        /// </summary>
        private class InstructionsImage : Instructions
        {
            private string mImage ;

            public InstructionsImage(int index, string image) : base(index)
            {
                mImage = image ;
            }

            public string Image
            {
                get
                {
                    return mImage ;
                }
                set
                {
                    mImage = value ;
                }
            }
        }

        /// <summary>
        /// One program slot. Because it is a struct in an array, unused slots are all-default, with
        /// Command 0 and Instruction null.
        /// </summary>
        public struct Code
        {
            public Commands Command ;
            public Instructions Instruction ;
        }

        #endregion INNER CLASSES

        /// <summary>
        /// Embedded sequences the first constructor can load. loadSequence maps each to a resource;
        /// on the KWP protocol only the first three are available.
        /// </summary>
        public enum InternalSequences
        {
            RepairBleeding_Standard = 0,
            RepairBleeding_BanacedBar = 1,
            RepairBleeding_LLRR = 2,
            RepairBleeding_EBR = 3,
            Increase_Pressure = 4,
            Decrease_Pressure = 5,
            Actuator_Test = 6,
            BIV_Leakage_Test = 7,
            Piping_Check = 8,
            Brake_Inlet_Valve_Actuation = 9,
            Brake_Outlet_Valve_Actuation = 10,
            Backup_Seperation_Valve_Actuation = 11,
            Simulator_Seperation_Valve_Actuation = 12,
            BIVs = 13,
            BIVc1 = 14,
            BIVc2 = 15,
            BOVs = 16,
            BOVc1 = 17,
            BOVc2 = 18,
            SSVs = 19,
            SSVc = 20,
            BSV = 21,
            Pressure_Sensor_Calibration = 22,
            Actuator_Calibration = 23,
            Actuator_Calibration_Standard = 24,
            Master_Volume_Check = 25,
            Pedal_Weg_Simulator = 26,
            Pump_Lock = 27,
            Pump_Unlock = 28,
            PWM_Offset_Calibration = 29,
            Online_Defragmentation = 30,
            Reset_Pressure_Sensor_Offset = 31,
        }

        /// <summary>
        /// loadSequence runs before this constructor's body and outside the other constructor's
        /// try. An unsupported sequence therefore throws to the caller instead of showing a message
        /// box.
        /// </summary>
        public SeqInterpreter(IWizard wizard, InternalSequences sequence, int intervalTimer, int exitTimer)
        : this(wizard, loadSequence(sequence), intervalTimer, exitTimer)
        {
        }

        /// <summary>
        /// Sets up state, timers and the wizard subscription, then parses the whole stream. Any
        /// exception, including a parse error that readSequence logs and rethrows, is shown in a
        /// message box and the constructor still completes.
        /// </summary>
        public SeqInterpreter(IWizard wizard, Stream sequence, int intervalTimer, int exitTimer)
        {
            try
            {
                mSequenceCode = new Code[400] ;
                mCodeIndex = 0 ;
                mComment = new StringBuilder() ;
                mActive = false ;
                mRunning = false ;
                mSteps = 0 ;
                currentRoutine = string.Empty;
                mWizard = wizard ;
                // Subscribed here and again in runInterpreter after a -=, so a run holds exactly
                // one subscription.
                mWizard.IOControlByLocalIdentifierCompleted += mWizard_IOControlByLocalIdentifierCompleted ;
                mTimer = new System.Timers.Timer() ;
                mTimer.Elapsed += mTimer_Tick ;
                mTimer.Enabled = false ;
                // Also the granularity of SLEEP: each tick removes this many milliseconds from the
                // wizard's countdown.
                mTimer.Interval = intervalTimer ;
                this.exitTimer = new System.Timers.Timer();
                this.exitTimer.Elapsed += exitTimer_Tick;
                this.exitTimer.Enabled = false;
                // Fires once per enabling. The code-2 handler enables it again only when it is
                // off.
                this.exitTimer.AutoReset = false;
                this.exitTimer.Interval = exitTimer;
                // Parsing fills mSequenceCode, mSteps, mCommandCount and MainSteps, and the parser
                // is disposed afterwards.
                using (SeqParser sequenceParser = new SeqParser(sequence))
                {
                    readSequence(sequenceParser) ;
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message,"Sequence Error", MessageBoxButtons.OK);
            }
        }
        /// <summary>
        /// Only marks the timeout. The run is ended not here but at the next code-2 routine reply.
        /// </summary>
        void exitTimer_Tick(object sender, ElapsedEventArgs e)
        {
            exitTimer.Enabled = false;
            exitInterpreter = true;
        }

        /// <summary>
        /// Shared access manager, read for the connected protocol when choosing a resource and for
        /// the device state when judging routine code 15.
        /// </summary>
        private static AbsAccessManager _access = AbsAccessManager.Instance();
        public int CommandCount
        {
            get
            {
                return mCommandCount ;
            }
        }

        public bool IsActive
        {
            get
            {
                return mActive ;
            }
        }

        public bool IsRunning
        {
            get
            {
                return mRunning ;
            }
        }

        /// <summary>
        /// Clears state for a new run. runInterpreter calls it before each fresh start.
        /// </summary>
        public void resetInterpreter()
        {
            currentRoutine = string.Empty;
            // Paused at a BREAK, this also rewinds to the first command and step and drops
            // pending text. While a SLEEP or KWP is pending, only currentRoutine is cleared.
            if (!IsRunning)
            {
                mCodeIndex = 0 ;
                mStep = 0 ;
                mComment.Length = 0 ;
            }
        }

        public void runInterpreter()
        {
            // Refused while paused at a BREAK, because mActive is still true. A fresh start needs
            // a finished or unused instance. The end of a run released both timers and the
            // wizard's results, so they are attached again here, once each, and a timeout flag
            // that the last run left set is cleared.
            if (!IsActive && !IsRunning)
            {
                mWizard.IOControlByLocalIdentifierCompleted -= mWizard_IOControlByLocalIdentifierCompleted ;
                mWizard.IOControlByLocalIdentifierCompleted += mWizard_IOControlByLocalIdentifierCompleted ;
                mTimer.Elapsed -= mTimer_Tick ;
                mTimer.Elapsed += mTimer_Tick ;
                exitTimer.Elapsed -= exitTimer_Tick ;
                exitTimer.Elapsed += exitTimer_Tick ;
                exitInterpreter = false ;
                resetInterpreter();
                runInterpreter(true);
            }
        }

        /// <summary>
        /// Resumes after a BREAK. Calls are ignored unless a run is active and paused, so they have
        /// no effect during SLEEP or KWP waits.
        /// </summary>
        public void continueInterpreter()
        {
            if (IsActive && !IsRunning)
            {
                runInterpreter(false) ;
            }
        }

        /// <summary>
        /// Walks commands from mCodeIndex until a slot with Command 0. COMMENT, LOOP, IMAGE and
        /// unknown commands run straight on. BREAK, SLEEP and KWP publish their text and return,
        /// and continueInterpreter, mTimer_Tick or the wizard's completion event resumes the run.
        /// Reaching the end counts one more page, shows End and raises InterpreterDone.
        /// </summary>
        private void runInterpreter(bool startInterpreter)
        {
            if (startInterpreter)
            {
                OnInterpreterStarted() ;
            }
            while (mSequenceCode[mCodeIndex].Command != 0)
            {
                switch (mSequenceCode[mCodeIndex].Command)
                {
                    case Commands.COMMENT:
                        {
                            // reset the command statusbar inmage
                            mWizard.SetCommandExeStatus(TestingExeStatus.None, "");

                            InstructionsComment comment =
                                mSequenceCode[mCodeIndex].Instruction as InstructionsComment ;
                            if (comment != null)
                            {
                                mComment.AppendLine(comment.Comment) ;
                            }
                            mRunning = true ;
                            OnInterpreterProgressChanged() ;
                            mCodeIndex++ ;
                            break ;
                        }
                    case Commands.BREAK:
                        {
                            // Clearing mRunning is what lets continueInterpreter resume from here.
                            mRunning = false ;
                            OnInterpreterProgressChanged() ;
                            mCodeIndex++ ;
                            // The page number before this BREAK is counted. Page 0 and a page
                            // equal to Steps show no counter, and the total shown is Steps - 1.
                            int step = mStep ;
                            mStep++ ;
                            if (step > 0 && step != Steps)
                            {
                                mWizard.Step = string.Format("{0}/{1}", step, Steps - 1) ;
                            }
                            // The text gathered since the last publish becomes the page text and
                            // is then cleared.
                            mWizard.Comment = mComment.ToString() ;
                            mComment.Length = 0 ;
                            return ;
                        }
                    case Commands.SLEEP:
                        {
                            // A SLEEP slot without its payload is logged and skipped. With it, the
                            // page and text are published and the timer counts CountdownSleep down
                            // before resuming.
                            InstructionsSleep sleep = mSequenceCode[mCodeIndex].Instruction as InstructionsSleep ;
                            mRunning = true ;
                            OnInterpreterProgressChanged() ;
                            mCodeIndex++ ;
                            if (sleep != null)
                            {
                                mWizard.Step = string.Format("{0}/{1}", Step, Steps - 1) ;
                                mWizard.Comment = mComment.ToString() ;
                                mWizard.CountdownSleep = sleep.Time ;
                                mComment.Length = 0 ;
                                // mCodeIndex already points past this SLEEP, so mTimer_Tick
                                // resumes with the next command.
                                mTimer.Enabled = true ;
                                return ;
                            }
                            mLogger.Debug(
                                $"Skip comand: {mSequenceCode[mCodeIndex].Command.ToString()}") ;
                            break ;
                        }
                    case Commands.KWP:
                        {
                            // reset the command statusbar inmage
                            mWizard.SetCommandExeStatus(TestingExeStatus.None, "");

                            InstructionsKwp kwp = mSequenceCode[mCodeIndex].Instruction as InstructionsKwp;
                            mRunning = true;
                            OnInterpreterProgressChanged();
                            mCodeIndex++;


                            // Every branch returns without running further. The walk continues
                            // only when the wizard raises IOControlByLocalIdentifierCompleted,
                            // which calls runInterpreter again. mComment is published but kept, so
                            // a failure text appended later is shown together with it.
                            if (kwp != null)
                            {
                                mWizard.Comment = mComment.ToString();
                                // Exceptions thrown directly by ChangeSession or EcuSoftReset are
                                // only logged here.
                                if (kwp.ParamName.StartsWith("SessionChange"))
                                {
                                    try
                                    {
                                        mWizard.ChangeSession(kwp.ParamName);
                                    }
                                    catch (Exception ex)
                                    {
                                        mLogger.Error(ex.Message, ex);
                                    }
                                }
                                else if (kwp.ParamName.StartsWith("ECUSoftReset"))
                                {
                                    try
                                    {
                                        mWizard.EcuSoftReset(kwp.ParamName);
                                    }
                                    catch (Exception ex)
                                    {
                                        mLogger.Error(ex.Message, ex);
                                    }
                                }
                                else
                                {
                                    // PressureReleaseResult polls an earlier request, so
                                    // currentRoutine keeps that request's name for the
                                    // troubleshooting lookup. For example,
                                    // PressureReleaseRequest_3 followed by a failing
                                    // PressureReleaseResult yields the hint stored under
                                    // PressureReleaseRequest_3.
                                    if (!kwp.ParamName.Equals("PressureReleaseResult"))
                                    {
                                        currentRoutine = kwp.ParamName;
                                    }
                                        
                                    mWizard.IOControlByLocalIdentifierAsync(kwp.ParamName);
                                }
                                
                                return;
                            }
                             mLogger.Debug(
                                $"Skip comand: {mSequenceCode[mCodeIndex].Command.ToString()}");
                            break ;
                        }
                    case Commands.LOOP:
                        {
                            InstructionsLoop loop = mSequenceCode[mCodeIndex].Instruction as InstructionsLoop ;
                            if (loop != null)
                            {
                                // Loop start and loop end share one InstructionsLoop. At the start
                                // index the counter is set to the loop's count, so a run started
                                // again repeats the body as often as the first. At the end the
                                // counter is decremented and, while it is non-zero, execution
                                // jumps back to the start, and the ++ below moves to the first
                                // body command. Counter 3 runs the body three times.
                                if (loop.IndexStart == mCodeIndex)
                                {
                                    loop.Counter = loop.Repeats ;
                                }
                                if (loop.IndexEnd == mCodeIndex)
                                {
                                    loop.Counter-- ;
                                    if (loop.Counter != 0)
                                    {
                                        mCodeIndex = loop.IndexStart ;
                                    }
                                }
                            }
                            mRunning = true ;
                            OnInterpreterProgressChanged() ;
                            mCodeIndex++ ;
                            break ;
                        }
                    case Commands.IMAGE:
                        {
                            InstructionsImage image =
                                mSequenceCode[mCodeIndex].Instruction as InstructionsImage ;
                            if (image != null)
                            {
                                // loadImage returns null for an empty name or a missing resource,
                                // and that null is passed on to StepImage as is.
                                mWizard.StepImage = loadImage(image.Image) ;
                            }
                            mRunning = true ;
                            OnInterpreterProgressChanged() ;
                            mCodeIndex++ ;
                            break ;
                        }
                    default:
                        {
                            // Unknown commands are skipped without a progress event.
                            mRunning = true ;
                            mCodeIndex++ ;
                            break ;
                        }
                }
            }
            // Counts the final page that readSequence added with its closing mSteps++.
            mStep++ ;
            mWizard.Step = "End" ;
            OnInterpreterDone(null) ;
        }

        /// <summary>
        /// Resolves a sequence to an embedded .seq resource. On the KWP protocol only the three
        /// RepairBleeding variants exist, and others throw InvalidOperationException. Otherwise
        /// every enum member has a resource, with BSV and Backup_Seperation_Valve_Actuation sharing
        /// one, so only values outside the enum reach the ArgumentOutOfRangeException. A name that
        /// is not embedded yields null from GetManifestResourceStream.
        /// </summary>
        private static Stream loadSequence(InternalSequences sequence)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            if (_access.GetConnectedProtocol == RaceAbs_Protocol.KWP)
            {
                switch (sequence)
                {
                    case InternalSequences.RepairBleeding_Standard:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACEAb8IIent.RACEAb8IIent.seq");

                    case InternalSequences.RepairBleeding_BanacedBar:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACEAb8IIent_BB.RACEAb8IIent_BB.seq");

                    case InternalSequences.RepairBleeding_LLRR:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACEAb8II_L_R_V2.RACEAb8II_L_R_V2.seq");
                }

                throw new InvalidOperationException("Internal sequence could not be founded.") ;
            }
            else
            {
                switch (sequence)
                {
                    case InternalSequences.RepairBleeding_Standard:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACEAb9IIent.RACEAb9IIent.seq");

                    case InternalSequences.RepairBleeding_BanacedBar:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACEAb9IIent_BB.RACEAb9IIent_BB.seq");

                    case InternalSequences.RepairBleeding_LLRR:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACEAb9II_L_R_V2.RACEAb9II_L_R_V2.seq");

                    case InternalSequences.RepairBleeding_EBR:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Repair_Bleed.RACE_Repair_Bleed.seq");

                    case InternalSequences.Increase_Pressure:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Pressure_Increase.RACE_Pressure_Increase.seq");

                    case InternalSequences.Decrease_Pressure:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Pressure_Decrease.RACE_Pressure_Decrease.seq");

                    case InternalSequences.Actuator_Test:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_Test.RACE_Actuator_Test.seq");

                    case InternalSequences.BIV_Leakage_Test:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_BIV_Leakage_Test.RACE_BIV_Leakage_Test.seq");

                    case InternalSequences.Piping_Check:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Piping_Check.RACE_Piping_Check.seq");

               case InternalSequences.Brake_Inlet_Valve_Actuation:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_BIV_All.RACE_Actuator_BIV_All.seq");

               case InternalSequences.Brake_Outlet_Valve_Actuation:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_BOV_All.RACE_Actuator_BOV_All.seq");

               case InternalSequences.BSV:
               case InternalSequences.Backup_Seperation_Valve_Actuation:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_BSV.RACE_Actuator_BSV.seq");

               case InternalSequences.Simulator_Seperation_Valve_Actuation:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_SSV_All.RACE_Actuator_SSV_All.seq");

               case InternalSequences.BIVs:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_BIVs.RACE_Actuator_BIVs.seq");

               case InternalSequences.BIVc1:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_BIVc1.RACE_Actuator_BIVc1.seq");

               case InternalSequences.BIVc2:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_BIVc2.RACE_Actuator_BIVc2.seq");

               case InternalSequences.BOVs:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_BOVs.RACE_Actuator_BOVs.seq");

               case InternalSequences.BOVc1:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_BOVc1.RACE_Actuator_BOVc1.seq");

               case InternalSequences.BOVc2:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_BOVc2.RACE_Actuator_BOVc2.seq");

               case InternalSequences.SSVs:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_SSVs.RACE_Actuator_SSVs.seq");
               case InternalSequences.SSVc:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Actuator_SSVc.RACE_Actuator_SSVc.seq");

               case InternalSequences.Pressure_Sensor_Calibration:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Calibrate_PressureSensor.RACE_Calibrate_PressureSensor.seq");

               case InternalSequences.Master_Volume_Check:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Master_Cylinder_Volume_Check.RACE_Master_Cylinder_Volume_Check.seq");

               
                
               case InternalSequences.Pedal_Weg_Simulator:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Pedal_Weg_Simulator.RACE_Pedal_Weg_Simulator.seq");

               case InternalSequences.Actuator_Calibration:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Calibrate_Actuator.RACE_Calibrate_Actuator.seq");

                case InternalSequences.Actuator_Calibration_Standard:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Calibrate_Actuator_Standard.RACE_Calibrate_Actuator_Standard.seq");

                case InternalSequences.Pump_Lock:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Pump_Lock.RACE_Pump_Lock.seq");

                case InternalSequences.Pump_Unlock:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Pump_Unlock.RACE_Pump_Unlock.seq");

                case InternalSequences.PWM_Offset_Calibration:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_PWM_Offset_Calibration.RACE_PWM_Offset_Calibration.seq");

                case InternalSequences.Online_Defragmentation:
                        return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Online_Defragmentation.RACE_Online_Defragmentation.seq");
                case InternalSequences.Reset_Pressure_Sensor_Offset:
                       return assembly.GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen.RACE_Reset_Pressure_Sensor_Offset.RACE_Reset_Pressure_Sensor_Offset.seq");
            }
            }
            throw new ArgumentOutOfRangeException("sequence", sequence, null) ;
        }

        /// <summary>
        /// Loads a picture from the embedded resources under the Sequenzen namespace. Returns null
        /// for an empty name or a missing resource.
        /// </summary>
        private Image loadImage(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null ;
            }

            using (Stream stream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream("RaceAbsViewMvvm.Sequenzen." + name))
            {
                if (stream == null)
                {
                    return null ;
                }

                // GIFs are re-saved to a temp file and read back into memory, and the temp file
                // is deleted. The returned image then reads from that memory, not from the
                // resource stream that the using block closes.
                if (Path.GetExtension(name).ToLower() == ".gif")
                {
                    string tempFileName = Path.GetTempFileName() ;
                    if (tempFileName != null)
                    {
                        using (Image gif = Image.FromStream(stream))
                        {
                            gif.Save(tempFileName) ;
                        }
                        Image image = Image.FromStream(new MemoryStream(File.ReadAllBytes(tempFileName))) ;
                        File.Delete(tempFileName) ;
                        return image ;
                    }
                }
                else
                {
                    return Image.FromStream(stream) ;
                }
            }
            // Reached only on the GIF path when tempFileName is null.
            return null ;
        }

        /// <summary>
        /// Turns parser records into Code slots in read order, so a slot's index is its position
        /// among the parsed commands. It also counts pages into mSteps and groups comments into
        /// MainSteps. Any exception is logged with the parser's current line and rethrown to the
        /// constructor.
        /// </summary>
        private void readSequence(SeqParser sequenceParser)
        {
            int codeIndex = 0 ;
            try
            {
                while (sequenceParser.Read())
                {
                    switch (sequenceParser.Command)
                    {
                        case SeqParser.Commands.SEQ_COMMENT:
                        {
                            mSequenceCode[codeIndex].Command = Commands.COMMENT ;
                            mSequenceCode[codeIndex].Instruction =
                                new InstructionsComment(codeIndex, sequenceParser.CommandComment.Text) ;
                            // Steps is -1 until the first BREAK has been parsed, so comments
                            // before it are left out of MainSteps.
                            if (this.Steps > -1)
                            {
                                if (MainSteps.ContainsKey(Steps))
                                {
                                    // A comment of 50 to 56 characters containing six dashes is
                                    // treated as a page separator and preceded by a "STEP n<br>"
                                    // entry, where n is the page index plus one. Under key 0, for
                                    // example, this adds "STEP 1<br>".
                                    if (sequenceParser.CommandComment.Text.Contains("------") && sequenceParser.CommandComment.Text.Length >= 50 && sequenceParser.CommandComment.Text.Length <= 56)
                                    {
                                        MainSteps[Steps].Add("STEP " + (Steps + 1).ToString()+"<br>");
                                    }
                                    MainSteps[Steps].Add(sequenceParser.CommandComment.Text);
                                }
                                else
                                {
                                    if (sequenceParser.CommandComment.Text.Contains("------") && sequenceParser.CommandComment.Text.Length >= 50 && sequenceParser.CommandComment.Text.Length <= 56)
                                    {
                                        MainSteps.Add(Steps,new List<string>{"STEP " + (Steps + 1).ToString()+"<br>"});
                                        MainSteps[Steps].Add(sequenceParser.CommandComment.Text);

                                    }
                                    else
                                    {
                                        MainSteps.Add(Steps, new List<string> { sequenceParser.CommandComment.Text });
                                    }
                                  
                                }
                              
                            }
                            codeIndex++ ;
                            break ;
                        }
                        case SeqParser.Commands.SEQ_WAIT:
                        {
                            // A wait shorter than one timer tick is rejected. With an interval of
                            // 100, a wait of 50 throws and aborts parsing.
                            if (sequenceParser.CommandWait.Time < mTimer.Interval)
                            {
                                throw new InvalidOperationException(
                                    "SeqInterpreter - Lower limit of wait time reached") ;
                            }
                            mSequenceCode[codeIndex].Command = Commands.SLEEP ;
                            mSequenceCode[codeIndex].Instruction =
                                new InstructionsSleep(codeIndex, sequenceParser.CommandWait.Time) ;
                            codeIndex++ ;
                            break ;
                        }
                        case SeqParser.Commands.SEQ_BREAK:
                        {
                            mSequenceCode[codeIndex].Command = Commands.BREAK ;
                            mSequenceCode[codeIndex].Instruction = new Instructions(codeIndex) ;
                            // A BREAK inside a loop runs once per pass, so it counts the loop
                            // count in pages. A count of 3 adds 3 to mSteps.
                            if (mLoop != null)
                            {
                                mSteps += mLoop.Counter ;
                            }
                            else
                            {
                                mSteps++ ;
                            }
                            codeIndex++ ;
                            break ;
                        }
                        case SeqParser.Commands.SEQ_LOOP_START:
                        {
                            mSequenceCode[codeIndex].Command = Commands.LOOP ;
                            mSequenceCode[codeIndex].Instruction =
                                new InstructionsLoop(codeIndex, sequenceParser.CommandLoop.Counter, codeIndex, 0) ;
                            mLoop = (InstructionsLoop) mSequenceCode[codeIndex].Instruction ;
                            codeIndex++ ;
                            break ;
                        }
                        case SeqParser.Commands.SEQ_LOOP_END:
                        {
                            // A loop end without an open loop aborts parsing. A second start
                            // before an end replaces mLoop.
                            if (mLoop == null)
                            {
                                throw new InvalidOperationException("SeqInterpreter - Loop end without start") ;
                            }
                            mSequenceCode[codeIndex].Command = Commands.LOOP ;
                            // Stores the same object, so at run time both slots see one Counter.
                            mSequenceCode[codeIndex].Instruction = mLoop ;
                            mLoop.IndexEnd = codeIndex ;
                            mLoop = null ;
                            codeIndex++ ;
                            break ;
                        }
                        case SeqParser.Commands.SEQ_KWPSERVICE:
                        {
                            mSequenceCode[codeIndex].Command = Commands.KWP ;
                            mSequenceCode[codeIndex].Instruction =
                                new InstructionsKwp(codeIndex, sequenceParser.CommandKwp.ParamName) ;
                            codeIndex++ ;
                            break ;
                        }
                        case SeqParser.Commands.SEQ_PICTURE:
                        {
                            mSequenceCode[codeIndex].Command = Commands.IMAGE ;
                            mSequenceCode[codeIndex].Instruction =
                                new InstructionsImage(codeIndex, sequenceParser.CommandPicture.ImageName) ;
                            codeIndex++ ;
                            break ;
                        }
                    }
                }
                // One more page for the part after the last BREAK, which runInterpreter counts
                // with its own mStep++ at the end.
                mSteps++ ;
                mCommandCount = codeIndex ;
            }
            catch(Exception e)
            {
                mLogger.Debug($"Error with sequence: {e.Message}, Seq.Line={sequenceParser.CurrentLine}");
                throw;
            }
        }

        /// <summary>
        /// Reports the share of commands before the current one: at index 50 of 200 the percentage
        /// is 25. Each case calls it before advancing mCodeIndex, so the command in the args is the
        /// one being executed.
        /// </summary>
        private void OnInterpreterProgressChanged()
        {
            // Once the routine timeout has elapsed, no progress is sent until a later reply clears
            // the flag.
            if (exitInterpreter)
            {
                return;
            }
            int progress = (int)(100.0 * mCodeIndex / mCommandCount) ;
            Commands command = mSequenceCode[mCodeIndex].Command ;
            if (InterpreterProgressChanged != null)
            {
                InterpreterProgressChanged(this, new InterpreterProgressEventArgs(command, progress)) ;
            }
        }

        /// <summary>
        /// Publishes any remaining text and marks the run neither active nor running. It detaches
        /// from both timers and the wizard before notifying listeners. A null argument means normal
        /// completion.
        /// </summary>
        private void OnInterpreterDone(AsyncCompletedEventArgs e)
        {
            mWizard.Comment = mComment.ToString();
            mComment.Length = 0;
            mActive = false;
            mRunning = false;
            // After completion, neither timer nor a late result from the wizard drives this
            // instance any more. A new start through runInterpreter attaches them again.
            mTimer.Elapsed -= mTimer_Tick;
            exitTimer.Elapsed -= exitTimer_Tick;
            mWizard.IOControlByLocalIdentifierCompleted -= mWizard_IOControlByLocalIdentifierCompleted ;
            currentRoutine = string.Empty;
            if (InterpreterDone != null)
            {
                InterpreterDone(this, e);
            }
        }

        /// <summary>
        /// Both flags are set before the event is raised, so listeners see the run as active and
        /// running.
        /// </summary>
        private void OnInterpreterStarted()
        {
            mActive = true;
            mRunning = true;
            if (InterpreterStarted != null)
            {
                InterpreterStarted(this, new EventArgs());
            }
        }

        /// <summary>
        /// Handles each wizard completion for a KWP command and decides whether the walk resumes.
        /// Cancelled or errored calls end the run. For RoutineCompletedEventArgs, codes below 2
        /// succeed, and so does 15 in the ReleasePressure state. Code 3 and above fail, including
        /// 15 in any other state, and code 2 means pending, so the same command is sent again.
        /// Other successful args simply resume.
        /// </summary>
        private void mWizard_IOControlByLocalIdentifierCompleted(object sender,
            AsyncCompletedEventArgs e)
        {
            // The run ends here with the wizard's own args, after the timeout has been stopped and
            // detached.
            if (e.Cancelled || e.Error != null)
            {
                mLogger.Error(
                    $"IOControlByLocalIdentifier failed: {mComment}") ;
                exitTimer.Elapsed -= exitTimer_Tick;
                exitTimer.Enabled = false;
                mComment.AppendLine("- FAILED -") ;
                mWizard.SetCommandExeStatus(TestingExeStatus.Fail, "");
                if (e.Error != null)
                {
                    mComment.AppendLine(e.Error.Message) ;
                }
                // A failed session change gets its own troubleshooting line instead of a lookup in
                // the routine table.
                if (e is ChangeSessionCompletedEventArgs)
                {
                    mComment.AppendLine("TroubleShoot -> Fix the Faults and try again. Restart Raceabs if problem persists");
                }
                mWizard.IOControlByLocalIdentifierCompleted -= mWizard_IOControlByLocalIdentifierCompleted ;
                OnInterpreterDone(e) ;
            }
            else
            {
                RoutineCompletedEventArgs ioControl = e as RoutineCompletedEventArgs ;
                if (ioControl != null) 
                {
                    if (ioControl.RoutineCode == 15
                        && _access.DeviceState == CommunicationState.ReleasePressure)
                    {
                        // As with the codes below 2, this also clears a timeout that ran out
                        // while the last poll was under way.
                        exitTimer.Enabled = false;
                        exitInterpreter = false;
                        mWizard.SetCommandExeStatus(TestingExeStatus.Success, "");
                    }
                    else if (ioControl.RoutineCode >= 3)
                    {
                        mLogger.Error($"Routine failed: {mComment}");
                        mWizard.Comment = ioControl.Comment;
                        mComment.AppendLine("- FAILED -") ;
                        mComment.AppendLine(ioControl.Comment) ;
                        exitTimer.Enabled = false;
                        // check if there is a troubleshoot for this routine
                        string errorMsg = this.optionalTrblShootHeader;
                        // After PressureReleaseRequest_4A, for example, the header is followed by
                        // that key's hint; any other name gets the default text.
                        if (this.RoutineTroubleShoot.ContainsKey(this.currentRoutine))
                        {
                            errorMsg += this.RoutineTroubleShoot[this.currentRoutine];
                        }
                        else
                        {
                            errorMsg += this.optionTrblShootDefaultMsg;
                        }
                        mComment.AppendLine(errorMsg);
                        mWizard.IOControlByLocalIdentifierCompleted -= mWizard_IOControlByLocalIdentifierCompleted ;
                        // The args are marked cancelled and wrap the routine's own comment. The
                        // Fail status is set only after listeners have been notified.
                        OnInterpreterDone(new AsyncCompletedEventArgs(new Exception(ioControl.Comment), true, null)) ;
                        
                        mWizard.SetCommandExeStatus(TestingExeStatus.Fail, "");
                        return;
                    }
                    else if(ioControl.RoutineCode == 2)
                    {
                        // The timeout is checked only when a pending reply arrives. Once exitTimer
                        // has elapsed, the next code 2 ends the run with a timeout failure.
                        if (exitInterpreter)
                        {
                            exitTimer.Enabled = false;
                            exitInterpreter = false;
                            string infoUser = "Timeout while waiting for routine results";
                            mLogger.Error($"Routine failed: {infoUser}");
                            mComment.AppendLine("- FAILED -");
                            mComment.AppendLine(infoUser);
                            mComment.AppendLine(this.optionalTrblShootHeader + " " + this.optionTrblShootDefaultMsg);
                            mWizard.SetCommandExeStatus(TestingExeStatus.Fail, "");
                            OnInterpreterDone(new AsyncCompletedEventArgs(new Exception(infoUser), true, null));
                                
                            return;
                        }
                        // The timeout starts on the first pending reply, and later ones do not
                        // restart it, so it bounds the whole wait. With an exit interval of 30000,
                        // a poll follows each pending reply after 3 s plus the request time, until
                        // a reply arrives after the 30 s mark.
                        if (!exitTimer.Enabled)
                        {
                            exitTimer.Enabled = true;
                        }
                        mWizard.SetCommandExeStatus(TestingExeStatus.Waiting, "Waiting for routine results");
                        // Blocks the thread that raised the completion for three seconds before
                        // polling again.
                        System.Threading.Thread.Sleep(3000);
                        // The KWP case already moved past this command, so stepping back makes
                        // runInterpreter(false) below send the same request again.
                        mCodeIndex--;				
                    }
                    else
                    {
                        // Codes below 2 count as success and cancel the pending timeout, also one
                        // that ran out while the last poll was under way.
                        exitTimer.Enabled = false;
                        exitInterpreter = false;
                        mWizard.SetCommandExeStatus(TestingExeStatus.Success, "");
                    }
                }
                // Reached for every outcome that does not end the run: success moves to the next
                // command, and code 2 repeats the current one.
                runInterpreter(false) ;
            }
        }

        /// <summary>
        /// Counts the SLEEP down on each Elapsed of the repeating timer. With interval 100 and a
        /// wait of 1000, the run resumes after the tenth tick.
        /// </summary>
        private void mTimer_Tick(object sender, EventArgs e)
        {
            mWizard.CountdownSleep -= (int) mTimer.Interval ;
            if (mWizard.CountdownSleep <= 0)
            {
                // Stopped before resuming, so no further tick arrives while the next commands run.
                mTimer.Enabled = false ;
                runInterpreter(false) ;
            }
        }
    }
}
