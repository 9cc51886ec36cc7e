/*
 * STAND-IN for the simulator's managed SimConnect library (Microsoft.FlightSimulator.SimConnect),
 * which ships only with the MSFS SDK and isn't to be had here. It holds just the members that
 * SimConnectService calls. There is no simulator on this machine to talk to, so opening a
 * connection fails with a COMException, exactly as the real library does while the sim isn't
 * running; SimConnectService then waits and tries again.
 */
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { INVALID, INT32, INT64, FLOAT32, FLOAT64, STRING8, STRING32, STRING64, STRING128, STRING256 }
public enum SIMCONNECT_PERIOD { NEVER, ONCE, VISUAL_FRAME, SIM_FRAME, SECOND }
public enum SIMCONNECT_CLIENT_DATA_PERIOD { NEVER, ONCE, VISUAL_FRAME, ON_SET, SECOND }
[Flags] public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0, CHANGED = 1, TAGGED = 2 }
[Flags] public enum SIMCONNECT_CLIENT_DATA_REQUEST_FLAG { DEFAULT = 0, CHANGED = 1, TAGGED = 2 }
[Flags] public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT = 0, TAGGED = 1 }
public enum SIMCONNECT_EXCEPTION { NONE, ERROR, SIZE_MISMATCH, UNRECOGNIZED_ID, UNOPENED, VERSION_MISMATCH, TOO_MANY_GROUPS, NAME_UNRECOGNIZED, TOO_MANY_EVENT_NAMES, EVENT_ID_DUPLICATE, TOO_MANY_MAPS, TOO_MANY_OBJECTS, TOO_MANY_REQUESTS, WEATHER_INVALID_PORT, WEATHER_INVALID_METAR, WEATHER_UNABLE_TO_GET_OBSERVATION, WEATHER_UNABLE_TO_CREATE_STATION, WEATHER_UNABLE_TO_REMOVE_STATION, INVALID_DATA_TYPE, INVALID_DATA_SIZE, DATA_ERROR, INVALID_ARRAY, CREATE_OBJECT_FAILED, LOAD_FLIGHTPLAN_FAILED, OPERATION_INVALID_FOR_OBJECT_TYPE, ILLEGAL_OPERATION }

public class SIMCONNECT_RECV { public uint dwSize, dwVersion, dwID; }
public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { public string szApplicationName = ""; public uint dwApplicationVersionMajor, dwApplicationVersionMinor; }
public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException, dwSendID, dwIndex; }
public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV { public uint dwRequestID, dwInteger; public float fFloat; public string szString = ""; }
public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uGroupID, uEventID, dwData; }
public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT { public string szFileName = ""; public uint dwFlags; }
public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV { public uint dwRequestID, dwObjectID, dwDefineID, dwFlags, dwentrynumber, dwoutof, dwDefineCount; public object[] dwData = []; }
public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV_SIMOBJECT_DATA { }
public class SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS : SIMCONNECT_RECV { public uint dwRequestID, dwArraySize, dwEntryNumber, dwOutOf; public object[] rgData = []; }
public class SIMCONNECT_RECV_GET_INPUT_EVENT : SIMCONNECT_RECV { public uint dwRequestID; public object[] Value = []; }
public class SIMCONNECT_RECV_SUBSCRIBE_INPUT_EVENT : SIMCONNECT_RECV { public ulong Hash; public object[] Value = []; }
public struct SIMCONNECT_INPUT_EVENT_DESCRIPTOR { public string Name; public ulong Hash; public uint eType; }

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
    public delegate void RecvSystemStateEventHandler(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data);
    public delegate void RecvEventFilenameEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data);
    public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
    public delegate void RecvClientDataEventHandler(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data);
    public delegate void RecvEnumerateInputEventsEventHandler(SimConnect sender, SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS data);
    public delegate void RecvGetInputEventEventHandler(SimConnect sender, SIMCONNECT_RECV_GET_INPUT_EVENT data);
    public delegate void RecvSubscribeInputEventEventHandler(SimConnect sender, SIMCONNECT_RECV_SUBSCRIBE_INPUT_EVENT data);

    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvExceptionEventHandler? OnRecvException;
    public event RecvSystemStateEventHandler? OnRecvSystemState;
    public event RecvEventFilenameEventHandler? OnRecvEventFilename;
    public event RecvEventEventHandler? OnRecvEvent;
    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;
    public event RecvClientDataEventHandler? OnRecvClientData;
    public event RecvEnumerateInputEventsEventHandler? OnRecvEnumerateInputEvents;
    public event RecvGetInputEventEventHandler? OnRecvGetInputEvent;
    public event RecvSubscribeInputEventEventHandler? OnRecvSubscribeInputEvent;

    /// <summary>Opens a connection to the simulator. There is none on this machine, so this always fails.</summary>
    /// <exception cref="COMException">No simulator is running to connect to.</exception>
    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex) =>
        throw new COMException("No simulator is running to connect to.", unchecked((int)0x80004005));

    private uint _packet;

    private void Sent() => _packet++;

    public uint GetLastSentPacketID() => _packet;
    /// <summary>
    /// Does nothing in this stub, so no OnRecv event is ever raised; the real ReceiveMessage takes
    /// waiting messages from the sim and raises the matching events.
    /// </summary>
    public void ReceiveMessage() { }
    /// <summary>
    /// This and the other sending calls send nothing and check none of their arguments; each only
    /// adds one to the packet count, where the real library sends the request to the sim.
    /// </summary>
    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID) => Sent();
    /// <summary>
    /// Registers nothing in this stub; the real library records the struct type so received data
    /// for that id arrives as that type.
    /// </summary>
    public void RegisterDataDefineStruct<T>(Enum dwID) { }
    public void RegisterStruct<TRecv, T>(Enum dwID) where TRecv : SIMCONNECT_RECV { }
    public void SubscribeToSystemEvent(Enum EventID, string SystemEventName) => Sent();
    public void RequestSystemState(Enum RequestID, string szState) => Sent();
    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit) => Sent();
    public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet) => Sent();
    public void MapClientDataNameToID(string szClientDataName, Enum ClientDataID) => Sent();
    public void AddToClientDataDefinition(Enum DefineID, uint dwOffset, uint dwSizeOrType, float fEpsilon, uint DatumID) => Sent();
    public void RequestClientData(Enum ClientDataID, Enum RequestID, Enum DefineID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit) => Sent();
    public void EnumerateInputEvents(Enum RequestID) => Sent();
    public void GetInputEvent(Enum RequestID, ulong Hash) => Sent();
    public void SubscribeInputEvent(ulong Hash) => Sent();
    public void UnsubscribeInputEvent(ulong Hash) => Sent();
    /// <summary>
    /// Closes nothing in this stub; the real Dispose closes the connection to the simulator.
    /// </summary>
    public void Dispose() { }
}
