/*
 * Shows a PUK-based unblock dialog that keeps the dialog open after a primary-button press until
 * the view model reports success, then exposes the new PIN.
 */
using AppGlobals;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SmartCardAdmin;
using WinRT.Interop;

namespace Dialogs;

public sealed partial class PinUnblockDialog : ContentDialog
{
    private PinChangeUnblockViewModel Vm => (PinChangeUnblockViewModel)DataContext;

    public SecurePin? NewPin => _securePinBoxNewPin.SecurePin;

    public PinUnblockDialog(PinDialogOptions option, PinChangeUnblockViewModel.OnSumbit onSubmit)
    {
        InitializeComponent();
        // A WinUI ContentDialog needs a XamlRoot before it can be shown.
        XamlRoot = AppGlobals.Dialogs.Root.Content.XamlRoot;

        PinChangeUnblockViewModel vm = new(PinDialogContext.Puk, option, onSubmit);
        DataContext = vm;

        Closing += (_, args) =>
        {
            // Only an unsuccessful primary press cancels closing; other buttons still dismiss.
            args.Cancel = args.Result == ContentDialogResult.Primary && !vm.Success;
            if (args.Cancel)
            {
                // A complexity failure concerns the new PIN, so focus goes there; other failures
                // refocus the PUK box.
                if (vm.ComplexityError)
                {
                    _securePinBoxNewPin.Focus(FocusState.Programmatic);
                }
                else
                {
                    _securePukBox.Focus(FocusState.Programmatic);
                }
            }
        };
    }
}
