/*
 * Main window of a tray application that links a flight simulator (through SimConnect) with serial
 * hardware panels and a throttle device. The constructor lets only one instance run, then builds
 * the UI, loads the settings and starts the connection attempts and background monitors. Closing
 * the window only hides it to the tray; the tray exit command is the path that ends the process.
 * Hardware state, sleep state and reconnects are shown by switching three screens (main working
 * area, sleeping screen, disconnected screen). Cross-thread updates are always marshalled through
 * DispatcherQueue. Theme and auto-start choices persist in text files under local application
 * data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Windows.UI;

namespace BridaNo
{
    public sealed partial class MainWindow : Window
    {
        #region 属性与变量定义
        /// <summary>
        /// Lock object kept for synchronising the 737 switch-value initialisation.
        /// </summary>
        private readonly object B737SwitchInitLock = new object();
        /// <summary>
        /// Last-known 737 light, APU and brightness values. One set is for the base variables and
        /// one has pmdg in its name; each starts at -1 until a value is stored.
        /// </summary>
        private double game_b737_landing_l = -1;
        private double game_b737_landing_r = -1;
        private double game_b737_position = -1;
        private double game_b737_apu = -1;
        private double game_b737_runway_l = -1;
        private double game_b737_runway_r = -1;
        private double game_b737_taxi = -1;
        private double game_b737_logo = -1;
        private double game_b737_beacon = -1;
        private double game_b737_wing = -1;
        private double game_b737_wheelwell = -1;
        private double game_b737_brightness = -1;
        private double game_b737_pmdg_landing_l = -1;
        private double game_b737_pmdg_landing_r = -1;
        private double game_b737_pmdg_runway_l = -1;
        private double game_b737_pmdg_runway_r = -1;
        private double game_b737_pmdg_taxi = -1;
        private double game_b737_pmdg_apu = -1;
        private double game_b737_pmdg_logo = -1;
        private double game_b737_pmdg_position = -1;
        private double game_b737_pmdg_beacon = -1;
        private double game_b737_pmdg_wing = -1;
        private double game_b737_pmdg_wheelwell = -1;
        private double game_b737_pmdg_brightness = -1;

        /// <summary>
        /// Last-known C919 light, sign, APU, fuel and engine values; each starts at -1 until a
        /// value is stored.
        /// </summary>
        private double game_c919_landing_l = -1;
        private double game_c919_landing_r = -1;
        private double game_c919_landing_c = -1;
        private double game_c919_taxi = -1;
        private double game_c919_logo = -1;
        private double game_c919_nav = -1;
        private double game_c919_wing = -1;
        private double game_c919_runway = -1;
        private double game_c919_belt = -1;
        private double game_c919_no_smkg = -1;
        private double game_c919_beacon = -1;
        private double game_c919_strobe = -1;
        private double game_c919_apu_master = -1;
        private double game_c919_apu_start = -1;
        private double game_c919_brightness = -1;
        private double game_c919_fuel_l = -1;
        private double game_c919_fuel_r = -1;
        private double game_c919_eng_l = -1;
        private double game_c919_eng_r = -1;
        // ===================== TCA 节流器桥接（独立控制）=====================
        // 多轴识别：设备列表 / 当前选中的轴 / UI 快照（输入线程写、Dispatch 读）
        private readonly Dictionary<string, TcaQEngDevice> tcaDevices = new Dictionary<string, TcaQEngDevice>();
        private string selectedTcaSlot = "";
        /// <summary>
        /// volatile makes every read of this field see the most recently assigned list reference
        /// across threads.
        /// </summary>
        private volatile List<TcaQEngDevice> tcaSnapshot = new List<TcaQEngDevice>();
        // 节流器总开关：关闭后两轴都停止 SetAxis/按钮映射，真正交还给系统原生控制
        private volatile bool tcaMappingEnabled = true;
        // Win+Ctrl 物理耦合键映射开关：关闭后 LCTRL+LWIN 两键转发行为回归物理直通
        private volatile bool winCtrlMappingEnabled = true;
        /// <summary>
        /// Per-user setting files for the spoiler mode and the autobrake mapping, kept in the local
        /// application data folder beside the other settings files.
        /// </summary>
        private string tcaSpoilerModFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaNo_TcaSpoilerMod.txt");
        private string tcaAutobrakeMapFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaNo_TcaAutobrakeMap.txt");
        /// <summary>
        /// Autobrake mapping starts enabled until LoadTcaAutobrakeMapSetting reads the saved
        /// choice.
        /// </summary>
        private bool tcaAutobrakeMapEnabled = true;
        private readonly Dictionary<string, bool[]> lastTcaButtonState = new Dictionary<string, bool[]>();
        private string tcaKnobOwnerSlot = "";
        /// <summary>
        /// Cached selector positions for the two 737 variants, stored as integers; each starts at
        /// -1 until a value is stored.
        /// </summary>
        private int game_ifly_autobrake_val = -1;  
        private int game_ifly_eng1_start_val = -1; 
        private int game_ifly_eng2_start_val = -1; 
        private int game_pmdg_autobrake_val = -1;  
        private int game_pmdg_eng1_start_val = -1; 
        private int game_pmdg_eng2_start_val = -1; 
        private int game_pmdg_ign_sel_val = -1;    
        private int game_pmdg_eng1_lever_val = -1; 
        private int game_pmdg_eng2_lever_val = -1; 
        /// <summary>
        /// These start at DateTime.MinValue, so any time span measured from them is very large
        /// before the first real timestamp is stored.
        /// </summary>
        private DateTime tcaLever1LastReconcileAt = DateTime.MinValue;
        private DateTime tcaLever2LastReconcileAt = DateTime.MinValue;
        // 发动机档位旋钮（21×1，6 档：A=1..F=6，下标 0..5）的状态机。
        // 仅此一处旋钮不是 GEAR 旋钮，保留带反跳/超时兜底的状态机。
        private int tcaEngKnobLevel = -1;          // -1 未初始化；0..5 = A..F
        private int tcaEngPendingLevel = -1;
        private DateTime tcaEngPendingSince = DateTime.MinValue;
        private DateTime tcaEng8RawSince = DateTime.MinValue;
        private DateTime tcaEng8LeftAt = DateTime.MinValue;
        private DateTime tcaEngLastReconcileAt = DateTime.MinValue;
        // ENG6 肯定反跳：5/6 按键下沿时间戳；24.1 下降沿在此窗口内采纳，可消除
        // 快速 A→F 后残留的 84.6 假 f5↑/f6↓ 物理高电平
        private DateTime tcaEng5DownAt = DateTime.MinValue;
        private DateTime tcaEng6DownAt = DateTime.MinValue;
        // 实现按键按下后松开，然后持续2秒的长按触发
        private Dictionary<string, DateTime> btnPressTimes = new Dictionary<string, DateTime>();
        /// <summary>
        /// Long-press bookkeeping per button key: a cancellation source for the pending delay and a
        /// flag marking that the press was already handled.
        /// </summary>
        private Dictionary<string, CancellationTokenSource> btnLongPressCts = new Dictionary<string, CancellationTokenSource>();
        private Dictionary<string, bool> btnLongPressHandled = new Dictionary<string, bool>();

        /// <summary>
        /// A380 autobrake armed mode and the time it last changed; the mode starts at -1 before any
        /// mode is recorded.
        /// </summary>
        private int lastA380ArmedMode = -1;
        private DateTime a380AbModeChangeTime = DateTime.MinValue;
        /// <summary>
        /// Concurrent queues let several threads enqueue work safely: one queue holds strings, the
        /// other holds actions for the sim side.
        /// </summary>
        private ConcurrentQueue<string> rpnQueue = new ConcurrentQueue<string>();
        private ConcurrentQueue<Action> simActionQueue = new ConcurrentQueue<Action>();
        private Dictionary<string, int> iniToggleStates = new Dictionary<string, int>();
        
        /// <summary>
        /// One HwDevice per hardware type, so each type can have only a single entry.
        /// </summary>
        private readonly Dictionary<HwDeviceType, HwDevice> hwDevices = new Dictionary<HwDeviceType, HwDevice>();

        /// <summary>
        /// UI borders per input and LED name, used to light the feedback grid, plus latch states
        /// keyed by name.
        /// </summary>
        private Dictionary<string, Border> inputIndicators = new Dictionary<string, Border>();
        private Dictionary<string, Border> ledIndicators = new Dictionary<string, Border>();
        private Dictionary<string, int> fbwLatchStates = new Dictionary<string, int>(); 
                /// <summary>
                /// Last bytes for the four 8-bit output groups named by the LED arrays below (21A,
                /// 21B, 20A, 20B); each starts at 0xFF.
                /// </summary>
                private byte lastOut21A = 0xFF; private byte lastOut21B = 0xFF; private byte lastOut20A = 0xFF; private byte lastOut20B = 0xFF;
        private double last_ped_backlight_val = -1; private double last_gear_red_val = -1;

        /// <summary>
        /// Starts unsignalled; BtnReconnect_Click resets it again before a new connection round.
        /// </summary>
        private ManualResetEvent aircraftCheckEvent = new ManualResetEvent(false);
        /// <summary>
        /// Last aircraft title seen; BtnReconnect_Click clears it so the next title read counts as
        /// a change.
        /// </summary>
        private string lastAircraftTitle = "";

        private bool isFirstSimConnect = true;
        private bool isFirstHwConnect = true;
        /// <summary>
        /// Knob position starts at TcaKnobUnprimed, and the pending index at -1, until the knob has
        /// been read.
        /// </summary>
        private int lastTcaKnobIndex = TcaKnobUnprimed;
        private int tcaPendingIndex = -1;
        private DateTime tcaPendingSince = DateTime.MinValue;
        private DateTime tcaKey26RawSince = DateTime.MinValue;
        private DateTime tcaLeftKey26At = DateTime.MinValue;
        private DateTime tcaLastReconcileAt = DateTime.MinValue;

        // 动态固件信息实例变量
        private string currentLatestFwVersion = "0.0.0";
        private string currentFwDownloadUrl = "";
        private string currentAppDownloadUrl = "";
        private Dictionary<string, FirmwareDetail> allFirmwareDetails = new Dictionary<string, FirmwareDetail>();
        private string selectedOtaDevice = ""; 

        // 三段开关配置
        private Dictionary<string, ThreeWayDef> threeWaySwitches = new Dictionary<string, ThreeWayDef>();
        
        /// <summary>
        /// Two-position switches. Each key joins a board name (20, 22 or MAIN) and an input label
        /// with a colon, and maps to a switch variable name.
        /// </summary>
        private Dictionary<string, string> toggleSwitches = new Dictionary<string, string>
        {
            { "20:B2", "S_OH_EXT_LT_BEACON" }, 
            { "20:A1", "S_OH_EXT_LT_WING" }, 
            { "20:B3", "S_OH_EXT_LT_RWY_TURNOFF" }, 
            { "22:B3", "S_OH_IN_LT_ICE" },   
            { "22:A5", "S_OH_SIGNS" }, 
            { "MAIN:D5", "S_FC_MIP_ANTI_SKID" }
        };
        
        /// <summary>
        /// Korry push-button inputs, using the same board:input key format, mapped to their switch
        /// variable names.
        /// </summary>
        private Dictionary<string, string> korrySwitches = new Dictionary<string, string>
        {
            { "22:B0", "S_OH_PNEUMATIC_ENG1_ANTI_ICE" },
            { "22:A0", "S_OH_PNEUMATIC_ENG2_ANTI_ICE" },
            { "20:B0", "S_OH_PROBE_HEAT" },
            { "22:B2", "S_OH_PNEUMATIC_PRESS_MODE" },
            { "22:B1", "S_OH_PNEUMATIC_DITCHING" },
            { "20:B1", "S_OH_ELEC_APU_MASTER" },
            { "20:A0", "S_OH_ELEC_APU_START" },
            { "MAIN:D10", "S_MIP_BRAKE_FAN" },
            { "MAIN:D16", "S_MIP_AUTOBRAKE_LO" },
            { "MAIN:D8", "S_MIP_AUTOBRAKE_MED" },
            { "MAIN:D7", "S_MIP_AUTOBRAKE_MAX" },
            { "MAIN:D15", "S_MIP_GPWS_TERRAIN_ON_ND_FO" },
            { "MAIN:D14", "S_MIP_GPWS_TERRAIN_ON_ND_CAPT" }
        };

        /// <summary>
        /// Analog inputs by label. Each PotDef is built from a variable name and two numbers.
        /// </summary>
        private Dictionary<string, PotDef> potConfig = new Dictionary<string, PotDef>
        {
            { "A0", new PotDef("A_OH_LIGHTING_OVD", 0, 1) }, 
            { "A1", new PotDef("A_OH_PNEUMATIC_LDG_ELEV", -3, 14) } 
        };

        /// <summary>
        /// Display labels for LED bits, eight per output group; the prefix of each entry gives its
        /// group and bit index 0 to 7.
        /// </summary>
        private string[] ledNames21A = new string[]{"21A:0 APU MST L", "21A:1 APU MST U", "21A:2 APU START L", "21A:3 APU START U", "21A:4 PROBE HT L", "21A:5 PRESS MD U", "21A:6 PRESS MD L", "21A:7 EMER OFF"};
        private string[] ledNames21B = new string[]{"21B:0 ENG2 ICE U", "21B:1 ENG2 ICE L", "21B:2 ENG1 ICE L", "21B:3 PROBE HT U", "21B:4 WING ICE L", "21B:5 WING ICE U", "21B:6 DITCHING L", "21B:7 ENG1 ICE U"};
        private string[] ledNames20A = new string[]{"20A:0 GEAR3 U", "20A:1 GEAR3 L", "20A:2 BRK FAN U", "20A:3 BRK FAN L", "20A:4 ABRK LO U", "20A:5 ABRK LO L", "20A:6 ABRK MED L", "20A:7 ABRK MED U"};
        private string[] ledNames20B = new string[]{"20B:0 TERR FO", "20B:1 TERR CAPT", "20B:2 ABRK MAX U", "20B:3 ABRK MAX L", "20B:4 GEAR2 L", "20B:5 GEAR2 U", "20B:6 GEAR1 L", "20B:7 GEAR1 U"};
        private string ledNameRed = "A0: GEAR RED";

        // 社区文件夹（WASM插件）变量
        private string msfs2020CommunityPath = "";
        private string msfs2024CommunityPath = "";
        private string customWasmPath2020File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaNo_WasmPath2020.txt");
        private string customWasmPath2024File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaNo_WasmPath2024.txt");
        private string currentLatestWasmVersion = "0.0.0";
        private string currentWasmDownloadUrl = "";
        private List<WasmVersionDetail> availableWasmVersions = new List<WasmVersionDetail>();
        
        /// <summary>
        /// Theme and auto-start choice files; LoadAllSettings reads them at startup and the UI
        /// handlers write them.
        /// </summary>
        private string themeSettingFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaNoTheme.txt");
        private string autoStartSettingFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaNoAutoStart.txt");
        /// <summary>
        /// Cancellation sources for the background monitors; _autoSleepCts is shared by the
        /// auto-sleep and TCA presence monitors.
        /// </summary>
        private CancellationTokenSource processMonitorCts = new CancellationTokenSource();
        /// <summary>
        /// Time of the last user activity; BtnSleepDevice_Click updates it.
        /// </summary>
        private DateTime _lastActivityTime = DateTime.Now;
        private CancellationTokenSource _autoSleepCts = new CancellationTokenSource();
        #endregion

        /// <summary>
        /// The order matters here. The single-instance check runs first, so a second copy exits
        /// before it touches any UI. InitializeComponent must run before any named control is used.
        /// The UI builders run before LoadAllSettings because that method writes into their
        /// controls. The connection attempts and monitors start last.
        /// </summary>
        public MainWindow()
        {
            // 单例校验拦截
            _appMutex = new Mutex(true, "BridaNo_App_Mutex", out bool isNew);
            if (!isNew)
            {
                try
                {
                    // Signals the running instance's wake event so it brings its window forward.
                    // If the event cannot be opened, the catch ignores it and this copy still
                    // exits.
                    EventWaitHandle.OpenExisting("BridaNo_WakeUp_Event").Set();
                }
                catch { }
                Environment.Exit(0);
                return;
            }

            // 通信事件等待线程
            _wakeUpEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "BridaNo_WakeUp_Event");
            // Blocks on the event forever. ShowMainWindow is queued to the UI thread because
            // window calls cannot run on this thread.
            Thread waitThread = new Thread(() => {
                while (true)
                {
                    _wakeUpEvent.WaitOne();
                    this.DispatcherQueue.TryEnqueue(() => {
                        ShowMainWindow();
                    });
                }
            });
            // As a background thread, it does not keep the process alive after Environment.Exit or
            // the last foreground thread ends.
            waitThread.IsBackground = true;
            waitThread.Start();

            // 初始化托盘命令
            ShowWindowCommand = new RelayCommand(ShowMainWindow);
            ExitAppCommand = new RelayCommand(ExitApplication);

            this.InitializeComponent();
            var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
            // Sets the window icon from the Assets folder next to the executable. The Mica
            // backdrop is used only where the system supports it.
            appWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "renvitix.ico"));
            if (Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported()) { this.SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop(); }
            // Preselects the navigation item tagged 402VU_GEAR; if no item has that tag,
            // FirstOrDefault yields null and nothing is selected.
            NavView.SelectedItem = NavView.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(item => item.Tag?.ToString() == "402VU_GEAR");

            InitThreeWaySwitches();
            BuildKeyFeedbackGrid();
            InitDeviceLiveUi();
            InitEngPanelUi();
            CreateTrayIcon();
            RegisterWindowCloseEvent();
            LoadAllSettings();
            DetectCommunityFolders();
            CheckLocalWasmVersions();
            FetchWasmServerInfoAsync();
            // Starts the first connection attempt without awaiting it. The monitors below then run
            // on their own tokens.
            TriggerInitialConnect();
            StartAutoSleepMonitor(_autoSleepCts.Token);
            StartGameProcessMonitor(processMonitorCts.Token);
            StartTcaPresenceMonitor(_autoSleepCts.Token);
            StartTcaInputLoop();
        }

        private void RegisterWindowCloseEvent()
        {
            var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
            // Hooks Closing so the close button hides the window rather than ending the app.
            appWindow.Closing += AppWindow_Closing;
        }

        private void AppWindow_Closing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
        {
            // Cancelling the close keeps the process and its connections running; only
            // ExitApplication ends it.
            args.Cancel = true;
            sender.Hide();
            ShowSystemToast("BridaNo 已最小化", "已收入系统托盘");
        }

        #region Win32 窗口拉起与托盘退出机制
        private void ShowMainWindow()
        {
            var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd));
            appWindow.Show();
            // Show alone does not restore a minimised window, so SW_RESTORE is sent before the
            // window is brought to the foreground.
            ShowWindow(hWnd, SW_RESTORE);
            SetForegroundWindow(hWnd);
        }

        private void ExitApplication()
        {
            // The tray icon is disposed first so it is removed from the notification area, then
            // the resources are closed before the hard exit.
            TrayIcon?.Dispose();
            SafeCloseResources();
            Environment.Exit(0);
        }
        #endregion

        #region 自启与域控
        /// <summary>
        /// Registers or removes a scheduled task that starts this executable at logon with the
        /// highest run level. /F overwrites an existing task or deletes without a prompt.
        /// schtasks.exe is started and not waited for, so only a failure to launch it reaches the
        /// catch and the log.
        /// </summary>
        private void SetAdminAutoStart(bool enable)
        {
            try
            {
                string taskName = "BridaNo_AutoStart";
                string exePath = Process.GetCurrentProcess().MainModule.FileName;

                if (enable)
                {
                    // The inner escaped quotes keep paths with spaces intact; for
                    // C:\Apps\BridaNo.exe the task action becomes /TR "\"C:\Apps\BridaNo.exe\"".
                    string arguments = $"/Create /F /TN \"{taskName}\" /TR \"\\\"{exePath}\\\"\" /SC ONLOGON /RL HIGHEST";
                    Process.Start(new ProcessStartInfo { FileName = "schtasks.exe", Arguments = arguments, UseShellExecute = false, CreateNoWindow = true });
                }
                else
                {
                    string arguments = $"/Delete /F /TN \"{taskName}\"";
                    Process.Start(new ProcessStartInfo { FileName = "schtasks.exe", Arguments = arguments, UseShellExecute = false, CreateNoWindow = true });
                }
            }
            catch (Exception ex) { AddLog("设置开机自启失败: " + ex.Message); }
        }
        #endregion

        #region 初始化与存储
        /// <summary>
        /// isInitializingUI is set around the loading so that AutoStartToggle_Toggled ignores the
        /// IsOn change made here and does not re-register the task.
        /// </summary>
        private void LoadAllSettings()
        {
            isInitializingUI = true;
            if (TxtCurrentVersion != null) { TxtCurrentVersion.Text = "V" + CurrentVersion; }

            LoadAndApplySavedTheme();
            
            bool isAutoStart = false;
            // A missing or unparsable file leaves auto-start off, because the catch keeps the
            // false default.
            try { if (File.Exists(autoStartSettingFilePath)) { isAutoStart = bool.Parse(File.ReadAllText(autoStartSettingFilePath).Trim()); } } catch {}
            if (AutoStartToggle != null) { AutoStartToggle.IsOn = isAutoStart; }
            
            LoadTcaSpoilerModSetting(); // 读取 TCA 减速板模式（破坏性映射开关）
            LoadTcaAutobrakeMapSetting(); // 读取 TCA 自动刹车映射开关
            LoadDeviceMappingSettings(); // 独立加载 22 与 20/MAIN 的模式映射开关
            
            isInitializingUI = false;
            
            // Network checks start after the flag is cleared and are not awaited, so the
            // constructor continues at once.
            StartSequentialNetworkChecksAsync(false); 
        }

        /// <summary>
        /// Applies the change straight away through schtasks, then saves True or False as text for
        /// the next LoadAllSettings.
        /// </summary>
        private void AutoStartToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (isInitializingUI) return;
            
            bool isOn = AutoStartToggle.IsOn;
            // 修改后立即热应用：注册/撤销系统任务计划
            SetAdminAutoStart(isOn);
            
            // 写入持久化文件记录状态
            try 
            {
                File.WriteAllText(autoStartSettingFilePath, isOn.ToString());
            } 
            catch {}

            ShowSystemToast("设置已保存", isOn ? "程序将在下次开机时自启动" : "已取消开机自启");
        }

        /// <summary>
        /// Falls back to Default when the file is missing or unreadable. It selects the combo item
        /// whose Tag equals the saved name; if none matches, nothing is selected, but the theme is
        /// still applied.
        /// </summary>
        private void LoadAndApplySavedTheme()
        {
            string savedTheme = "Default";
            try { if (File.Exists(themeSettingFilePath)) { savedTheme = File.ReadAllText(themeSettingFilePath).Trim(); } } catch { }
            foreach (ComboBoxItem item in ThemeComboBox.Items)
            {
                if (item.Tag?.ToString() == savedTheme)
                {
                    ThemeComboBox.SelectedItem = item;
                    break;
                }
            }
            ExecuteThemeChange(savedTheme);
        }

        /// <summary>
        /// Any name other than Light or Dark maps to ElementTheme.Default; for example null or an
        /// unknown tag gives Default.
        /// </summary>
        private void ExecuteThemeChange(string themeName)
        {
            // 1. 解析用户选定主题值
            ElementTheme selectedTheme = ElementTheme.Default;
            if (themeName == "Light") selectedTheme = ElementTheme.Light;
            else if (themeName == "Dark") selectedTheme = ElementTheme.Dark;

            // 2. 设置当前窗口主内容的主题状态
            if (this.Content is FrameworkElement root)
            {
                root.RequestedTheme = selectedTheme;
            }

            // 3. 修改 Win32 标题栏系统主题属性
            try
            {
                IntPtr hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
                int useDarkMode = 0;
                if (selectedTheme == ElementTheme.Dark) useDarkMode = 1;
                else if (selectedTheme == ElementTheme.Default) useDarkMode = (Application.Current.RequestedTheme == ApplicationTheme.Dark) ? 1 : 0;
                // Writes useDarkMode (1 or 0) to the window's attribute 20. Failures are
                // swallowed, so the content theme still changes even if the title bar does not.
                DwmSetWindowAttribute(hWnd, 20, ref useDarkMode, sizeof(int));
            }
            catch { }
        }

        /// <summary>
        /// There is no isInitializingUI guard here, so the SelectedItem assignment in
        /// LoadAndApplySavedTheme also runs this handler and writes the same tag back to the file.
        /// </summary>
        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ThemeComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                string themeName = selectedItem.Tag?.ToString();
                try { File.WriteAllText(themeSettingFilePath, themeName); } catch { }
                ExecuteThemeChange(themeName);
            }
        }
        #endregion

        #region 提示机制
        private void ShowSystemToast(string title, string content)
        {
            // Any failure to show the toast is logged rather than thrown, so callers on any thread
            // can use this.
            try { new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder().AddText(title).AddText(content).Show(); } catch (Exception ex) { AddLog("通知发送失败: " + ex.Message); }
        }

        /// <summary>
        /// Queues the work onto the UI thread so it can be called from background threads. The
        /// optional link adds a button that opens the URL. XamlRoot is set from the window content
        /// because ContentDialog needs it to display, and any exception while showing it is
        /// swallowed.
        /// </summary>
        private async void ShowInAppDialog(string title, string content, string linkUrl = null)
        {
            this.DispatcherQueue.TryEnqueue(async () => {
                try {
                    var stackPanel = new StackPanel();
                    var contentText = new TextBlock();
                    contentText.Text = content;
                    contentText.TextWrapping = TextWrapping.WrapWholeWords;
                    stackPanel.Children.Add(contentText);

                    if (!string.IsNullOrEmpty(linkUrl)) {
                        var btn = new Button { Content = "下载更新", Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
                        btn.Click += async (s, ev) => {
                            await Windows.System.Launcher.LaunchUriAsync(new System.Uri(linkUrl));
                        };
                        stackPanel.Children.Add(btn);
                    }

                    ContentDialog dialog = new ContentDialog
                    {
                        Title = title, Content = stackPanel, CloseButtonText = "关闭", XamlRoot = this.Content.XamlRoot
                    };
                    await dialog.ShowAsync();
                } catch {}
            });
        }
        #endregion

        #region 优化防系统休眠视觉主动交互布局
        /// <summary>
        /// isA320Connected is set at once on the calling thread, and the screens are switched on
        /// the UI thread. Connected and sleeping shows the sleeping screen, connected and awake
        /// shows the main area, and disconnected shows only the disconnected screen.
        /// </summary>
        private void ToggleHardwareUIState(bool isConnected)
        {
            isA320Connected = isConnected;
            DispatcherQueue.TryEnqueue(() => {
                if (isConnected)
                {
                    if (isDeviceSleeping)
                    {
                        MainWorkingArea.Visibility = Visibility.Collapsed;
                        SleepingScreen.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        MainWorkingArea.Visibility = Visibility.Visible;
                        SleepingScreen.Visibility = Visibility.Collapsed;
                    }
                    DisconnectedScreen.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MainWorkingArea.Visibility = Visibility.Collapsed;
                    if (SleepingScreen != null) SleepingScreen.Visibility = Visibility.Collapsed;
                    DisconnectedScreen.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// A null text or null colour leaves that label unchanged, so a caller can update only the
        /// sim status or only the hardware status.
        /// </summary>
        private void UpdateStatusIndicators(string simText, Color? simColor, string hwText, Color? hwColor)
        {
            DispatcherQueue.TryEnqueue(() => {
                if (simText != null && simColor != null) {TxtSimStatus.Text = simText; TxtSimStatus.Foreground = new SolidColorBrush(simColor.Value);}
                if (hwText != null && hwColor != null) {TxtHwStatus.Text = hwText; TxtHwStatus.Foreground = new SolidColorBrush(hwColor.Value);}
            });
        }

        /// <summary>
        /// Disables both reconnect buttons and remembers the aircraft mode. It tears down the
        /// SimConnect object and the serial port and shows the disconnected screen. It then clears
        /// the reconnecting flags so both attempts run, and awaits them together. It notifies if
        /// the mode changed, restarts the aircraft monitor and re-enables the buttons.
        /// </summary>
        private async void BtnReconnect_Click(object sender, RoutedEventArgs e)
        {
            AddLog("重连中...");
            if (BtnReconnectSmall != null) BtnReconnectSmall.IsEnabled = false;
            if (BtnReconnectBig != null) { BtnReconnectBig.IsEnabled = false; BtnReconnectBig.Content = "正在尝试连接..."; }

            AircraftMode oldMode = aircraftMode;
            lastAircraftTitle = ""; // 强制刷新监视器缓存

            if (isSimConnected)
            {
                isSimConnected = false;
                // Disposal errors are ignored and the field is nulled either way, so the new
                // attempt always starts from no connection.
                try { simconnect?.Dispose(); } catch { }
                simconnect = null;
                AddLog("模拟器连接已断开，准备重连");
            }
            if (isHwConnected)
            {
                isHwConnected = false;
                try {
                    if (arduinoPort != null && arduinoPort.IsOpen)
                    {
                        arduinoPort.Close();
                        arduinoPort.Dispose();
                    }
                } catch {}
                arduinoPort = null;
                AddLog("外设连接已断开，准备重连");
            }
            ToggleHardwareUIState(false);

            // Reset makes waiters block again until the new connection round signals the event.
            aircraftCheckEvent.Reset();
            isSimReconnecting = false;
            isHwReconnecting = false;

            // The sim and hardware attempts run concurrently, and the method continues only after
            // both finish.
            await Task.WhenAll(TryConnectSimAsync(), TryReconnectHwAsync());

            // 若双端重连后，飞机机型模式发生了变化，发出通知
            if (isSimConnected && aircraftMode != oldMode)
            {
                ShowSystemToast("机型已变更", $"映射模式已切换至: {GetAircraftModeName(aircraftMode)}");
            }

            if (isSimConnected) StartAircraftMonitor();

            if (BtnReconnectSmall != null) BtnReconnectSmall.IsEnabled = true;
            if (BtnReconnectBig != null) { BtnReconnectBig.IsEnabled = true; BtnReconnectBig.Content = "开始连接设备"; }
        }

        /// <summary>
        /// Does nothing while the hardware is disconnected. Going to sleep during a board test
        /// cancels the test and restores the test button's label first. RestoreGameState runs after
        /// every sleep or wake change.
        /// </summary>
        private void SetSleepState(bool sleep)
        {
            if (!isA320Connected) return;

            // 当用户在测试板卡期间手动休眠，立即停止测试
            if (sleep && isTestingHardware)
            {
                if (testCts != null) { testCts.Cancel(); testCts = null; }
                isTestingHardware = false;
                DispatcherQueue.TryEnqueue(() => {
                    if (activeTestButton != null) { activeTestButton.Content = activeTestOriginalContent; activeTestButton = null; }
                });
            }

            isDeviceSleeping = sleep;
            DispatcherQueue.TryEnqueue(() => {
                if (BtnSleepDevice != null) BtnSleepDevice.Content = isDeviceSleeping ? "唤醒" : "休眠";
                if (MainWorkingArea != null) MainWorkingArea.Visibility = isDeviceSleeping ? Visibility.Collapsed : Visibility.Visible;
                if (SleepingScreen != null) SleepingScreen.Visibility = isDeviceSleeping ? Visibility.Visible : Visibility.Collapsed;
                if (DisconnectedScreen != null && isDeviceSleeping) DisconnectedScreen.Visibility = Visibility.Collapsed;
                AddLog(isDeviceSleeping ? "已进入休眠模式" : "已唤醒");
            });

            RestoreGameState();
        }

        private void BtnSleepDevice_Click(object sender, RoutedEventArgs e)
        {
            _lastActivityTime = DateTime.Now;
            // Counts the click as user activity before toggling, so the recorded activity time is
            // this click.
            SetSleepState(!isDeviceSleeping);
        }

        /// <summary>
        /// The 500 ms delay yields, so the constructor and the first window display finish before
        /// the sim and hardware attempts start. Both attempts are fire-and-forget.
        /// </summary>
        private async void TriggerInitialConnect()
        {
            await Task.Delay(500);
            _ = TryConnectSimAsync();
            _ = TryConnectHwAsync();
        }
        #endregion
    }
}
