/*
 * Holds the two new-PIN entries and the submit state for the PIN reset dialog. Setting either PIN
 * or Working recomputes CanSubmit. The submit command runs the caller's callback, shows its
 * localized message, and calls the close action only when the status is Ok. MayClose tells the
 * dialog whether a close may proceed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Logger;
using SmartCardAdmin;
using System;
using System.Threading.Tasks;

namespace Dialogs;

public class PinResetViewModel : ObservableObject
{
    private SecurePin _newPin1;
    private SecurePin _newPin2;
    private bool _canSubmit;
    private bool _working;
    private string _whatsUp;

    public SecurePin NewPin1
    {
        get => _newPin1;
        set { SetProperty(ref _newPin1, value); UpdateCanSubmit(); }
    }
    public SecurePin NewPin2
    {
        get => _newPin2;
        set { SetProperty(ref _newPin2, value); UpdateCanSubmit(); }
    }

    public bool CanSubmit
    {
        get => _canSubmit;
        private set { SetProperty(ref _canSubmit, value); }
    }

    public bool Working
    {
        get => _working;
        private set { SetProperty(ref _working, value); UpdateCanSubmit(); }
    }

    public string WhatsUp
    {
        get => _whatsUp;
        private set { SetProperty(ref _whatsUp, value); }
    }

    public RelayCommand OnSubmitCommand { get; }
    public bool Success { get; private set; }

    public bool MayClose(bool submitClicked)
    {
        // Non-primary closes are allowed whenever idle; a primary-button close also needs a
        // successful submit.
        return !Working && (!submitClicked || Success);
    }

    public PinResetViewModel(Func<SecurePin, Task<PinDialogResult>> onSubmit, Action onClose)
    {
        OnSubmitCommand = new RelayCommand(async () =>
        {
            try
            {
                // Reset before each attempt so an earlier outcome or message does not carry over;
                // setting Working also drops CanSubmit.
                Success = false;
                WhatsUp = string.Empty;
                Working = true;
                var result = await onSubmit(NewPin1);
                Success = result.Status == PinDialogStatus.Ok;
                WhatsUp = result.ToLocalizedString(PinDialogContext.Pin);

                // If new PIN is too complex, reset input.
                if (result.Status == PinDialogStatus.Complexity)
                {
                    // Fresh empty PINs make NewPin1 empty, so CanSubmit stays false until both
                    // entries are typed again.
                    NewPin1 = new SecurePin();
                    NewPin2 = new SecurePin();
                }
            }
            catch (Exception ex)
            {
                Log.Error("PIN reset failed", ex);
                WhatsUp = Strings.Localized("Pin_Dialog_Error");
            }

            // Reached after an Ok result, any other status or a caught exception, which re-enables
            // submission and closing.
            Working = false;
            if (Success)
            {
                onClose();
            }
        });
    }

    /// <summary>
    /// Entries that differ by one digit leave CanSubmit false, as does an empty first PIN or a
    /// running request.
    /// </summary>
    private void UpdateCanSubmit() => CanSubmit = !Working &&
        !SecurePin.IsNullOrEmpty(NewPin1) &&
        SecurePin.AreEqualPins(NewPin1, NewPin2);
}
