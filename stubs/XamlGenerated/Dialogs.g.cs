// Stand-in for what the WinUI XAML compiler generates for 004_Dialogs' pages. That compiler runs on
// Windows only; off Windows Dialogs.csproj leaves the pages out and compiles this file instead, so
// the code-behind builds. It declares each page's x:Name fields and an InitializeComponent that
// loads nothing, and the library's XAML type provider, which knows no types here. The pages
// themselves run on Windows only, where the real generated code replaces this file.
#pragma warning disable CS0649, CS0169 // the XAML loader would set the named fields
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Dialogs
{
    partial class PinChangeDialog
    {
        private SecurePinBox _securePinBox;
        private SecurePinBox _securePinBoxNewPin;
        public void InitializeComponent() { }
    }

    partial class PinUnblockDialog
    {
        private SecurePinBox _securePukBox;
        private SecurePinBox _securePinBoxNewPin;
        public void InitializeComponent() { }
    }

    partial class PinResetDialog
    {
        private SecurePinBox _securePinBoxNewPin;
        private TextBlock _textBlockWhatsUp;
        public void InitializeComponent() { }
    }

    partial class PinPromptDialog
    {
        private SecurePinBox _securePinBox;
        public void InitializeComponent() { }
    }

    partial class SecurePinBox
    {
        private TextBox _passwordBox;
        public void InitializeComponent() { }
    }
}

namespace Dialogs.Dialogs_XamlTypeInfo
{
    /// <summary>
    /// The library's XAML type provider, which the application consults for the pages' types.
    /// </summary>
    public sealed partial class XamlMetaDataProvider : IXamlMetadataProvider
    {
        public IXamlType GetXamlType(System.Type type) => null;
        public IXamlType GetXamlType(string fullName) => null;
        public XmlnsDefinition[] GetXmlnsDefinitions() => [];
    }
}
