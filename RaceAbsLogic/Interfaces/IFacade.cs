using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Flash;
using RaceAbsLogic.Response;
using RaceAbsLogic.Transport;
using RaceAbsModel.Devices;
using RaceAbsModel.DeviceService;
using RaceAbsModel.Interface;
using RaceAbsModel.Wrappers;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// The protocol services of the connected product: connection, sessions and requests to the
    /// unit, its data files and what the flasher needs. Each request reports its end through the
    /// matching completion event.
    /// </summary>
    public interface IFacade : IAbsProtocolFacade
    {
        #region Events

        /// <summary>The unit stopped answering; the text tells what was left unanswered.</summary>
        event EventHandler<string> DeviceNotAckowledging;

        /// <summary>The application path (the layout folder of the parameter files) changed.</summary>
        event EventHandler ApplicationPathChanged;

        event AsyncCompletedEventHandler ConnectCompleted;

        event AsyncCompletedEventHandler EstablishConnectionCompleted;

        event AsyncCompletedEventHandler SecurityEcuAccessCompleted;

        event EventHandler<StartDiagnosticSessionCompletedEventArgs> StartDiagnosticSessionCompleted;

        event AsyncCompletedEventHandler CloseConnectionCompleted;

        event EventHandler<ChangeSessionCompletedEventArgs> ChangeSessionCompleted;

        event EventHandler<FlashStepCompletedEventArgs> FlashStepCompleted;

        event ReadParameterCompletedEventHandler ReadParameterCompleted;

        event WriteParameterCompletedEventHandler WriteParameterCompleted;

        event GenericRequestCompletedEventHandler GenericRequestCompleted;

        event ImportCompletedEventHandler ImportCompleted;

        event ReadFeaturesCompletedEventHandler ReadFeaturesCompleted;

        event ReadFpsCompletedEventHandler ReadFpsCompleted;

        event ReadEcuCompletedEventHandler ReadEcuCompleted;

        event ClearDiagInfoCompletedEventHandler ClearDiagInfoCompleted;

        event ReadSensorCompletedEventHandler ReadSensorCompleted;

        event TestingParameterCompletedEventHandler TestingParameterCompleted;

        #endregion

        #region Connection

        /// <summary>The protocol the facade speaks to the unit.</summary>
        RaceAbs_Protocol GetConnectedProtocol { get; }

        /// <summary>The channel the requests go through.</summary>
        IDiagnosticChannel GetChannel { get; }

        /// <summary>The hardware the channel runs on.</summary>
        CanHardware GetCurrentDeviceInfo();

        /// <summary>Takes the hardware chosen at start for the next connection.</summary>
        void CheckAndAssignHardware(CanHardware hardware);

        /// <summary>Time to wait for each answer of the unit, in milliseconds.</summary>
        void SetWaitingTime(int waiTime);

        /// <summary>Opens the channel again and raises <see cref="ConnectCompleted"/>.</summary>
        void ReConnectDevice(Session_Control_Type session, CancellationTokenSource src);

        /// <summary>Connects to the offline mock-up device of the protocol instead of a unit.</summary>
        void ConnectMockUpDevice(RaceAbs_Protocol protocol, Session_Control_Type session);

        /// <summary>Sets the unit's diagnostic CAN baud rate.</summary>
        void SetCanBaudRate(Baudrates baudRate);

        /// <summary>Lets the offline mock-up device answer again after the unit stopped answering.</summary>
        void ResetOfflineBlockers();

        /// <summary>True while the tester present messages keep the session open.</summary>
        bool RunTester { get; set; }

        /// <summary>True while the session monitor must not change the session.</summary>
        bool BlockSessionMonitor { get; set; }

        /// <summary>True when the unit needs security access before the session.</summary>
        bool IsSecurityAccess { get; }

        #endregion

        #region Sessions

        Session_Control_Type ReadSessionType { get; }

        Session_Control_Type WriteSessionType { get; }

        Session_Control_Type TestSessionType { get; }

        Session_Control_Type PumpBrakeActivationSessionType { get; }

        Session_Control_Type ECUSessionType { get; }

        Session_Control_Type ReadECUSessionType { get; }

        Session_Control_Type ProgrammingSessionType { get; }

        #endregion

        #region Requests

        /// <summary>
        /// Sends the request the definition names <paramref name="request"/> for each object and
        /// raises <see cref="GenericRequestCompleted"/> with <paramref name="completedKey"/>.
        /// </summary>
        void ExecuteGenericRequests(string request, string completedKey, MemoryObj[] objs, CancellationTokenSource src,
            Session_Control_Type session);

        /// <summary>The converter of a memory object's value; null when it has none.</summary>
        IAbsConverter GetAbsConverter(MemoryObj obj);

        #endregion

        #region Files

        /// <summary>The folder of the product's data files.</summary>
        string ApplicationCommonPath();

        /// <summary>The folder of the parameter files of the chosen layout.</summary>
        string ApplicationPath { get; set; }

        /// <summary>Reads the parameter definitions of the application path again.</summary>
        void UpdateBackendXmls();

        /// <summary>The product's name, as the parameter file extension and page names use it.</summary>
        string DeviceName();

        /// <summary>The file dialog filter of the product's parameter files.</summary>
        string ProtocolFilterString();

        string GetAbsSeqPath { get; }

        string GetAbsSeqPath_BB { get; }

        string GetAbsSeqPath_LLRR { get; }

        string GetAbsResetPressureSensorOffset { get; }

        #endregion

        #region Flash

        /// <summary>The hex file chosen for flashing.</summary>
        string AbsFlashPath { get; set; }

        byte[] Device_Id { get; }

        byte[] Device_XCP_Id { get; }

        byte[] Device_Id_Hex { get; }

        byte[] Device_Id_XCP_Hex { get; }

        List<FlashSector> GetFlashMap { get; }

        List<FlashSector> GetFlashMapXCP { get; }

        /// <summary>Resource name of the function driver.</summary>
        string GetFunctionDriverFile { get; }

        string GetFunctionDriverFileXCP { get; }

        byte[] Get_CAN_ID_PATCH { get; }

        byte[] Get_CAN_ID_PATCH_XCP { get; }

        #endregion
    }
}
