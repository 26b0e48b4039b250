/*
 * Checks that each shipped definition file, read through the shared access manager under each
 * protocol it serves, exposes the request keys, groups and parameter names listed in one data row.
 * Each row gives space-separated lists. For every protocol in a row, the test reads the file once
 * and checks the three lookups the reader fills: requests by key, groups, and all parameters. It
 * then looks at each listed key that starts with "ReadParameter" and ends with "Result". Such a
 * request must hold exactly one object at address 49. An empty list is split into no names, so
 * that part of the row checks nothing.
 */
using System;
using System.IO;
using System.Linq;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Response;
using Xunit;

namespace RaceAbs.Tests.AbsAccess
{
    /// <summary>
    /// Shares the xUnit collection with the facade tests, so tests that use the one access manager
    /// instance never run in parallel.
    /// </summary>
    [Collection("AbsAccessManager")]
    public class ShippedDefinitionTests
    {
        /// <summary>
        /// Both bleed circuit requests, shared by the three bleeding files' rows for all protocols.
        /// </summary>
        private const string Bleeding = "ReadParameterBleedFrontCircuit ReadParameterBleedRearCircuit";

        /// <summary>
        /// Both unit information rows use this request list; they differ only in the parameter
        /// lists, where KWP adds panFpsFault.
        /// </summary>
        private const string Fps = "ReadEcu0 ReadEcu1 ReadIcc ReadFps1 ReadFps2 ReadFps3 ReadFps4 ReadFps5 ReadFps6 ReadParameter0 ReadDeviceInfo WriteParameter WriteRTAReset SoftReset";

        /// <summary>
        /// Requests the testing file must hold for CAN and KWP; the TCP row lists its own shorter
        /// set instead.
        /// </summary>
        private const string Wheels = "ReadWheel ReadSensors ReadMultiSwitch ReadPumpOn ReadPumpOff ReadPumpLockStatus SoftReset ReadDataBrakeReleaseFL ReadDataBrakeReleaseFR "
            + "ReadDataBrakeReleaseRL ReadDataBrakeReleaseRR ReadDataBrakeBlockFL ReadDataBrakeBlockFR ReadDataBrakeBlockRL ReadDataBrakeBlockRR";

        /// <summary>
        /// Parameter requests of the CAN configuration file, which one row checks under all three
        /// protocols.
        /// </summary>
        private const string Switches = "ReadParameterCan1 ReadParameterCan2 ReadParameterMultiswitch ReadParameterDfType ReadParameterMCUCanMon ReadParameterPWM1_Duty_Offset "
            + "ReadParameterPWM2_Duty_Offset ReadParameterCan1GenericCycleTime ReadParameterFailureInfoOnCan ReadParameterEBRType ReadParameterPressureSensorMonitor";

