using Core;
using Dialogs;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using RequestExecution;
using ServiceApi;
using ServiceApi.Models.Requests;
using Windows.Storage.Pickers;

namespace Security;

/// <summary>
/// The main window, built in code: the profiles with their operations, the log and OTP commands,
/// and the state of the requests that a launch link brings (it is the message pump's
/// ILinkActivSignals). It registers itself as the application's main window, which the dialogs
/// take their XamlRoot from. The pump calls in from its own threads, so every signal is handed to
/// the window's thread.
/// </summary>
public sealed class MainWindow : Window, ILinkActivSignals
{
    /// <summary>
    /// This is passed to ActivateAndAddOtpToken as the time the activation may take.
    /// </summary>
    private static readonly TimeSpan DskppActivationTimeout = TimeSpan.FromMinutes(1);

    private readonly IServiceApi _service;
    private readonly StackPanel _profiles = new() { Spacing = 8 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };

    public MainWindow(IServiceApi service)
    {
        _service = service;
        Title = AppGlobals.Current.AppTitle;
        AppWindow.SetIcon(AppGlobals.Assets.NexusIconPath);

        var commands = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        commands.Children.Add(NewButton("Refresh", () => { ShowProfiles(); return Task.CompletedTask; }));
        commands.Children.Add(NewButton("Open_log", () => { _service.OpenLogFile(); return Task.CompletedTask; }));
        commands.Children.Add(NewButton("Zip_logs", _service.ZipLogFiles));
        commands.Children.Add(NewButton("Add_Otp_Profile", AddOtpProfile));
        commands.Children.Add(NewButton("Activate_Otp_Link", ActivateOtpLink));

        var page = new StackPanel { Spacing = 12, Padding = new Thickness(16) };
        page.Children.Add(commands);
        page.Children.Add(_status);
        page.Children.Add(_profiles);
        Content = new ScrollViewer { Content = page };

        // It is set before the first link runs, so a request's dialogs have a window to open in.
        AppGlobals.Current.MainWindow = this;
        ShowProfiles();
    }

    /// <summary>
    /// Starts a message pump for a launch link.
    /// </summary>
    public void RunLink(Uri link) => _ = Run(() => new MessagePump(this).Run(link));

    #region Profiles

    private void ShowProfiles()
    {
        // The list is rebuilt from scratch, so every change to the profiles calls this again.
        _profiles.Children.Clear();
        foreach (var profile in _service.Profiles())
        {
            var row = new StackPanel { Spacing = 4 };
            row.Children.Add(new TextBlock { Text = $"{profile.DisplayName} - {profile.UserId} ({profile.Type}) {profile.Issuer} {profile.CardDisplayGuid}" });
            var buttons = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
            // An OTP profile ignores the card operations ChangePin, UnblockPin and Import.
            // DeleteProfile applies to both kinds.
            var operations = profile.GetAvailableOperations();
            if (profile.Type.IsOtpType())
            {
                // An OTP profile has a PIN of its own, kept with its secret, not on a card.
                buttons.Children.Add(NewButton("Show_Passcode", () => ShowPasscode(profile)));
                buttons.Children.Add(NewButton("Change_Pin", () => ChangeOtpPin(profile)));
            }
            else
            {
                // A false result from ChangePin or UnblockPin is shown as Cancelled.
                if (operations.ChangePin)
                    buttons.Children.Add(NewButton("Change_Pin", async () => Report(await _service.ChangePin(profile), "Pin_Changed")));
                if (operations.UnblockPin)
                    buttons.Children.Add(NewButton("Unblock_Pin", async () => Report(await _service.UnblockPin(profile), "Pin_Unblocked")));
                if (operations.Import)
                    buttons.Children.Add(NewButton("Import_P12", () => ImportP12(profile)));
            }
            if (operations.DeleteProfile)
                buttons.Children.Add(NewButton("Delete", () => DeleteProfile(profile)));
            row.Children.Add(buttons);
            _profiles.Children.Add(row);
        }
    }

