using Microsoft.UI.Xaml;

namespace BridaNo
{
    // 摘要: 
    //     Provides application-specific behavior to supplement the default Application class.
    public partial class App : global::Microsoft.UI.Xaml.Application
    {
        /// <summary>
        /// The window is created here rather than in the constructor, and the field keeps a
        /// reference to it for the app's lifetime.
        /// </summary>
        protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            this._window = new global::BridaNo.MainWindow();
            this._window.Activate();
        }

        private global::Microsoft.UI.Xaml.Window _window;
        public App()
        {
            // This loads the resources declared in App.xaml and must run before any window is
            // built.
            this.InitializeComponent();
        }
    }
}
