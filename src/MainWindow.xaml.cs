/*
 * Holds the per-instance state of the main WinUI window: cancellation token sources for background
 * work, integer timing constants, cached simulator values, connection and busy flags, and Win32
 * interop declarations. Setting a cancellation token source field lets a later call cancel the
 * work that received its token. Two static handles, a mutex and a wait event, are shared by every
 * MainWindow in the process. The fields start with fixed values, such as a true initialising flag
 * and a -1 autobrake mode, before any other code runs.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Runtime.InteropServices;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Windows.Storage.Pickers;
using System.Threading;
using System.Net.NetworkInformation;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.FlightSimulator.SimConnect;
using System.Runtime.InteropServices.WindowsRuntime;
using H.NotifyIcon;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;
using Microsoft.UI.Xaml.Markup;
using Windows.UI.Core;
using Microsoft.UI.Text;
using Windows.System;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Microsoft.UI.Input;
using Windows.UI;
using Windows.Foundation;
using Microsoft.UI.Composition.SystemBackdrops;




namespace BridaNo
{
    public sealed partial class MainWindow : Window, IComponentConnector
    {

        private CancellationTokenSource? b737InputCts;
        private const int B737SettleMs = 120;
        private const int B737MidSettleMs = 250;
        private const int B737StepTimeoutMs = 80;
        private const int B737ReconcileRetryMs = 500;

        private CancellationTokenSource? b737PagePollCts;
        private const int C919SettleMs = 120;
        private const int C919MidSettleMs = 250;
        private const int C919ApuPulseMs = 200;
        private const double C919BacklightMax = 0.95;

        private CancellationTokenSource? tcaPollCts;
        /// <summary>
        /// Marked volatile so that a write made on one thread is seen by a loop reading it on
        /// another without a lock, though a read followed by a clear is still two separate steps.
        /// </summary>
        private volatile bool deviceMappingResetRequested;
        private DeviceLiveUi? tcaUi;
        private DeviceLiveUi? winCtrlUi;
        private EngPanelUi? tcaEngUi;
        private EngPanelUi? winCtrlEngUi;
        private CancellationTokenSource? tcaInputCts;
        // TCA 引擎旋钮位置
        private const int TcaEngKnobGrd = 0;     // GRD
        private const int TcaEngKnobOff = 1;     // OFF
        private const int TcaEngKnobCont = 2;    // CONT
        private int currentIniAutobrakeLevel;
        private double game_fbw_antiskid;
        private double game_terr_capt;
        private double game_terr_fo;
        /// <summary>
        /// Starts as true rather than the default false until a received value replaces it.
        /// </summary>
        private bool game_sim_on_ground = true;
        /// <summary>
        /// Starts at -1 instead of the default 0, so a stored 0 can be told apart from the initial
        /// state.
        /// </summary>
        private int game_a380_autobrake_mode = -1;
        private bool pmdgDataLogged = false;
        private CancellationTokenSource? tcaLever1Cts;
        private CancellationTokenSource? tcaLever2Cts;
        private const int TcaLeverStepTimeoutMs = 250;
        private bool tcaEngStarterRightSide;
        private bool tcaEngStarterPrimed;
        private bool tcaEng8Raw;
        private bool tcaEng8Stable;
        private bool tcaEngFltLatched;
        private CancellationTokenSource? tcaEngStepCts;
        private const int TcaEngLongPressMs = 600;   // 长按判定阈值
        private bool tcaEngIgnoreUntilMove;
        private bool tcaEng5LongFired;
        private bool tcaEng6LongFired;

        private SimConnect? simconnect = null;

        private byte game_ohA;
        private byte game_ohB;
        private byte game_mipA;
        private byte game_mipB;
        private double game_red;
        private double game_ped;
        /// <summary>
        /// Holds the aircraft profile whose panel logic is active.
        /// </summary>
        private MainWindow.AircraftMode aircraftMode;
        /// <summary>
        /// Uses the fully qualified type but is the same CancellationTokenSource as the other token
        /// fields.
        /// </summary>
        private System.Threading.CancellationTokenSource? aircraftMonitorCts;
        // === 单例机制 ===
        private static System.Threading.Mutex? _appMutex;
        private static System.Threading.EventWaitHandle? _wakeUpEvent;

        private bool isSimConnected = false;
        private bool isHwConnected = false;
        private bool isA320Connected = false;
        private bool isSimReconnecting = false;
        private bool isHwReconnecting = false;
        /// <summary>
        /// Both sentinels are negative, so neither can match the 0 to 2 engine knob positions
        /// declared above, and the two sentinels also differ from each other.
        /// </summary>
        private const int TcaKnobUnprimed = -2;
        private const int TcaKnobUnknown = -1;
        private bool tcaKnobPrimed = false;
        private const int TcaSettleMs = 120;
        private const int TcaRtoSettleMs = 250;
        private const int TcaEngSettleMs = 350;
        private const int TcaEngFltMaxAwayMs = 250;
        private const int TcaModMaxWindowMs = 1000;
        private const int TcaModMaxMinAwayMs = 40;
        private const int TcaStepTimeoutMs = 60; // 命令超时
        private bool tcaModMaxLatched = false;
        private bool tcaKey26Raw = false;
        private bool tcaKey26Stable = false;
        private const int TcaReconcileRetryMs = 500;
        private CancellationTokenSource? tcaAutobrakeStepCts;
        private bool tcaSpoilerModEnabled = false;

        private FirmwareDetail? currentFwDetail;
        private bool isFwInstalling = false;
        private FirmwareVersionDetail? selectedFwVersionDetail;

        private bool isWasmInstalling = false;
        /// <summary>
        /// Win32 ShowWindow command value that restores a minimised or maximised window to its
        /// earlier size and position.
        /// </summary>
        private const int SW_RESTORE = 9;

        /// <summary>
        /// Starts true so code that checks it can tell that the window is still being set up.
        /// </summary>
        private bool isInitializingUI = true;

        private bool isGameProcessRunning = false;

        private bool isTestingHardware = false;
        private bool isDeviceSleeping = false;
        private CancellationTokenSource? testCts;
        private Button? activeTestButton;
        private string? activeTestOriginalContent;

        /// <summary>
        /// Takes a native window handle as nint and returns false when Windows refuses the
        /// foreground change.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(nint hWnd);
        /// <summary>
        /// The nCmdShow argument takes Win32 show commands such as SW_RESTORE.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        /// <summary>
        /// Returns an HRESULT, which is 0 on success; attrValue is passed by ref and attrSize must
        /// give its size in bytes, which is 4 for an int.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);
    }
}
