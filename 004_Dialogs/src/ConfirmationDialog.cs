/*
 * Builds a confirmation dialog whose title, button labels and body text are picked per Mode from
 * localized strings. Declined then shows it and reports the user's choice. Each property is set by
 * its own switch, and a mode that a switch does not list keeps the property's current value.
 */
using System.Threading.Tasks;

namespace Dialogs;

public sealed class ConfirmationDialog : Microsoft.UI.Xaml.Controls.ContentDialog
{
    /// <summary>
    /// Any result other than Primary counts as declined, including None when the dialog is
    /// dismissed without the Close button.
    /// </summary>
    public async Task<bool> Declined() =>
          !(await ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary);

    public enum Mode
    {
        ProfileDelete,
        YubiKeyReset,
        YubiKeyOverrideKeys,
        AppClose,
    }
    public ConfirmationDialog(Mode mode)
    {
        // WinUI 3 needs XamlRoot set before ShowAsync; it comes from the shared dialog root.
        XamlRoot = AppGlobals.Dialogs.Root.Content.XamlRoot;

        Title = mode switch
        {
            Mode.ProfileDelete => Strings.Localized("Delete_this_profile"),
            Mode.YubiKeyReset or Mode.YubiKeyOverrideKeys => Strings.Localized("Yubi_Not_Empty"),
            _ => Title
        };

        PrimaryButtonText = mode switch
        {
            Mode.ProfileDelete => Strings.Localized("Delete"),
            Mode.YubiKeyReset => Strings.Localized("Reset"),
            Mode.YubiKeyOverrideKeys => Strings.Localized("Override"),
            Mode.AppClose => Strings.Localized("Close_Application"),
            _ => PrimaryButtonText
        };

        // AppClose keeps the default close text, and ProfileDelete below keeps the default
        // content.
        CloseButtonText = mode switch
        {
            Mode.ProfileDelete or Mode.YubiKeyReset or Mode.YubiKeyOverrideKeys => Strings.Localized("Cancel"),
            _ => CloseButtonText
        };

        Content = mode switch
        {
            Mode.YubiKeyReset => Strings.Localized("Yubi_Will_Be_Reset"),
            Mode.YubiKeyOverrideKeys => Strings.Localized("Yubi_Keys_Will_Be_Overridden"),
            Mode.AppClose => Strings.Localized("App_Will_Close"),
            _ => Content
        };
    }
}
