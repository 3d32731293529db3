/*
 * Hosts the PIN reset dialog: the caller's submit callback is handed to a PinResetViewModel that
 * holds all state, and the dialog's Closing handler lets that view model veto each close.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;

namespace Dialogs;

public sealed partial class PinResetDialog : ContentDialog
{
    private readonly PinResetViewModel _vm;
    private PinResetViewModel Vm => (PinResetViewModel)DataContext;

    public bool ResetOk => _vm.Success;
    public SmartCardAdmin.SecurePin Pin => _vm.NewPin1;

    public PinResetDialog(Func<SmartCardAdmin.SecurePin, Task<PinDialogResult>> onSubmit)
    {
        InitializeComponent();
        XamlRoot = AppGlobals.Dialogs.Root.Content.XamlRoot;

        _vm = new PinResetViewModel(onSubmit, () => Hide());
        DataContext = _vm;

        Closing += (ContentDialog _, ContentDialogClosingEventArgs args) =>
        {
            // Pressing the primary button while a request runs gives MayClose(true) false, so the
            // close is cancelled and focus returns to the new-PIN box.
            args.Cancel = !_vm.MayClose(args.Result == ContentDialogResult.Primary);
            _securePinBoxNewPin.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        };
    }
}