        /// <summary>
        /// The requests (keys), groups and parameters the pages, wizards and the flasher look up
        /// by name are in each shipped file for each protocol it serves; a wizard's result
        /// request answers as a routine result (address 49) with one value.
        /// </summary>
        [Theory]
        [InlineData("EcuInfo.xml", "CAN TCP", Fps, "Common FPS1 FPS6", "meaSoftwareNumber meaSoftwareVersion meaBuildName meaBuildDate meaIgnitionCycleCounter meaFpsFPath meaFpsFType RTAReset")]
        [InlineData("EcuInfo.xml", "KWP", Fps, "Common FPS1 FPS6", "meaSoftwareNumber meaSoftwareVersion meaBuildName meaBuildDate meaIgnitionCycleCounter meaFpsFPath meaFpsFType panFpsFault RTAReset")]
        [InlineData("UdsFlash.xml", "CAN TCP", "ReadDeviceType ReadBB ReadUnlockCode ResetBaseOs SoftReset", "", "")]
        [InlineData("CanConfiguration.xml", "CAN KWP TCP", Switches, "Configuration MultiSwitch WheelSpeadSensor PwmOffset",
            "OffPostion DefaultPostion EBRType Can1BaudrateSwitch Can2BaudrateSwitch PressureSensorMonitor MCUCanMonitoring Can1GenericCycleTime FailureInfoOnCan")]
        [InlineData("Testing.xml", "CAN KWP", Wheels, "Wheel ReadSensor", "elgWheelFL elgWheelFR elgWheelRL elgWheelRR pumpoff BlockFL BlockFR BlockRL BlockRR")]
        [InlineData("Testing.xml", "TCP", "ReadSensors ReadPumpLockStatus SoftReset", "ReadSensor", "meaPTargetCAN meaMTargetCAN meaEmotAct PumpLockStatus")]
        [InlineData("_1/VehicleDataABS.xml", "CAN", "ReadParameter ReadSensor", "Chassis Brake System", "")]
        [InlineData("VehicleDataABSM4.xml", "KWP", "ReadParameter ReadSensor", "Chassis Brake System", "")]
        [InlineData("_1/VehicleDataEBS.xml", "TCP", "ReadParameter ReadSensor", "Chassis Brake System", "")]
        [InlineData("_1/VehicleDataASR.xml", "CAN KWP TCP", "ReadFeature ReadParameter", "Chassis", "Features")]
        [InlineData("VehicleDataASR.xml", "KWP", "ReadFeature ReadParameter", "Chassis", "Features")]
        [InlineData("_1/Application#01.xml", "CAN KWP TCP", "ReadParameter", "Thresholds", "")]
        [InlineData("_1/Application#06.xml", "CAN KWP TCP", "ReadParameter", "Thresholds", "")]
        [InlineData("_1/Application#12.xml", "CAN KWP TCP", "ReadParameter", "Thresholds", "")]
        [InlineData("RACE_Bleeding.xml", "CAN KWP TCP", Bleeding, "", "")]
        [InlineData("RACE_Bleeding.xml", "CAN TCP", "ReadParameterBleedResult", "", "")]
        [InlineData("RACE_Bleeding_BB.xml", "CAN KWP TCP", Bleeding, "", "")]
        [InlineData("RACE_Bleeding_BB.xml", "CAN TCP", "ReadParameterBleedResult", "", "")]
        [InlineData("RACE_Bleeding_LLRR.xml", "CAN KWP TCP", "ReadParameterBleedRR ReadParameterBleedRL ReadParameterBleedFR ReadParameterBleedFL", "", "")]
        [InlineData("RACE_Bleeding_LLRR.xml", "CAN TCP", "ReadParameterBleedResult", "", "")]
        [InlineData("RACE_Reset_Pressure_Sensor_Offset.xml", "CAN TCP",
            "ReadParameterResetPressureSensorOffset ReadParameterResetPressureSensorOffsetResult ReadParameterECUSoftReset", "", "")]
        [InlineData("RACE_Repair_Bleed.xml", "TCP",
            "ReadParameterPressureReleaseRequest_3 ReadParameterPressureReleaseRequest_4A ReadParameterPressureReleaseRequest_4F ReadParameterPressureReleaseResult", "", "")]
        [InlineData("RACE_Increase_Pressure.xml", "TCP", "ReadParameterIncreasePressure ReadParameterIncreasePressureResult", "", "")]
        [InlineData("RACE_Pressure_Decrease.xml", "TCP", "ReadParameterDecreasePressure ReadParameterDecreasePressureResult", "", "")]
        [InlineData("RACE_Actuator_Test.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuatorTest ReadParameterActuatorTestResult", "", "")]
        [InlineData("RACE_BIV_Leakage_Test.xml", "TCP", "ReadParameterBIVLeakageTest ReadParameterBIVLeakageTestResult", "", "")]
        [InlineData("RACE_Piping_Check.xml", "TCP", "ReadParameterPipingCheck_C1 ReadParameterPipingCheck_C2 ReadParameterPipingCheck_Release", "", "")]
        [InlineData("RACE_Actuator_BIV_All.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_BIVs ReadParameterActuate_BIVc1 ReadParameterActuate_BIVc2", "", "")]
        [InlineData("RACE_Actuator_BOV_All.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_BOVs ReadParameterActuate_BOVc1 ReadParameterActuate_BOVc2", "", "")]
        [InlineData("RACE_Actuator_SSV_All.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_SSVs ReadParameterActuate_SSVc", "", "")]
        [InlineData("RACE_Actuator_BSV.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_BSV", "", "")]
        [InlineData("RACE_Actuator_BIVs.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_BIVs", "", "")]
        [InlineData("RACE_Actuator_BIVc1.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_BIVc1", "", "")]
        [InlineData("RACE_Actuator_BIVc2.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_BIVc2", "", "")]
        [InlineData("RACE_Actuator_BOVs.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_BOVs", "", "")]
        [InlineData("RACE_Actuator_BOVc1.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_BOVc1", "", "")]
        [InlineData("RACE_Actuator_BOVc2.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_BOVc2", "", "")]
        [InlineData("RACE_Actuator_SSVs.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_SSVs", "", "")]
        [InlineData("RACE_Actuator_SSVc.xml", "TCP", "ReadParameterPumpUnlock ReadParameterActuate_SSVc", "", "")]
        [InlineData("RACE_Calibrate_PressureSensor.xml", "TCP",
            "ReadParameterCalibratePressureSensor ReadParameterCalibratePressureSensorResult ReadParameterECUSoftReset", "", "")]
        [InlineData("RACE_Calibrate_Actuator.xml", "TCP", "ReadParameterCalibrateActuator ReadParameterCalibrateActuatorResult ReadParameterECUSoftReset", "", "")]
        [InlineData("RACE_Calibrate_Actuator_Standard.xml", "TCP", "ReadParameterWriteActuatorStandardCalibration ReadParameterECUSoftReset", "", "")]
        [InlineData("RACE_PWM_Offset_Calibration.xml", "TCP", "ReadParameterPWMOffsetCalibration ReadParameterPWMOffsetCalibrationResult ReadParameterECUSoftReset", "", "")]
        [InlineData("RACE_Master_Cylinder_Volume_Check.xml", "TCP", "ReadParameterPumpUnlock ReadParameterMasterVolumeCheck ReadParameterMasterVolumeCheckResult", "", "")]
        [InlineData("RACE_Pedal_Weg_Simulator.xml", "TCP", "ReadParameterPumpUnlock ReadParameterPedalWegSimulator ReadParameterPedalWegSimulatorResult", "", "")]
        [InlineData("RACE_Pump_Lock.xml", "TCP", "ReadParameterPumpLock", "", "")]
        [InlineData("RACE_Pump_Unlock.xml", "TCP", "ReadParameterPumpUnlock", "", "")]
        public void ShippedFileHoldsTheNamesThePagesLookUp(string file, string protocols, string keys, string groups, string parameters)
        {
            // The file is read again for each protocol, because the reader keeps only the entries
            // that apply to the protocol it is given.
            foreach (string protocol in Names(protocols))
            {
                // Files are found under the Data folder beside the test binaries; names such as
                // "_1/VehicleDataABS.xml" point into a subfolder of it.
                ReadParametersObjs objs = AbsAccessManager.Instance().ReadParameterXmls(Path.Combine(AppContext.BaseDirectory, "Data", file), protocol);

                // The protocol and name go into each assertion message, so a failing row shows
                // which lookup was missing under which protocol.
                Assert.All(Names(keys), key => Assert.True(objs.ReadParameters.ContainsKey(key), protocol + " " + key));
                // Groups are looked up in ReadGroupSeperateParameters, not in the request lookup,
                // so a group name and a request key can be the same text without one test covering
                // the other.
                Assert.All(Names(groups), group => Assert.True(objs.ReadGroupSeperateParameters.ContainsKey(group), protocol + " " + group));
                // Parameter names are checked across all requests of the file, whichever request
                // holds them.
                Assert.All(Names(parameters), name => Assert.True(objs.ReadAllParameters.ContainsKey(name), protocol + " " + name));
                // Only wizard result requests are picked out, for example
                // "ReadParameterBleedResult" or "ReadParameterActuatorTestResult"; keys such as
                // "ReadParameterECUSoftReset" do not match.
                foreach (string result in Names(keys).Where(key => key.StartsWith("ReadParameter", StringComparison.Ordinal) && key.EndsWith("Result", StringComparison.Ordinal)))
                {
                    // Assert.Single fails both when the result request holds no object and when it
                    // holds more than one.
                    MemoryObj status = Assert.Single(objs.ReadSeperateParameters[result]);
                    Assert.Equal(49u, status.MemoryAddress);
                }
            }
        }

        /// <summary>
        /// Splits a space-separated list and drops empty entries, so "" gives an empty array and
        /// doubled spaces add no empty names.
        /// </summary>
        private static string[] Names(string list)
        {
            return list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
