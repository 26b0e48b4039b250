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
    /// The requests a shipped script's steps name, looked up in the definition file its page
    /// passes and sent as the wizards send them, against the simulated unit.
    /// </summary>
    public partial class FacadeTests
    {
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
            unit.RoutineRunTime = TimeSpan.FromMilliseconds(300);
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
                    if (parser.Command != SeqParser.Commands.SEQ_KWPSERVICE)
                    {
                        continue;
                    }

                    string name = parser.CommandKwp.ParamName;
                    MemoryObj[] step = objs.ReadSeperateParameters["ReadParameter" + name].ToArray();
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
                        Thread.Sleep(50);
                        AbsCompletedEventArgs<MemoryObj> e = Run(h => Facade.TestingParameterCompleted += (s, a) => h(a),
                            () => _access.WizardTestingParameter(step, new CancellationTokenSource(), session));
                        Assert.Null(e.Error);
                        MemoryObj answer = e.MemoryData[0];
                        ArraySegment<byte> result = answer.DataSegments.FirstOrDefault().Value;
                        code = answer.MemoryAddress == 49 && answer.DataSegments.Count > 0 ? result.Array[result.Offset] : 0;
                    }
                    while (code == 2);
                    Assert.True(code < 2, name + " ended with " + code);
                }
            }
        }
    }
}
