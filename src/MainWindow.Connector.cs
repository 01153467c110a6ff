using Microsoft.UI.Xaml;

namespace BridaNo
{
    public sealed partial class MainWindow : Window
    {
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 2:
                    this.TrayIcon = global::WinRT.CastExtensions.As<H.NotifyIcon.TaskbarIcon>(target);
                    break;
                case 3:
                    this.NavView = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NavigationView>(target);
                    #pragma warning disable 8305
                    ((global::Microsoft.UI.Xaml.Controls.NavigationView)this.NavView).ItemInvoked += (global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.Controls.NavigationView, global::Microsoft.UI.Xaml.Controls.NavigationViewItemInvokedEventArgs>)this.NavView_ItemInvoked;
                    #pragma warning restore 8305
                    break;
                case 4:
                    this.FwUpdateBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBadge>(target);
                    break;
                case 5:
                    this.WasmUpdateBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBadge>(target);
                    break;
                case 6:
                    this.FirmwareGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 7:
                    this.Grid_402VU_GEAR = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 8:
                    this.Grid_B737_LIGHT = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 9:
                    this.TcaQEngGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 10:
                    this.WinCtrlGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 11:
                    this.LogsGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 12:
                    this.SettingsGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 13:
                    this.WasmGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 14:
                    this.WasmInstallProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                    break;
                case 15:
                    this.BtnCheckWasmUpdate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnCheckWasmUpdate).Click += this.BtnCheckWasmUpdate_Click;
                    break;
                case 16:
                    this.TxtWasmChangelog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 17:
                    this.TxtWasmStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 18:
                    this.CmbWasmVersions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.CmbWasmVersions).SelectionChanged += this.CmbWasmVersions_SelectionChanged;
                    break;
                case 19:
                    this.TxtWasmPath2024 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 20:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.BtnBrowse2024_Click;
                    break;
                case 21:
                    this.BtnInstallWasm2024 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnInstallWasm2024).Click += this.BtnInstallWasm2024_Click;
                    break;
                case 22:
                    this.BtnUninstallWasm2024 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnUninstallWasm2024).Click += this.BtnUninstallWasm2024_Click;
                    break;
                case 23:
                    this.TxtWasmLocalVer2024 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 24:
                    this.TxtWasmPath2020 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 25:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.BtnBrowse2020_Click;
                    break;
                case 26:
                    this.BtnInstallWasm2020 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnInstallWasm2020).Click += this.BtnInstallWasm2020_Click;
                    break;
                case 27:
                    this.BtnUninstallWasm2020 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnUninstallWasm2020).Click += this.BtnUninstallWasm2020_Click;
                    break;
                case 28:
                    this.TxtWasmLocalVer2020 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 29:
                    this.BtnInstallWasmGlobal = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnInstallWasmGlobal).Click += this.BtnInstallWasmGlobal_Click;
                    break;
                case 30:
                    this.ThemeComboBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ThemeComboBox).SelectionChanged += this.ThemeComboBox_SelectionChanged;
                    break;
                case 31:
                    this.AutoStartToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    #pragma warning disable 8305
                    ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)this.AutoStartToggle).Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.AutoStartToggle_Toggled;
                    #pragma warning restore 8305
                    break;
                case 32:
                    this.TxtChangelog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 33:
                    this.BtnCheckUpdate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnCheckUpdate).Click += this.BtnCheckUpdate_Click;
                    break;
                case 34:
                    this.BtnDownloadUpdate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnDownloadUpdate).Click += this.BtnDownloadUpdate_Click;
                    break;
                case 35:
                    this.TxtLatestVersion = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 36:
                    this.TxtCurrentVersion = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 37:
                    this.txtLog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 38:
                    this.WinCtrlSelectionPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 39:
                    this.WinCtrlDetailPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 40:
                    this.TxtWinCtrlSimStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 41:
                    this.WinCtrlDisconnectedScreen = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 42:
                    this.WinCtrlLiveArea = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 43:
                    this.WinCtrlMapSection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 44:
                    this.WinCtrlButtonsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid>(target);
                    break;
                case 45:
                    this.WinCtrlAxesPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 46:
                    this.WinCtrlMapExpander = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
                    break;
                case 47:
                    this.WinCtrlEngPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 48:
                    this.TxtWinCtrlEngHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 49:
                    this.TxtWinCtrlPmdgExtra = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 50:
                    this.TxtWinCtrlPmdgLever1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 51:
                    this.TxtWinCtrlPmdgLever2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 52:
                    this.TxtWinCtrlPmdgIgn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 53:
                    this.TxtWinCtrlEng1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 54:
                    this.TxtWinCtrlEng2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 55:
                    this.TxtWinCtrlEngSide = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 56:
                    this.TxtWinCtrlEngGear = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 57:
                    this.TxtWinCtrlEngKeys = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 58:
                    this.BtnWinCtrlReconnect = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnWinCtrlReconnect).Click += this.BtnTcaRefresh_Click;
                    break;
                case 59:
                    this.BtnWinCtrlReconnectSim = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnWinCtrlReconnectSim).Click += this.BtnReconnectSim_Click;
                    break;
                case 60:
                    this.TxtWinCtrlDeviceInfo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 61:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.BtnWinCtrlBack_Click;
                    break;
                case 62:
                    this.TxtWinCtrlDeviceTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 63:
                    this.BtnWinCtrlRowL = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnWinCtrlRowL).Click += this.TcaDeviceRow_Click;
                    break;
                case 64:
                    this.BtnWinCtrlRowR = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnWinCtrlRowR).Click += this.TcaDeviceRow_Click;
                    break;
                case 65:
                    this.BtnWinCtrlRefresh = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnWinCtrlRefresh).Click += this.BtnTcaRefresh_Click;
                    break;
                case 66:
                    this.WinCtrlMappingToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    #pragma warning disable 8305
                    ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)this.WinCtrlMappingToggle).Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.DeviceMappingToggle_Toggled;
                    #pragma warning restore 8305
                    break;
                case 67:
                    this.TxtWinCtrlRowRStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 68:
                    this.TxtWinCtrlRowLStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 69:
                    this.TcaDeviceSelectionPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 70:
                    this.TcaDetailPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 71:
                    this.TxtTcaSimStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 72:
                    this.TcaDisconnectedScreen = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 73:
                    this.TcaLiveArea = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 74:
                    this.TcaIflyMapSection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 75:
                    this.TcaButtonsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid>(target);
                    break;
                case 76:
                    this.TcaAxesPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 77:
                    this.TcaIflyMapExpander = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
                    break;
                case 78:
                    this.TcaAutobrakePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 79:
                    this.TcaEngStarterPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 80:
                    this.TxtTcaEngHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 81:
                    this.TxtTcaPmdgExtra = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 82:
                    this.TxtTcaPmdgLever1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 83:
                    this.TxtTcaPmdgLever2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 84:
                    this.TxtTcaPmdgIgn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 85:
                    this.TxtTcaEng1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 86:
                    this.TxtTcaEng2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 87:
                    this.TxtTcaEngSide = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 88:
                    this.TxtTcaEngGear = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 89:
                    this.TxtTcaEngKeys = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 90:
                    this.TxtTcaAbHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 91:
                    this.TxtTcaGameGear = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 92:
                    this.TxtTcaGameRaw = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 93:
                    this.TxtTcaKnobGear = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 94:
                    this.TxtTcaKnobKeys = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 95:
                    this.BtnTcaReconnect = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnTcaReconnect).Click += this.BtnTcaRefresh_Click;
                    break;
                case 96:
                    this.BtnTcaReconnectSim = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnTcaReconnectSim).Click += this.BtnReconnectSim_Click;
                    break;
                case 97:
                    this.TxtTcaDeviceInfo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 98:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.BtnTcaBack_Click;
                    break;
                case 99:
                    this.TxtTcaDeviceTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 100:
                    this.BtnTcaRow12 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnTcaRow12).Click += this.TcaDeviceRow_Click;
                    break;
                case 101:
                    this.BtnTcaRow34 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnTcaRow34).Click += this.TcaDeviceRow_Click;
                    break;
                case 102:
                    this.BtnTcaRefresh = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnTcaRefresh).Click += this.BtnTcaRefresh_Click;
                    break;
                case 103:
                    this.TcaMappingToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    #pragma warning disable 8305
                    ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)this.TcaMappingToggle).Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.DeviceMappingToggle_Toggled;
                    #pragma warning restore 8305
                    break;
                case 104:
                    this.TcaAutobrakeMapToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    #pragma warning disable 8305
                    ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)this.TcaAutobrakeMapToggle).Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.TcaAutobrakeMapToggle_Toggled;
                    #pragma warning restore 8305
                    break;
                case 105:
                    this.TcaSpoilerModToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                    #pragma warning disable 8305
                    ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)this.TcaSpoilerModToggle).Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.TcaSpoilerModToggle_Toggled;
                    #pragma warning restore 8305
                    break;
                case 106:
                    this.TxtTcaRow34Status = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 107:
                    this.TxtTcaRow12Status = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 108:
                    this.B737WorkingArea = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    break;
                case 109:
                    this.B737DisconnectedScreen = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 110:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.BtnB737Reconnect_Click;
                    break;
                case 111:
                    this.B737SwitchPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 112:
                    this.TxtB737Brightness = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 113:
                    this.B737BacklightBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 114:
                    this.BtnB737Reconnect = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnB737Reconnect).Click += this.BtnB737Reconnect_Click;
                    break;
                case 115:
                    this.BtnB737ReconnectSim = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnB737ReconnectSim).Click += this.BtnReconnectSim_Click;
                    break;
                case 116:
                    this.TxtB737HwStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 117:
                    this.TxtB737SimStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 118:
                    this.MainWorkingArea = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                    break;
                case 119:
                    this.DisconnectedScreen = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 120:
                    this.SleepingScreen = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 121:
                    this.BtnReconnectBig = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnReconnectBig).Click += this.BtnReconnect_Click;
                    break;
                case 122:
                    this.InputFeedbackPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid>(target);
                    break;
                case 123:
                    this.LedFeedbackPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid>(target);
                    break;
                case 124:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.BtnTestAllOn_Click;
                    break;
                case 125:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.BtnTestMarquee_Click;
                    break;
                case 126:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.BtnTestPulse_Click;
                    break;
                case 127:
                    this.BacklightPercentText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 128:
                    this.BacklightProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 129:
                    this.BtnReconnectSmall = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnReconnectSmall).Click += this.BtnReconnect_Click;
                    break;
                case 130:
                    this.BtnSleepDevice = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnSleepDevice).Click += this.BtnSleepDevice_Click;
                    break;
                case 131:
                    this.TxtHwStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 132:
                    this.TxtSimStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 133:
                    this.FwDeviceSelectionPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 134:
                    this.FwUpdateDetailPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 135:
                    this.BtnCheckFirmwareUpdate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnCheckFirmwareUpdate).Click += this.BtnCheckFirmwareUpdate_Click;
                    break;
                case 136:
                    this.TxtFwChangelog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 137:
                    this.TxtFwStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 138:
                    this.FwInstallProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                    break;
                case 139:
                    this.BtnInstallFirmware = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnInstallFirmware).Click += this.BtnInstallFirmware_Click;
                    break;
                case 140:
                    this.CmbFwVersions = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.CmbFwVersions).SelectionChanged += this.CmbFwVersions_SelectionChanged;
                    break;
                case 141:
                    this.TxtFwLocalVer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 142:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.BtnOtaBack_Click;
                    break;
                case 143:
                    this.TxtOtaDeviceTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 144:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.OtaDeviceRow_Click;
                    break;
                case 145:
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += this.OtaDeviceRow_Click;
                    break;
            }
            this._contentLoaded = true;
        }
    }
}
