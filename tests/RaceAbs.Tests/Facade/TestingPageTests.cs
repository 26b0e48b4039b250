/*
 * Checks the testing pages' requests against a simulated unit. Each test starts a unit for one
 * protocol, connects and loads definitions from the shipped XML files. It then sends each request
 * through Run together with the facade completion event that answers it. Results are judged on the
 * converted values of the returned MemoryObj objects or on the identifiers the unit holds
 * afterwards. The sequence test walks a script with SeqParser, sends its service steps and polls
 * routines until they stop reporting running.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AbsUnit;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using RaceAbsViewMvvm.Sequenzen;
using Xunit;

namespace RaceAbs.Tests.Facade
{
    /// <summary>
    /// The testing pages' requests, with the shipped Testing.xml, as TestingView (ABS) and
    /// TestingViewEBR (EBS) send them to the simulated unit, and the requests of the sequence
    /// scripts their wizards run.
    /// </summary>
    public partial class FacadeTests
    {

        [Fact]
        public void EbsSensorsAreReadConverted()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.EBS);
            Assert.Null(Connect().Error);
            // Only byte 1 and bytes 22–23 of the 26-byte record are set. The expected texts match
            // 0x7B = 123 and 0xFF38 read as signed 16 bits = -200, each shown with two decimals.
            byte[] values = new byte[26];
            values[1] = 0x7B;
            values[22] = 0xFF;
            values[23] = 0x38;
            unit.Image.WriteIdentifier(IdentifierKind.Data, 0x4008, values);
            // The sensors the page polls: the file's "ReadSensor" group, as AbsAccessManager.Sensors holds it.
            MemoryObj[] sensors = Testing().ReadGroupSeperateParameters["ReadSensor"].ToArray();

            // The assertions read the same sensor objects that were passed in, so the call fills
            // them in place.
            Assert.Null(Run(h => Facade.TestingParameterCompleted += (s, e) => h(e),
                () => _access.TestingSensorParameter(sensors, new CancellationTokenSource(), Facade.ReadSessionType)).Error);
            Assert.Equal("1.23", sensors.Single(s => s.ParameterName == "meaPressure").ValueStr);
            Assert.Equal("-2.00", sensors.Single(s => s.ParameterName == "SensorCalibration").ValueStr);
        }

        [Fact]
        public void ReleasedWheelBrakeIsBlockedAgain()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.RaceAbs);
            Assert.Null(Connect().Error);
            ReadParametersObjs testing = Testing();

            Assert.Null(Run(h => Facade.TestingParameterCompleted += (s, e) => h(e),
                () => _access.TestingParameter(new[] { testing.ReadParameters["ReadDataBrakeReleaseFL"] }, new CancellationTokenSource(), Facade.PumpBrakeActivationSessionType)).Error);
            // Releasing the front-left brake leaves 0x01 in data identifier 0x4004, and blocking
            // it again must bring that back to 0x00.
            Assert.Equal(new byte[] { 0x01 }, unit.Image.ReadIdentifier(IdentifierKind.Data, 0x4004));

            AbsCompletedEventArgs<MemoryObj> blocked = Run(h => Facade.TestingParameterCompleted += (s, e) => h(e),
                () => _access.TestingParameter(new[] { testing.ReadParameters["ReadDataBrakeBlockFL"] }, new CancellationTokenSource(), Facade.PumpBrakeActivationSessionType));
            Assert.Null(blocked.Error);
            // The page starts its pump timer on a "Block" segment of the answer.
            Assert.Contains("BlockFL", blocked.MemoryData[0].DataSegments.Keys);
            Assert.Equal(new byte[] { 0x00 }, unit.Image.ReadIdentifier(IdentifierKind.Data, 0x4004));
        }

        [Fact]
        public void PumpLockAndUnlockReadBackThroughTheLockStatus()
        {
            Start(RaceAbs_Protocol.EBS);
            Assert.Null(Connect().Error);
            MemoryObj status = Testing().ReadParameters["ReadPumpLockStatus"];

            // The steps run in order, so Unlock is checked on a unit that was just locked. Each
            // write uses the wizard path in the test session, and the status read uses no session
            // change.
            foreach (var step in new[] { Tuple.Create("Lock", "A50"), Tuple.Create("Unlock", "15") })
            {
                // File and key follow the step name; for Lock they are RACE_Pump_Lock.xml and
                // ReadParameterPumpLock.
                MemoryObj[] write = _access.ReadParameterXmls(Path.Combine(DataFolder, "RACE_Pump_" + step.Item1 + ".xml"), _access.GetConnectedProtocol.ToString())
                    .ReadSeperateParameters["ReadParameterPump" + step.Item1].ToArray();
                Assert.Null(Run(h => Facade.TestingParameterCompleted += (s, e) => h(e),
                    () => _access.WizardTestingParameter(write, new CancellationTokenSource(), Facade.TestSessionType)).Error);

                AbsCompletedEventArgs<MemoryObj> read = Run(h => Facade.GenericRequestCompleted += (s, e) => h(e),
                    () => _access.ExecuteGenericRequests("Read_MemoryPDM", "Read_Lock_Status_Complete_WindowClosed", new[] { status }, new CancellationTokenSource(), Session_Control_Type.NONE));
                ArraySegment<byte> value = read.MemoryData[0].DataSegments["PumpLockStatus"];
                // The raw PumpLockStatus segment becomes display text through the converter of the
                // sub-entry with the same name.
                Assert.Equal(step.Item2, read.MemoryData[0].SubLookup["PumpLockStatus"].AbsConverter.EcuToUser(ref value, 0));
            }
        }

        /// <summary>
        /// Each step's request is in the file and answered; a routine's result is polled while its
        /// code (the first segment's byte of an answer at address 49) says 2, running, and ends
        /// with a code the interpreter takes as success; a reset ends on the generic request's
        /// completion under the wizard's key. The EBS page runs its wizards in the session the unit
        /// is in, here the default one after the page's soft reset.
        /// </summary>
        [Theory]
        [InlineData(RaceAbs_Protocol.RaceAbs, "RACEAb9II_L_R_V2", "RACE_Bleeding_LLRR.xml", Session_Control_Type.TEST)]
        [InlineData(RaceAbs_Protocol.RaceAbsM4, "RACEAb8II_L_R_V2", "RACE_Bleeding_LLRR.xml", Session_Control_Type.TEST)]
        [InlineData(RaceAbs_Protocol.RaceAbs, "RACE_Reset_Pressure_Sensor_Offset", "RACE_Reset_Pressure_Sensor_Offset.xml", Session_Control_Type.IOControl_StopRoutine)]
        [InlineData(RaceAbs_Protocol.EBS, "RACE_Repair_Bleed", "RACE_Repair_Bleed.xml", Session_Control_Type.TEST)]
        public void ScriptStepsAreAnsweredByTheUnit(RaceAbs_Protocol product, string script, string file, Session_Control_Type session)
        {
            AbsControlUnit unit = Start(product);
            Assert.Null(Connect().Error);
            // Routines report running for 300 ms, so with the 50 ms pause before each poll the
            // loop below sees code 2 several times.
            unit.RoutineRunTime = TimeSpan.FromMilliseconds(300);
            // For EBS the page's soft reset is sent first, with no session and no cancellation
            // source, and the session monitor then stays blocked for the rest of the test.
            if (product == RaceAbs_Protocol.EBS)
            {
                Assert.Null(Run(h => Facade.GenericRequestCompleted += (s, e) => h(e), () => _access.ExecuteGenericRequests("ECUSoftReset",
                    "ECUSoftReset_TestingView_Completed", new[] { Testing().ReadParameters["SoftReset"] }, null, Session_Control_Type.NONE)).Error);
                Facade.BlockSessionMonitor = true;
            }

            ReadParametersObjs objs = _access.ReadParameterXmls(Path.Combine(DataFolder, file), _access.GetConnectedProtocol.ToString());

            using (var parser = new SeqParser(Path.Combine(AppContext.BaseDirectory, "Sequences", script, script + ".seq")))
            {
                while (parser.Read())
                {
                    // Any script command other than a KWP service is skipped.
                    if (parser.Command != SeqParser.Commands.SEQ_KWPSERVICE)
                    {
                        continue;
                    }

                    string name = parser.CommandKwp.ParamName;
                    // The key is "ReadParameter" plus the script's parameter name, looked up in
                    // the script's own XML.
                    MemoryObj[] step = objs.ReadSeperateParameters["ReadParameter" + name].ToArray();
                    // Reset steps return no routine code. They pass when the generic request
                    // completes without error and echoes the key it was started with.
                    if (name.StartsWith("ECUSoftReset", StringComparison.Ordinal))
                    {
                        AbsCompletedEventArgs<MemoryObj> reset = Run(h => Facade.GenericRequestCompleted += (s, e) => h(e),
                            () => _access.ExecuteGenericRequests("ECUSoftReset", name + "_Wizard_Completed", step, new CancellationTokenSource(), session));
                        Assert.Null(reset.Error);
                        Assert.Equal(name + "_Wizard_Completed", reset.GenericRequest);
                        continue;
                    }

                    int code;
                    do
                    {
                        // The pause comes before every poll, including the first.
                        Thread.Sleep(50);
                        AbsCompletedEventArgs<MemoryObj> e = Run(h => Facade.TestingParameterCompleted += (s, a) => h(a),
                            () => _access.WizardTestingParameter(step, new CancellationTokenSource(), session));
                        Assert.Null(e.Error);
                        MemoryObj answer = e.MemoryData[0];
                        ArraySegment<byte> result = answer.DataSegments.FirstOrDefault().Value;
                        // A code is read only from an answer at address 49 with at least one
                        // segment. The Count check stops FirstOrDefault's default, whose Array is
                        // null, from being indexed. Any other answer counts as 0 and ends the
                        // loop.
                        code = answer.MemoryAddress == 49 && answer.DataSegments.Count > 0 ? result.Array[result.Offset] : 0;
                    }
                    while (code == 2);
                    // Codes come from a byte, so only 0 and 1 pass. For example, answers 2, 2, 0
                    // mean three polls and a pass, while 3 fails with "name ended with 3".
                    Assert.True(code < 2, name + " ended with " + code);
                }
            }
        }

        /// <summary>The shipped Testing.xml for the connected protocol.</summary>
        private ReadParametersObjs Testing()
        {
            // The protocol name picks the definitions, so they depend on the product the test
            // started.
            return _access.ReadParameterXmls(Path.Combine(DataFolder, "Testing.xml"), _access.GetConnectedProtocol.ToString());
        }
    }
}
