/*
 * Defines the shared types behind the main window and its update checks. Button-frame structs and
 * SimConnect enums give names to the IDs that data definitions, events and requests are registered
 * under. Three nested helpers cover a notice dialog that can open a link, a frame update that
 * copies axis and button arrays into a live UI object before rendering it, and a loop that
 * periodically queues an aircraft-title request for the SimConnect thread. Outside the window
 * class are switch and range descriptors, JSON models for update manifests with a source-generated
 * serializer context, and a command that wraps an action.
 */
using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Globalization; // 增加引用
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel;
using Windows.UI;
using Microsoft.Windows.AppNotifications;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using H.NotifyIcon.Core;
using Microsoft.Win32;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Microsoft.UI.Xaml.Controls.Primitives;
using WinRT;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel.Design;
using Windows.Storage.Pickers;
using Microsoft.Win32.SafeHandles;
using Windows.Storage;
using System.Windows.Input;
using System.Windows;

using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using WinRT.Interop;
using Windows.Foundation;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO; // 添加了 System.IO 引用以使用 Path 和 File

namespace BridaNo
{
    public partial class MainWindow
    {
        // UI 渲染用的按键状态数据结构
        private struct ButtonFrameA { public bool[] buttons; }
        private struct ButtonFrameB { public bool[] buttons; }
        private struct ButtonFrameC { public bool[] buttons; }
        private struct ButtonFrameD { public bool[] buttons; }

        private enum PRIORITY { HIGHEST = 1 }
        // SimConnect 数据结构定义
        private enum DATA_DEFINITIONS
        {
            /// <summary>
            /// Each definition ID is used together with the request ID of the same suffix, as
            /// DEF_AIRCRAFT goes with REQ_AIRCRAFT_TITLE in RequestAircraftTitle.
            /// </summary>
            DEF_FCU_OUT = 199,
            DEF_RPN_IN = 200,
            DEF_AIRCRAFT = 201,
            DEF_FALLBACK_GEAR = 202,
            DEF_FBW_DATA = 203,   // 自定义 Struct 数据结构
            DEF_IFLY_DATA = 204,
            DEF_PMDG_DATA = 205,
            DEF_B737_LIGHT = 206,
            DEF_B737_LIGHT_PMDG = 207,
            DEF_C919_LIGHT = 208,
        }
        // 事件定义
        private enum EVENTS
        {
            EXECUTE_RPN = 12345,
            ANTISKID_BRAKES_SET = 12346,
            ANTISKID_BRAKES_TOGGLE = 12347,
            GEAR_SET = 12348,
            ROTOR_BRAKE = 12349,
        }

        // 请求类型定义
        private enum DATA_REQUESTS
        {
            REQ_FCU_DATA = 0,
            REQ_AIRCRAFT_TITLE = 1,
            REQ_FALLBACK_GEAR = 2,
            REQ_FBW_DATA = 3,  // 用于请求 FBW 数据
            REQ_IFLY_DATA = 4,
            REQ_PMDG_DATA = 5,
            REQ_B737_LIGHT = 6,
            REQ_B737_LIGHT_PMDG = 7,
            REQ_C919_LIGHT = 8,
        }
            private enum AircraftMode
        {
            Fenix,
            FlyByWire,
            FlyByWireA380,
            IniFallback,
            IFly737Max,
            PMDG737,
            C919,
        }

        // 提示对话框（可选跳转链接）
        private sealed class NoticeDialog
        {
            public string title;
            public string content;
            public MainWindow window;
            public string linkUrl;

            /// <summary>
            /// The method is async void, so the caller cannot await it or see errors. The empty
            /// catch swallows any failure, including one thrown by ShowAsync, and the dialog then
            /// simply does not appear.
            /// </summary>
            internal async void Show()
            {
                try
                {
                    ContentDialog dialog = new ContentDialog { Title = title };
                    dialog.Content = content;
                    dialog.CloseButtonText = "我知道了";
                    // A WinUI 3 ContentDialog needs a XamlRoot before ShowAsync, so it borrows the
                    // root of the owning window's content.
                    dialog.XamlRoot = window.Content.XamlRoot;
                    FrameworkElement root = window.Content as FrameworkElement;
                    // The dialog copies the window's theme. If the window content is not a
                    // FrameworkElement, it falls back to Default.
                    dialog.RequestedTheme = root != null ? root.RequestedTheme : ElementTheme.Default;

                    // The primary button is added only when a link is given. With a null or empty
                    // linkUrl, only the close button shows.
                    if (!string.IsNullOrEmpty(linkUrl))
                    {
                        dialog.PrimaryButtonText = "前往更新";
                        // The accent style is applied only if the application resources define it.
                        // Otherwise the button keeps its default look.
                        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out object style))
                        {
                            dialog.PrimaryButtonStyle = style as Style;
                        }
                    }

