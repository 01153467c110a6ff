/*
 * Lets only one copy of the app run. An exclusive lock on a file in the temp folder decides
 * whether this process starts WinUI. If the lock fails, the process signals a named wake-up event
 * instead and exits.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;
using System.IO;
using System.Threading;
using WinRT;

namespace BridaNo
{
    public static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string sentinelFile = Path.Combine(Path.GetTempPath(), "BridaNo.sentinel");
            try
            {
                // FileShare.None makes a second open fail with IOException. The using block keeps
                // the lock until Application.Start returns when the app exits.
                using (FileStream fs = new FileStream(sentinelFile,
                    FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    // 持有独占文件锁 -> 当前实例成为首个运行实例
                    ComWrappersSupport.InitializeComWrappers();
                    Application.Start((p) =>
                    {
                        var context = new DispatcherQueueSynchronizationContext(
                            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                        SynchronizationContext.SetSynchronizationContext(context);
                        new App();
                    });
                }
            }
            catch (IOException)
            {
                // 无法独占文件 -> 已有实例在运行
                // The running instance's waiting thread brings its window forward.
                try { EventWaitHandle.OpenExisting("BridaNo_WakeUp_Event").Set(); } catch { }
            }
        }
    }
}
