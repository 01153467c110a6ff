using System;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using BridaNo; // 引入主命名空间，确保访问到 MainWindow 和 ContinuumCore
using Microsoft.UI.Xaml;

namespace BridaNo
{
    /// <summary>
    /// 提供特定于应用程序的行为，以补充默认的应用程序类。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 任意活跃窗口的弱引用（单窗口应用 = MainWindow），用于外部线程触发 UI 保存
        /// </summary>
        public static WeakReference<Microsoft.UI.Xaml.Window> ActiveWindowRef { get; } = new(null!);
        /// <summary>
        /// 初始化单一实例应用程序对象。这是执行的创作代码的第一行，
        /// 逻辑上等同于 main() 或 WinMain()。
        /// </summary>
        public App()
        {
            this.InitializeComponent();
        }
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // App 仅负责创建并显示窗口
            m_window = new MainWindow();
            // Only a weak reference is kept, so code on other threads must check that TryGetTarget
            // succeeds before touching the window.
            ActiveWindowRef.SetTarget(m_window);
            m_window.Activate();
        }

        public Microsoft.UI.Xaml.Window? m_window;
    }
}
