using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SmartCardAdmin;

namespace Dialogs;

/// <summary>
/// Change PIN, PUK, unblock PIN and PUK, or add/delete a Admin/Signature PIN
/// </summary>
public sealed partial class PinChangeDialog : ContentDialog
{
    private PinChangeUnblockViewModel Vm => (PinChangeUnblockViewModel)DataContext;

    public SecurePin NewPin => _securePinBoxNewPin.SecurePin;

    public PinChangeDialog(PinDialogOptions option, PinChangeUnblockViewModel.OnSumbit onSubmit)
    {
        this.InitializeComponent();
        this.XamlRoot = AppGlobals.Dialogs.Root.Content.XamlRoot;

        var vm = new PinChangeUnblockViewModel(PinDialogContext.Pin, option, onSubmit);
        DataContext = vm;
        // Keeps the dialog open only when Primary was pressed and the submit did not succeed.
        // Other buttons and Escape always close it.
        Closing += (ContentDialog _, ContentDialogClosingEventArgs args) =>
        {
            args.Cancel = args.Result == ContentDialogResult.Primary && !vm.Success;
            // A complexity error sends focus to the new PIN box. Any other failure sends it to the
            // current PIN or PUK box.
            if (args.Cancel)
            {
                // WinUI 3 bug? Text box not focused after some validation errors, which inhibits
                // the user from typing the next password. So we need to focus it manually here.
                (vm.ComplexityError ? _securePinBoxNewPin : _securePinBox).Focus(FocusState.Programmatic);
            }
        };
    }
}
