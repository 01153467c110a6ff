// Stand-in for the simulator SDK's managed SimConnect API (Microsoft.FlightSimulator.SimConnect),
// which is not served here. The simulator is a host program and is not rebuilt: this holds only
// the members the program calls. It accepts the session and what it is given, and delivers
// nothing a simulator would send. On Windows, build with -p:SimConnectDll=... to use the real one.
using System;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { FLOAT64, STRING256 }
    public enum SIMCONNECT_PERIOD { ONCE, VISUAL_FRAME }
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }
    public enum SIMCONNECT_SIMOBJECT_TYPE { USER }
    public enum SIMCONNECT_CLIENT_DATA_PERIOD { ON_SET }
    public enum SIMCONNECT_CLIENT_DATA_REQUEST_FLAG { CHANGED }
    public enum SIMCONNECT_CLIENT_DATA_SET_FLAG { DEFAULT }
    public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY }

    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData = Array.Empty<object>();
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA { }

    public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV_SIMOBJECT_DATA { }

    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
    public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);
    public delegate void RecvClientDataEventHandler(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);

    public class SimConnect
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;

        /// <summary>
        /// The constructor succeeds with no simulator running, whereas the real one throws a
        /// COMException when it cannot open a connection.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex) { }

#pragma warning disable CS0067 // a stand-in never receives anything from a simulator
        public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;
        public event RecvSimobjectDataBytypeEventHandler? OnRecvSimobjectDataBytype;
        public event RecvClientDataEventHandler? OnRecvClientData;
        public event RecvQuitEventHandler? OnRecvQuit;
#pragma warning restore CS0067

        public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID) { }
        public void RegisterStruct<RECV, T>(Enum dwID) { }
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit) { }
        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type) { }
        public void MapClientDataNameToID(string szClientDataName, Enum ClientDataID) { }
        public void AddToClientDataDefinition(Enum DefineID, uint dwOffset, uint dwSizeOrType, float fEpsilon, uint DatumID) { }
        public void RequestClientData(Enum ClientDataID, Enum RequestID, Enum DefineID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit) { }
        public void SetClientData(Enum ClientDataID, Enum DefineID, SIMCONNECT_CLIENT_DATA_SET_FLAG Flags, uint dwReserved, object pDataSet) { }
        public void MapClientEventToSimEvent(Enum EventID, string EventName) { }
        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags) { }
        /// <summary>
        /// ReceiveMessage does nothing here, so none of the events above is ever raised; the real
        /// call dispatches the simulator's waiting messages to them.
        /// </summary>
        public void ReceiveMessage() { }
        public void Dispose() { }
    }
}