    private async Task DeleteProfile(IProfileInfo profile)
    {
        // When the user declines, the profile stays and the list is not redrawn.
        if (await new ConfirmationDialog(ConfirmationDialog.Mode.ProfileDelete).Declined())
            return;
        await _service.DeleteProfile(profile);
        ShowProfiles();
    }

    private async Task ImportP12(IProfileInfo profile)
    {
        var picker = AppGlobals.Dialogs.NewFileOpenPicker(PickerLocationId.DocumentsLibrary);
        picker.FileTypeFilter.Add(".p12");
        picker.FileTypeFilter.Add(".pfx");
        var file = await picker.PickSingleFileAsync();
        // A dismissed picker returns null, and nothing is imported.
        if (file == null)
            return;
        await _service.ImportP12FileToProfile(profile, file.Path);
        ShowProfiles();
    }

    private void Report(bool done, string key) => SetStatus(Strings.Localized(done ? key : "Cancelled"));

    #endregion Profiles

    #region OTP

    private async Task AddOtpProfile()
    {
        var fields = await Ask("Add_Otp_Profile", ("Otp_Uri", false), ("Otp_Pin", true));
        // Ask returns null on cancel, which fails the pattern. Otherwise it returns exactly the
        // two values, in field order.
        if (fields is not [var uri, var pin])
            return;
        // Both values are checked before anything is stored. If either is invalid, nothing is
        // stored.
        if (!_service.IsValidOtpUri(uri) || !_service.IsValidOtpPin(pin))
        {
            SetStatus(Strings.Localized("Otp_Input_Invalid"));
            return;
        }
        _service.AddOtpProfile(uri, pin);
        ShowProfiles();
    }

    private async Task ActivateOtpLink()
    {
        var fields = await Ask("Activate_Otp_Link", ("Dskpp_Link", false), ("Activation_Pin", true), ("Otp_Pin", true));
        if (fields is not [var link, var activationPin, var pin])
            return;
        // The activation PIN is not checked here, only the link and the new OTP PIN.
        if (!_service.IsValidDskppUri(link) || !_service.IsValidOtpPin(pin))
        {
            SetStatus(Strings.Localized("Otp_Input_Invalid"));
            return;
        }
        var profileId = await _service.ActivateAndAddOtpToken(link, activationPin, pin, DskppActivationTimeout);
        // A null profile id is shown as a refused activation.
        SetStatus(Strings.Localized(profileId == null ? "Activation_Refused" : "Activation_Done"));
        ShowProfiles();
    }

    private async Task ShowPasscode(IProfileInfo profile)
    {
        // A wrong PIN stops here with its own status, before a passcode is consumed.
        if (await Ask("Show_Passcode", ("Otp_Pin", true)) is not [var pin] || !VerifyOtpPin(profile, pin))
            return;
        var passcode = _service.ConsumeOtpPasscode(profile.SmartCardId, pin);
        // RemaningTime is optional. Without it no validity is shown; with it the text reads e.g. "
        // (12/30 s)".
        var validity = passcode.RemaningTime is { } window ? $" ({window.RemainingSeconds}/{window.TotalSeconds} s)" : "";
        SetStatus($"{profile.DisplayName}: {passcode.Code}{validity}");
    }

    private async Task ChangeOtpPin(IProfileInfo profile)
    {
        // The old PIN is verified before the new one is validated, so a wrong old PIN is reported
        // first.
        if (await Ask("Change_Pin", ("Otp_Pin", true), ("New_Otp_Pin", true)) is not [var pin, var newPin] || !VerifyOtpPin(profile, pin))
            return;
        if (!_service.IsValidOtpPin(newPin))
        {
            SetStatus(Strings.Localized("Otp_Input_Invalid"));
            return;
        }
        _service.ChangeOtpProfilePin(profile.SmartCardId, pin, newPin);
        SetStatus(Strings.Localized("Pin_Changed"));
    }

    /// <summary>
    /// The secret opens only with the right PIN, so the PIN is checked before it is used.
    /// </summary>
    private bool VerifyOtpPin(IProfileInfo profile, string pin)
    {
        var ok = _service.GetOtpProfilePinVerifier(profile.SmartCardId).VerifyPin(pin);
        if (!ok)
            SetStatus(Strings.Localized("Pin_Dialog_Status_Wrong"));
        return ok;
    }