                    ContentDialogResult result = await dialog.ShowAsync();
                    if (result == ContentDialogResult.Primary && !string.IsNullOrEmpty(linkUrl))
                    {
                        // UseShellExecute lets the operating system open the URL with its default
                        // handler rather than trying to run it as a program.
                        Process.Start(new ProcessStartInfo { FileName = linkUrl, UseShellExecute = true });
                    }
                }
                catch { }
            }
        }

        // 按键代理：把轴和按键数据写入 UI 并渲染
        private sealed class TcaFrameUpdate
        {
            public DeviceLiveUi ui;
            public double[] axes;
            public bool[] buttons;
            public FlightDeviceKind kind;
            public MainWindow owner;

            /// <summary>
            /// The UI object receives the same array references, not copies. The arrays are stored
            /// before RenderTcaFrame runs, so the renderer sees the new state.
            /// </summary>
            internal void Apply()
            {
                ui.Axes = axes;
                ui.Buttons = buttons;
                owner.RenderTcaFrame(kind, ui, buttons);
            }
        }

        // 定时查询机型标题
        private sealed class AircraftTitlePoll
        {
            public System.Threading.CancellationToken token;
            public MainWindow window;
            public Action requestAction;

            /// <summary>
            /// The delay comes first, so the first request is queued 15 seconds after start.
            /// Cancelling during the wait throws TaskCanceledException, which ends the loop.
            /// </summary>
            internal async System.Threading.Tasks.Task RunAsync()
            {
                // 间隔 15 秒
                while (!token.IsCancellationRequested)
                {
                    try { await System.Threading.Tasks.Task.Delay(15000, token); }
                    catch (System.Threading.Tasks.TaskCanceledException) { break; }

                    // This catches a cancellation that arrives just after the delay has finished
                    // normally.
                    if (token.IsCancellationRequested) break;

                    // 必须排队到 SimConnect 线程执行
                    if (window.isSimConnected && window.simconnect != null) {
                        // While disconnected, the tick is skipped but polling continues. The
                        // delegate is created once on first use, and that same instance is
                        // enqueued on every later tick.
                        window.simActionQueue.Enqueue(requestAction ?? (requestAction = RequestAircraftTitle));
                    }
                }
            }
            internal void RequestAircraftTitle()
            {
                try
                {
                    // SIMCONNECT_PERIOD.ONCE asks for a single reply per call. The
                    // null-conditional call does nothing if the connection is gone, and the catch
                    // hides any SimConnect exception.
                    window.simconnect?.RequestDataOnSimObject(
                        DATA_REQUESTS.REQ_AIRCRAFT_TITLE,
                        DATA_DEFINITIONS.DEF_AIRCRAFT,
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_PERIOD.ONCE,
                        SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                        0, 0, 0
                    );
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Describes a three-position control by one variable name, two pins each paired with a value,
    /// and a separate value for the middle position.
    /// </summary>
    internal class ThreeWayDef
    {
        public string VarName;
        public string Pin1;
        public string Pin2;
        public int Val1;
        public int Val2;
        public int ValMid; // value of the middle position

        /// <summary>
        /// The arguments alternate pin and value (p1, v1, p2, v2), followed by the middle value.
        /// </summary>
        public ThreeWayDef(string v, string p1, int v1, string p2, int v2, int vm)
        {
            VarName = v;
            Pin1 = p1;
            Val1 = v1;
            Pin2 = p2;
            Val2 = v2;
            ValMid = vm;
        }
    }

    /// <summary>
    /// Pairs a variable name with a numeric range from MinVal to MaxVal.
    /// </summary>
    internal class PotDef
    {
        public string VarName;
        public double MinVal;
        public double MaxVal;
        public PotDef(string v, double min, double max)
        {
            VarName = v;
            MinVal = min;
            MaxVal = max;
        }
    }
    // JSON 及数据交互模型
    public class UpdateInfo
    {
        /// <summary>
        /// The lower-case property names match the JSON keys directly, because System.Text.Json
        /// matches names case-sensitively by default.
        /// </summary>
        public string latestVersion { get; set; }
        public string changelog { get; set; }
        public string downloadUrl { get; set; }
    }

    [JsonSerializable(typeof(UpdateInfo))]
    public partial class UpdateInfoContext : JsonSerializerContext
    {
    }

    /// <summary>
    /// Runs the wrapped action and ignores the command parameter.
    /// </summary>
    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// The command always reports itself as executable.
        /// </summary>
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => _execute.Invoke();

        /// <summary>
        /// Handlers are discarded on add and remove, so subscribers are never notified, which
        /// matches a CanExecute that never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }

    public class WasmVersionDetail
    {
        public string version { get; set; }
        public string changelog { get; set; }
        public string downloadUrl { get; set; }
    }

    /// <summary>
    /// Holds a list of version entries, each with its own changelog and download link.
    /// </summary>
    public class WasmUpdateInfo
    {
        public List<WasmVersionDetail> versions { get; set; }
    }

    public class WasmManifest
    {
        /// <summary>
        /// The snake_case name matches the key in the manifest JSON.
        /// </summary>
        public string package_version { get; set; }
    }
}
