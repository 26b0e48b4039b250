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
using Xunit;

namespace RaceAbs.Tests.Facade
{
    /// <summary>
    /// The testing pages' requests, with the shipped Testing.xml, as TestingView (ABS) and
    /// TestingViewEBR (EBS) send them to the simulated unit.
    /// </summary>
    public partial class FacadeTests
    {
        private static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data");

        [Fact]
        public void EbsSensorsAreReadConverted()
        {
            AbsControlUnit unit = Start(RaceAbs_Protocol.EBS);
            Assert.Null(Connect().Error);
            byte[] values = new byte[26];
            values[1] = 0x7B;
            values[22] = 0xFF;
            values[23] = 0x38;
            unit.Image.WriteIdentifier(IdentifierKind.Data, 0x4008, values);
            // The sensors the page polls: the file's "ReadSensor" group, as AbsAccessManager.Sensors holds it.
            MemoryObj[] sensors = Testing().ReadGroupSeperateParameters["ReadSensor"].ToArray();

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

            foreach (var step in new[] { Tuple.Create("Lock", "A50"), Tuple.Create("Unlock", "15") })
            {
                MemoryObj[] write = _access.ReadParameterXmls(Path.Combine(DataFolder, "RACE_Pump_" + step.Item1 + ".xml"), _access.GetConnectedProtocol.ToString())
                    .ReadSeperateParameters["ReadParameterPump" + step.Item1].ToArray();
                Assert.Null(Run(h => Facade.TestingParameterCompleted += (s, e) => h(e),
                    () => _access.WizardTestingParameter(write, new CancellationTokenSource(), Facade.TestSessionType)).Error);

                AbsCompletedEventArgs<MemoryObj> read = Run(h => Facade.GenericRequestCompleted += (s, e) => h(e),
                    () => _access.ExecuteGenericRequests("Read_MemoryPDM", "Read_Lock_Status_Complete_WindowClosed", new[] { status }, new CancellationTokenSource(), Session_Control_Type.NONE));
                ArraySegment<byte> value = read.MemoryData[0].DataSegments["PumpLockStatus"];
                Assert.Equal(step.Item2, read.MemoryData[0].SubLookup["PumpLockStatus"].AbsConverter.EcuToUser(ref value, 0));
            }
        }

        /// <summary>The shipped Testing.xml for the connected protocol.</summary>
        private ReadParametersObjs Testing()
        {
            return _access.ReadParameterXmls(Path.Combine(DataFolder, "Testing.xml"), _access.GetConnectedProtocol.ToString());
        }
    }
}
