// Stand-in for H.NotifyIcon.WinUI's TaskbarIcon, a package that is not served here. It holds only
// the members this program uses and draws the real tray icon through the served H.NotifyIcon
// package; the commands run on the thread that created the icon.
using System.Windows.Input;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace H.NotifyIcon;

public sealed class TaskbarIcon : IDisposable
{
    private TrayIconWithContextMenu? trayIcon;
    private DispatcherQueue? dispatcher;

    public string ToolTipText { get; set; } = "";
    public System.Drawing.Icon? Icon { get; set; }
    public MenuFlyout? ContextFlyout { get; set; }
    public ICommand? LeftClickCommand { get; set; }
    public ICommand? DoubleClickCommand { get; set; }

    public void ForceCreate()
    {
        dispatcher = DispatcherQueue.GetForCurrentThread();
        trayIcon = new TrayIconWithContextMenu { ToolTip = ToolTipText, Icon = Icon?.Handle ?? IntPtr.Zero };
        if (ContextFlyout != null)
        {
            var menu = new PopupMenu();
            foreach (var item in ContextFlyout.Items.OfType<MenuFlyoutItem>())
            {
                var command = item.Command;
                menu.Items.Add(new PopupMenuItem(item.Text, (_, _) => Run(command)));
            }
            trayIcon.ContextMenu = menu;
        }
        trayIcon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp) Run(LeftClickCommand);
            else if (e.MouseEvent == MouseEvent.IconLeftDoubleClick) Run(DoubleClickCommand);
        };
        trayIcon.Create();
    }

    private void Run(ICommand? command)
    {
        if (command != null) dispatcher?.TryEnqueue(() => command.Execute(null));
    }

    public void Dispose() => trayIcon?.Dispose();
}
