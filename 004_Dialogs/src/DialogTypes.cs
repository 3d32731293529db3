using Microsoft.UI.Xaml.Controls;
using SmartCardAdmin;

namespace Dialogs;

/// <summary>
/// Result of one PIN check, as the dialogs show it.
/// </summary>
public enum PinDialogStatus
{
    Ok,
    Wrong,
    Complexity,
    Blocked
}

/// <summary>
/// Picks the PIN or the PUK wording of a result.
/// </summary>
public enum PinDialogContext
{
    Pin,
    Puk
}

/// <summary>
/// Which PINs a change or unblock dialog offers: the primary PIN, the signature (admin) PIN, or
/// either of them, chosen with the dialog's check box.
/// </summary>
public enum PinDialogOptions
{
    WithPin,
    WithAdminKey,
    WithPinOrAdminKey
}

public readonly struct PinDialogResult(PinDialogStatus status, uint? attemptsRemaning = null)
{
    public readonly PinDialogStatus Status = status;
    public readonly uint? AttemptsRemaining = attemptsRemaning;

    /// <summary>
    /// Complexity maps to the same text for PIN and PUK. An unlisted status or context falls back
    /// to the enum name.
    /// </summary>
    public string ToLocalizedString(PinDialogContext context)
    {
        string basicStatus = context switch
        {
            PinDialogContext.Pin => Status switch
            {
                PinDialogStatus.Ok => Strings.Localized("Pin_Dialog_Status_Ok"),
                PinDialogStatus.Wrong => Strings.Localized("Pin_Dialog_Status_Wrong"),
                PinDialogStatus.Complexity => Strings.Localized("Pin_Dialog_Status_Complexity"),
                PinDialogStatus.Blocked => Strings.Localized("Pin_Dialog_Status_Blocked"),
                _ => $"{Status}"
            },
            PinDialogContext.Puk => Status switch
            {
                PinDialogStatus.Ok => Strings.Localized("Pin_Dialog_Status_PukOk"),
                PinDialogStatus.Wrong => Strings.Localized("Pin_Dialog_Status_PukWrong"),
                PinDialogStatus.Complexity => Strings.Localized("Pin_Dialog_Status_Complexity"),
                PinDialogStatus.Blocked => Strings.Localized("Pin_Dialog_Status_PukBlocked"),
                _ => $"{Status}"
            },
            _ => $"{Status}"
        };

        // Zero still counts as a value and is appended. AttemptsRemaining = 2 gives "<status text>
        // - <label text> 2".
        if (!AttemptsRemaining.HasValue)
            return basicStatus;

        return $"{basicStatus} - {Strings.Localized("Pin_Dialog_Attempts_Remaining")} {AttemptsRemaining}";
    }
}

public static class Strings
{
    // Initialize ResourceLoader instance once because creating it repeatedly is expensive operation.
    // However, an alternative to this is to create it right before loading the string.
    // This library's strings sit under its own name in the app's merged resources.pri. MRT Core is
    // Windows only: elsewhere there is no loader, and every key falls back to itself.
    private static readonly Microsoft.Windows.ApplicationModel.Resources.ResourceLoader? _resLoader = OperatingSystem.IsWindows()
        ? new(Microsoft.Windows.ApplicationModel.Resources.ResourceLoader.GetDefaultResourceFilePath(), "Dialogs/Resources")
        : null;

    /// <summary>
    /// Localize basic error messages
    /// </summary>
    /// <param name="key">.resw string name</param>
    /// <returns>Translated key</returns>
    public static string Localized(string key)
    {
        try
        {
            // An empty result is treated like a missing key, and any exception from the loader is
            // swallowed, so both reach the log line below.
            string value = _resLoader?.GetString(key);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        catch
        { }

        // Callers then show the raw key. Localized("Delete") returns "Delete" when that resource
        // is absent.
        Logger.Log.Error($"Failed to get resource string for key: {key}");
        return key; // In case localization is missing; avoids crashes
    }
}
