using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using RaceAbsLogic.AbsAccess.DataProcess;
using RaceAbsLogic.CommandCodes;
using RaceAbsLogic.Facade;
using RaceAbsLogic.Response;
using RaceAbsModel.Devices;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The connection to the unit and the requests to it. Each request runs through the facade,
    /// in the given session, and ends with the facade's matching completion event.
    /// </summary>
    public partial class AbsAccessManager
    {
        private CancellationTokenSource _connectTokenSrc;

        #region Connection

        /// <summary>The session the unit is in.</summary>
        public Session_Control_Type CurrentSessionType { get; internal set; } = Session_Control_Type.Raceflex;

        /// <summary>The token source of the connection; a new one once the last was cancelled.</summary>
        public CancellationTokenSource GetConnectTokenSrc()
        {
            if (_connectTokenSrc == null || _connectTokenSrc.IsCancellationRequested)
            {
                _connectTokenSrc = new CancellationTokenSource();
            }

            return _connectTokenSrc;
        }

        /// <summary>Opens the channel to the unit: facade EstablishConnectionCompleted.</summary>
        public void EstablishConnection(object userState, CancellationTokenSource src)
        {
            _facade.EstablishConnection(userState, src);
        }

        /// <summary>Unlocks the unit with the key for its seed: facade SecurityEcuAccessCompleted.</summary>
        public void SecurityEcuAccess(CancellationTokenSource src)
        {
            _facade.SecurityEcuAccess(src);
        }

        /// <summary>Starts the diagnostic session of the connection: facade StartDiagnosticSessionCompleted.</summary>
        public void StartDiagnosticSession(CancellationTokenSource src)
        {
            _facade.StartDiagnosticSession(src);
        }

        /// <summary>Closes the channel to the unit: facade CloseConnectionCompleted.</summary>
        public void CloseConnection(object userState, CancellationTokenSource src)
        {
            _facade.CloseConnection(userState, src);
        }

        #endregion

        #region Parameters

        /// <summary>Reads the objects' memory: facade ReadParameterCompleted.</summary>
        public void ReadParameter(MemoryObj[] objs, CancellationTokenSource src, Session_Control_Type session)
        {
            _facade.Request(Completion.ReadParameter, objs, src, session, token => _facade.ReadAll(objs, token));
        }

        /// <summary>
        /// Writes the objects' values (their ValueStr, through their converters) into the whole
        /// block <paramref name="wholeObj"/> and the block to the unit: facade WriteParameterCompleted.
        /// With <paramref name="writeTraceInfo"/> the write and modify dates and users go to the
        /// unit too.
        /// </summary>
        public void WriteParameter(MemoryObj[] objs, MemoryObj wholeObj, DateTime writeDate, DateTime modifiedDate,
            string writeUser, string modifiedUser, CancellationTokenSource src, Session_Control_Type session,
            bool writeTraceInfo = false)
        {
            Dictionary<string, string> trace = !writeTraceInfo ? null : new Dictionary<string, string>
            {
                { "WriteDate", writeDate.Ticks.ToString(CultureInfo.InvariantCulture) },
                { "ModifiedDate", modifiedDate.Ticks.ToString(CultureInfo.InvariantCulture) },
                { "WriteUser", writeUser },
                { "ModifiedUser", modifiedUser }
            };
            _facade.Request(Completion.WriteParameter, objs, src, session, token => _facade.WriteParameters(objs, wholeObj, trace, token));
        }

        /// <summary>Reads sensor values: facade ReadSensorCompleted.</summary>
        public void ReadSensor(MemoryObj[] objs, CancellationTokenSource src, Session_Control_Type session)
        {
            _facade.Request(Completion.ReadSensor, objs, src, session, token => _facade.ReadAll(objs, token));
        }

        /// <summary>Reads the unit's feature word: facade ReadFeaturesCompleted.</summary>
        public void ReadFeature(MemoryObj[] objs, Session_Control_Type session)
        {
            _facade.Request(Completion.ReadFeatures, objs, null, session, token => _facade.ReadAll(objs, token));
        }

        /// <summary>True when <paramref name="actual"/> has every feature of <paramref name="wanted"/>.</summary>
        public bool isFeatureActive(Features actual, Features wanted)
        {
            return (actual & wanted) == wanted;
        }

        /// <summary>Sends the request the definition names <paramref name="request"/>: facade GenericRequestCompleted with <paramref name="completedKey"/>.</summary>
        public void ExecuteGenericRequests(string request, string completedKey, MemoryObj[] objs, CancellationTokenSource src,
            Session_Control_Type session)
        {
            _facade.ExecuteGenericRequests(request, completedKey, objs, src, session);
        }

        #endregion

        #region Fault memory

        /// <summary>Reads the unit's identification: facade ReadEcuCompleted.</summary>
        public void ReadEcu(MemoryObj[] objs, CancellationTokenSource src, Session_Control_Type session)
        {
            _facade.Request(Completion.ReadEcu, objs, src, session, token => _facade.ReadAll(objs, token));
        }

        /// <summary>Reads the fault memory: facade ReadFpsCompleted.</summary>
        public void ReadFps(MemoryObj[] objs, CancellationTokenSource src, Session_Control_Type session)
        {
            _facade.Request(Completion.ReadFps, objs, src, session, token => _facade.ReadFaults(objs, token));
        }

        /// <summary>Clears the fault memory: facade ClearDiagInfoCompleted.</summary>
        public void ClearDiagInfo(MemoryObj[] objs, CancellationTokenSource src, Session_Control_Type session)
        {
            _facade.Request(Completion.ClearDiagInfo, objs, src, session, _facade.ClearFaults);
        }

        #endregion

        #region Tests

        /// <summary>Runs test requests (IO control): facade TestingParameterCompleted.</summary>
        public void TestingParameter(MemoryObj[] objs, CancellationTokenSource src, Session_Control_Type session)
        {
            _facade.Request(Completion.TestingParameter, objs, src, session, token => _facade.ReadAll(objs, token));
        }

        /// <summary>Reads sensors during a test: facade TestingParameterCompleted.</summary>
        public void TestingSensorParameter(MemoryObj[] objs, CancellationTokenSource src, Session_Control_Type session)
        {
            TestingParameter(objs, src, session);
        }

        /// <summary>Runs the test requests of a wizard step: facade TestingParameterCompleted.</summary>
        public void WizardTestingParameter(MemoryObj[] objs, CancellationTokenSource src, Session_Control_Type session)
        {
            TestingParameter(objs, src, session);
        }

        #endregion

        #region Flash

        /// <summary>Request download of <paramref name="size"/> (3 bytes) bytes at <paramref name="address"/> (4 bytes): facade FlashStepCompleted.</summary>
        public void Request_Download(byte[] address, byte[] size, Session_Control_Type session, CancellationToken token)
        {
            _facade.FlashStep(_facade.Services.RequestDownload(address, size), session, token);
        }

        /// <summary>Transfers one block of a download: facade FlashStepCompleted.</summary>
        public void Transfer_Data_Download(byte blockCounter, byte[] data, Session_Control_Type session, CancellationToken token)
        {
            _facade.FlashStep(_facade.Services.TransferData(blockCounter, data), session, token);
        }

        /// <summary>Ends a download: facade FlashStepCompleted.</summary>
        public void Request_Transferexit(Session_Control_Type session, CancellationToken token)
        {
            _facade.FlashStep(_facade.Services.TransferExit(), session, token);
        }

        /// <summary>Routine control with the routine's payload: facade FlashStepCompleted.</summary>
        public void RoutineControl(Routine_Control routine, RoutineControl_SubFunction subFunction, byte[] payload,
            CancellationTokenSource src, Session_Control_Type session)
        {
            _facade.FlashStep(_facade.Services.RoutineControl(routine, subFunction, payload), session,
                src != null ? src.Token : CancellationToken.None);
        }

        #endregion
    }
}
