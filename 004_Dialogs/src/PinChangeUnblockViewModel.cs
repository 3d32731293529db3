using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Logger;
using SmartCardAdmin;
using System;

namespace Dialogs;

/// <summary>
/// Changes a PIN with the current one, or unblocks it with the PUK, for PinChangeDialog and
/// PinUnblockDialog. The check runs synchronously on submit; the dialog closes on Primary only
/// after Success.
/// </summary>
public class PinChangeUnblockViewModel : ObservableObject
{
    public delegate PinDialogResult OnSumbit(SecurePin pinOrPuk, SecurePin newPin, bool useSignaturePin);

    private SecurePin _pinOrPuk;
    private SecurePin _newPin1;
    private SecurePin _newPin2;
    private bool _useSignaturePin;
    private bool _canSubmit;
    private string _whatsUp;

    /// <summary>
    /// The signature PIN is offered (the check box shows); when it is the only one, the box is
    /// checked and cannot be cleared.
    /// </summary>
    public bool HasSignaturePin { get; }
    public bool HasOnlySignaturePin { get; }

    public bool UseSignaturePin
    {
        get => _useSignaturePin;
        set => SetProperty(ref _useSignaturePin, value);
    }
    public SecurePin PinOrPuk
    {
        get => _pinOrPuk;
        set { SetProperty(ref _pinOrPuk, value); UpdateCanSubmit(); }
    }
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
        private set => SetProperty(ref _canSubmit, value);
    }

    public string WhatsUp
    {
        get => _whatsUp;
        private set => SetProperty(ref _whatsUp, value);
    }

    public RelayCommand OnSubmitCommand { get; }
    public bool Success { get; private set; }
    public bool ComplexityError { get; private set; }

    public PinChangeUnblockViewModel(PinDialogContext context, PinDialogOptions options, OnSumbit onSubmit)
    {
        HasSignaturePin = options != PinDialogOptions.WithPin;
        HasOnlySignaturePin = options == PinDialogOptions.WithAdminKey;
        _useSignaturePin = HasOnlySignaturePin;

        OnSubmitCommand = new RelayCommand(() =>
        {
            Success = false;
            ComplexityError = false;
            try
            {
                var result = onSubmit(PinOrPuk, NewPin1, UseSignaturePin);
                Success = result.Status == PinDialogStatus.Ok;
                ComplexityError = result.Status == PinDialogStatus.Complexity;
                WhatsUp = result.ToLocalizedString(context);

                // A new PIN the card refuses is typed again; any other failure asks again for the
                // current PIN or the PUK.
                if (ComplexityError)
                {
                    NewPin1 = new SecurePin();
                    NewPin2 = new SecurePin();
                }
                else if (!Success)
                {
                    PinOrPuk = new SecurePin();
                }
            }
            catch (Exception ex)
            {
                Log.Error("PIN change or unblock failed", ex);
                WhatsUp = Strings.Localized("Pin_Dialog_Error");
            }
        });
    }

    private void UpdateCanSubmit() => CanSubmit =
        !SecurePin.IsNullOrEmpty(PinOrPuk) &&
        !SecurePin.IsNullOrEmpty(NewPin1) &&
        SecurePin.AreEqualPins(NewPin1, NewPin2);
}
