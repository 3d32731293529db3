/*
 * Creates file pickers and dialogs owned by the main window. Pickers are bound to the window's
 * native handle before being returned, and dialogs take their XamlRoot from the window content, so
 * Current.MainWindow must be set before either is used.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;

namespace AppGlobals
{
    public static class Dialogs
    {
        public static Window? Root => Current.MainWindow;

        public static FileOpenPicker NewFileOpenPicker(PickerLocationId suggestedStartLocation) => Initialize(new FileOpenPicker { SuggestedStartLocation = suggestedStartLocation });

        public static FileSavePicker NewFileSavePicker(PickerLocationId suggestedStartLocation, string suggestedFileName) => Initialize(new FileSavePicker { SuggestedStartLocation = suggestedStartLocation, SuggestedFileName = suggestedFileName });

        private static T Initialize<T>(T wnd)
        {
            // Desktop WinUI pickers need an owner window handle; without it showing them fails.
            var owner = WindowNative.GetWindowHandle(Root!);
            InitializeWithWindow.Initialize(wnd!, owner);
            return wnd;
        }

        /// <summary>
        /// Shows a message over the main window with an OK button and returns at once, without
        /// waiting for it to be closed.
        /// </summary>
        public static void ShowMessageBox(string message, string title) =>
            _ = new ModalDialog { Title = title, Content = message, CloseButtonText = "OK" }.ShowAsync();

        public sealed class ModalDialog : ContentDialog
        {
            /// <summary>
            /// ContentDialog needs a XamlRoot to know which window to appear in.
            /// </summary>
            public ModalDialog() => XamlRoot = Root!.Content.XamlRoot;
        }
    }
}
