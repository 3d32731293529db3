using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SmartCardAdmin;
using System;

namespace Dialogs;

/// <summary>
/// Asks for one PIN or password and checks it with onSubmit before it closes on Primary.
/// </summary>
public sealed partial class PinPromptDialog : ContentDialog
{
    private PinPromptViewModel Vm => (PinPromptViewModel)DataContext;

    public SecurePin Pin => Vm.Pin;

    public PinPromptDialog(Func<SecurePin, PinDialogResult> onSubmit, string? title = null)
    {
        InitializeComponent();
        XamlRoot = AppGlobals.Dialogs.Root.Content.XamlRoot;
        // A caller's title replaces the page's default one.
        if (title != null)
        {
            Title = title;
        }

        PinPromptViewModel vm = new(onSubmit);
        DataContext = vm;

        Closing += (_, args) =>
        {
            args.Cancel = args.Result == ContentDialogResult.Primary && !vm.Success;
            if (args.Cancel)
            {
                _securePinBox.Focus(FocusState.Programmatic);
            }
        };
    }
}
