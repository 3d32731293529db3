using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Logger;
using SmartCardAdmin;
using System;

namespace Dialogs;

/// <summary>
/// Asks once for a PIN or password for PinPromptDialog. The check runs synchronously on submit; a
/// wrong PIN, or a check that throws, keeps the dialog open and shows why.
/// </summary>
public class PinPromptViewModel : ObservableObject
{
    private SecurePin _pin;
    private bool _canSubmit;
    private string _whatsUp;

    public SecurePin Pin
    {
        get => _pin;
        set { SetProperty(ref _pin, value); CanSubmit = !SecurePin.IsNullOrEmpty(value); }
    }

    public bool CanSubmit
    {
        get => _canSubmit;
        private set => SetProperty(ref _canSubmit, value);
    }

    public string WhatsUp
    {
        get => _whatsUp;
        private set => SetProperty(ref _whatsUp, value);
    }

    public RelayCommand OnSubmitCommand { get; }
    public bool Success { get; private set; }

    public PinPromptViewModel(Func<SecurePin, PinDialogResult> onSubmit)
    {
        OnSubmitCommand = new RelayCommand(() =>
        {
            Success = false;
            try
            {
                var result = onSubmit(Pin);
                Success = result.Status == PinDialogStatus.Ok;
                WhatsUp = result.ToLocalizedString(PinDialogContext.Pin);
            }
            catch (Exception ex)
            {
                // The check's own message says what is wrong, e.g. a password that does not open
                // the file.
                Log.Error("PIN check failed", ex);
                WhatsUp = ex.Message;
            }
            if (!Success)
            {
                Pin = new SecurePin();
            }
        });
    }
}