    #endregion OTP

    #region ILinkActivSignals

    /// <summary>
    /// Signing and authentication share one dialog; IsAuth picks its title and the result's label.
    /// </summary>
    public void Sign(SignAuthRequest request) => OnUi(() => ShowSignAuth(request));

    public void Authenticate(SignAuthRequest request) => OnUi(() => ShowSignAuth(request));

    public void HandleProfileRequest(ProfileRequest req) => OnUi(() => ShowProfileRequest(req));

    /// <summary>
    /// A deleted profile leaves the list, so the list is redrawn after the result is shown.
    /// </summary>
    public void HandleDelete(ServiceApiResult response) => OnUi(() => { ShowResult("Delete", response); ShowProfiles(); });

    public void HandlePing(ServiceApiResult response) => OnUi(() => ShowResult("Ping", response));

    public void FirstMessageDone() => OnUi(() => SetStatus(Strings.Localized("Request_Received")));

    public void FirstMessageFailed(ServiceApiResultCode resultCode) => OnUi(() => SetStatus($"{Strings.Localized("Request_Failed")} ({resultCode})"));

    public void PEncodeStart(string description) => OnUi(() => SetStatus($"{Strings.Localized("Card_Encoding_Started")}: {description}"));

    public void PEncodeExecute(string description) => OnUi(() => SetStatus($"{Strings.Localized("Card_Encoding")}: {description}"));

    public void PEncodeEnd(string description) => OnUi(() => SetStatus($"{Strings.Localized("Card_Encoding_Ended")}: {description}"));

    public void ReportError(string message, ServiceApiResult result) => OnUi(() => SetStatus($"{message} ({result.ErrorDetail}: {result.Argument})"));

    public void ReportError(string message) => OnUi(() => SetStatus(message));

    /// <summary>
    /// Shows the request's texts or image and the certificates its filter lets through; the user
    /// picks one and accepts, or rejects.
    /// </summary>
    private async Task ShowSignAuth(SignAuthRequest request)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(NewText(request.Requester));
        if (request.Description is { } description)
            panel.Children.Add(NewText(description));
        if (request.TextToSign is { } text)
            panel.Children.Add(NewText(text));
        if (request.ImageToSign is { } image)
        {
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(new MemoryStream(image.Bytes).AsRandomAccessStream());
            panel.Children.Add(new TextBlock { Text = image.Description });
            panel.Children.Add(new Image { Source = bitmap, MaxHeight = 300 });
        }
        var certificates = ProfileStore.GetCertificatesForSignAuth(request.CertificateFilter);
        // The first certificate is preselected. With none, SelectedIndex is -1 and Accept is
        // disabled.
        var list = new ListView { ItemsSource = certificates.Select(c => c.Certificate.Subject).ToList(), SelectedIndex = certificates.Count > 0 ? 0 : -1 };
        panel.Children.Add(list);

