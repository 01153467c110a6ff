// The XAML compiler's part of App, written by hand because the compiler is not run (see
// BridaNo.csproj): it loads App.xaml and gives the XAML loader the type information of the
// controls library that the views use.
namespace BridaNo
{
    partial class App : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private bool _contentLoaded;
        private global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider? _controlsProvider;

        /// <summary>
        /// InitializeComponent()
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider ControlsProvider =>
            _controlsProvider ??= new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type) => ControlsProvider.GetXamlType(type);

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName) => ControlsProvider.GetXamlType(fullName);

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions() => ControlsProvider.GetXmlnsDefinitions();
    }
}
