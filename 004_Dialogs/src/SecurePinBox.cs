/*
 * Masks PIN entry. A text box inside the control shows only bullets, while the typed characters
 * are kept in the SecurePin dependency property. Paste, the context menu and selection are
 * blocked, so each edit can only append or delete at the end. On every text change, the display
 * length is compared with the stored PIN length to decide whether to append, remove, rebuild or
 * reset, and the display is then redrawn as bullets. Assigning an empty PIN clears the display.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SmartCardAdmin;

namespace Dialogs
{
    public sealed partial class SecurePinBox : UserControl
    {
        public SecurePin? SecurePin
        {
            get => (SecurePin?)GetValue(SecurePinProperty);
            set => SetValue(SecurePinProperty, value);
        }

        /// <summary>
        /// The factory gives each control its own empty PIN as the default, and the change callback
        /// blanks the box whenever an empty PIN is assigned.
        /// </summary>
        public static readonly DependencyProperty SecurePinProperty =
            DependencyProperty.Register(
                nameof(SecurePin),
                typeof(SecurePin),
                typeof(SecurePinBox),
                PropertyMetadata.Create(
                    (static () => new SecurePin()),
                    static (d, e) =>
                    {
                        if (d is SecurePinBox spb
                            && e.NewValue is SecurePin pin
                            && SecurePin.IsNullOrEmpty(pin))
                        {
                            spb._passwordBox.Text = string.Empty;
                        }
                    }));

        public string PlaceholderText { get; set; }

        public SecurePinBox()
        {
            this.InitializeComponent();

            _passwordBox.ContextMenuOpening += static (_, e) => e.Handled = true;
            _passwordBox.Paste += static (_, e) => e.Handled = true;
            _passwordBox.SelectionChanging += static (_, e) => e.Cancel = true;
            _passwordBox.TextChanging += (_, _) =>
            {
                var lastPressedChar = _passwordBox.Text.LastOrDefault();

                var pin = SecurePin ?? new SecurePin();
                // For example, with a stored length of 3 and a box that now holds "●●●7" (4
                // characters), the difference is 1, so '7' is appended; a difference of -1 drops
                // the last byte.
                var lenDiff = _passwordBox.Text.Length - pin.Length;

                // When nothing is stored yet and several characters appear at once, every
                // character is run through HandlePin in order.
                pin = (pin.Length is 0 && lenDiff is > 1)
                    ? _passwordBox.Text.Aggregate(new SecurePin(), (p, ch) => HandlePin(p, ch))
                    : lenDiff switch
                    {
                        -1 => pin.WithLastRemoved(),
                        1 => HandlePin(pin, lastPressedChar),
                        _ => new SecurePin(),
                    };

                _passwordBox.Text = new string('●', pin.Length);
                // Keeping the caret at the end makes the next typed character the last one, which
                // the read of the last character relies on.
                _passwordBox.SelectionStart = _passwordBox.Text.Length;

                SecurePin = pin;
            };

            static SecurePin HandlePin(SecurePin pin, char ch)
            {
                // Non-ASCII characters are ignored, so the byte cast below loses nothing.
                if (!char.IsAscii(ch))
                    return pin;

                return pin.WithCharAppended((byte)ch);
            }
        }
    }
}