        var dialog = NewDialog(request.IsAuth ? "Authenticate" : "Sign", panel, "Accept");
        dialog.IsPrimaryButtonEnabled = certificates.Count > 0;
        // A primary click with nothing selected counts as a rejection.
        var accepted = await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0;
        ServiceApiResult result;
        try
        {
            // The list shows the subjects in the same order as certificates, so the selected index
            // picks the certificate directly.
            result = accepted ? await request.Accept(certificates[list.SelectedIndex]) : await request.Reject();
        }
        catch (Exception e) when (e is UserCancelException or TokenNotPresentException)
        {
            // Signing lets these two through: the request is answered as the reject button does.
            await request.Reject();
            SetStatus(Strings.Localized(e is UserCancelException ? "Cancelled" : "Token_Not_Present"));
            return;
        }
        ShowResult(request.IsAuth ? "Authenticate" : "Sign", result);
    }

    /// <summary>
    /// Shows the request; once the user activates it, the dialog closes, so that the dialogs the
    /// request opens itself (PIN prompts, confirmations) can show, and its progress goes to the
    /// status line.
    /// </summary>
    private async Task ShowProfileRequest(ProfileRequest req)
    {
        var profile = new TextBlock { Text = $"{req.Profile.DisplayName} - {req.Profile.UserId} ({req.Profile.Type})", TextWrapping = TextWrapping.Wrap };
        var dialog = NewDialog(req.Title, profile, "Activate");
        dialog.IsPrimaryButtonEnabled = !req.DisableActivateButton;
        // Anything but Activate, closing the dialog included, rejects the request.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            await req.Reject();
            SetStatus(Strings.Localized("Rejected"));
            return;
        }
        // Progress created here captures the window thread's context, so each state is reported
        // back on that thread.
        var result = await req.Accept(new Progress<ProgressState>(state => SetStatus(state.ToString())));
        ShowResult(req.Title, result);
        ShowProfiles();
        // The application closes only on success. A failed result stays on the status line.
        if (req.CloseApplicationOnSuccess && result.ResultCode == ServiceApiResultCode.Ok)
            AppGlobals.Current.ApplicationExit();
    }

    private void ShowResult(string titleKey, ServiceApiResult result) =>
        SetStatus(result.ResultCode == ServiceApiResultCode.Ok
            ? $"{Strings.Localized(titleKey)}: {Strings.Localized("Done")}"
            : $"{Strings.Localized(titleKey)}: {result.ErrorDetail} {result.Argument}");

    #endregion ILinkActivSignals

    #region Helpers

    private void SetStatus(string text) => _status.Text = text;

    /// <summary>
    /// Async signals go through Run, so their exceptions reach the log and the status line instead
    /// of being lost.
    /// </summary>
    private void OnUi(Func<Task> action) => DispatcherQueue.TryEnqueue(() => _ = Run(action));

    private void OnUi(Action action) => DispatcherQueue.TryEnqueue(() => action());

    /// <summary>
    /// Runs a user's command; what fails is logged and shown in the status line.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception e)
        {
            Logger.Log.Error("Command failed", e);
            // The status is enqueued, so it is set on the window's thread whichever thread the
            // failure arrives on.
            DispatcherQueue.TryEnqueue(() => SetStatus(e.Message));
        }
    }

    private Button NewButton(string key, Func<Task> action)
    {
        var button = new Button { Content = Strings.Localized(key) };
        // The click handler does not await the command; Run catches whatever it throws.
        button.Click += (_, _) => _ = Run(action);
        return button;
    }

    private static TextBlock NewText(SigningText text) => new() { Text = $"{text.Description}: {text.Text}", TextWrapping = TextWrapping.Wrap };

    private static ContentDialog NewDialog(string titleKey, object content, string primaryKey) => new AppGlobals.Dialogs.ModalDialog
    {
        Title = Strings.Localized(titleKey),
        Content = content,
        PrimaryButtonText = Strings.Localized(primaryKey),
        CloseButtonText = Strings.Localized("Cancel"),
        DefaultButton = ContentDialogButton.Primary,
    };

    /// <summary>
    /// Asks for a few values, a PIN among them masked; null when the user cancels.
    /// </summary>
    private async Task<string[]?> Ask(string titleKey, params (string Key, bool Secret)[] fields)
    {
        var panel = new StackPanel { Spacing = 8 };
        // ToList creates the controls now, in field order, before the dialog shows. The reads run
        // only after OK.
        var reads = fields.Select<(string Key, bool Secret), Func<string>>(field =>
        {
            if (field.Secret)
            {
                var box = new PasswordBox { PlaceholderText = Strings.Localized(field.Key) };
                panel.Children.Add(box);
                return () => box.Password;
            }
            var text = new TextBox { PlaceholderText = Strings.Localized(field.Key) };
            panel.Children.Add(text);
            return () => text.Text;
        }).ToList();
        var dialog = NewDialog(titleKey, panel, "OK");
        // Values come back in field order. Cancel gives null, never a partial array.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? reads.Select(read => read()).ToArray() : null;
    }

    #endregion Helpers
}
