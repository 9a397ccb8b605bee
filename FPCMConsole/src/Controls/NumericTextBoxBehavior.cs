/*
 * Turns a bound TextBox into a numeric field that commits on Enter or focus loss. While the
 * attached RestoreOnEmpty flag is true, gaining focus saves the text in a private attached
 * property, and Enter or losing focus runs CommitOrRestore. Text that parses as a float is pushed
 * through the binding, the TuningViewModel clamps run when that is the DataContext, and the target
 * is refreshed so it shows the clamped value. Any other text is replaced by the saved text and the
 * binding is resynchronised. Enter also moves focus onward, which can run a second pass on the
 * same text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FPCMConsole.ViewModels;

namespace FPCMConsole.Controls;

/// <summary>
/// Attached behavior for numeric tuning TextBoxes.
///
/// When enabled, Enter and focus loss commit text that parses as a valid float,
/// apply the tuning view model's stage field clamps, and refresh the shown value.
/// Invalid or empty text restores the text the field had when it got focus.
/// Enter also moves focus to the next control.
/// </summary>
public static class NumericTextBoxBehavior
{
    /// <summary>
    /// True subscribes the three handlers and false removes them; targets that are not a TextBox
    /// are ignored.
    /// </summary>
    public static readonly DependencyProperty RestoreOnEmptyProperty =
        DependencyProperty.RegisterAttached(
            "RestoreOnEmpty",
            typeof(bool),
            typeof(NumericTextBoxBehavior),
            new PropertyMetadata(false, OnRestoreOnEmptyChanged));

    /// <summary>
    /// Text captured on gaining focus; invalid text reverts to this, or to an empty string if
    /// nothing was captured.
    /// </summary>
    private static readonly DependencyProperty EditStartTextProperty =
        DependencyProperty.RegisterAttached(
            "EditStartText",
            typeof(string),
            typeof(NumericTextBoxBehavior),
            new PropertyMetadata(null));

    public static bool GetRestoreOnEmpty(DependencyObject obj) =>
        (bool)obj.GetValue(RestoreOnEmptyProperty);

    public static void SetRestoreOnEmpty(DependencyObject obj, bool value) =>
        obj.SetValue(RestoreOnEmptyProperty, value);

    private static void OnRestoreOnEmptyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            tb.GotKeyboardFocus += OnGotKeyboardFocus;
            tb.LostKeyboardFocus += OnLostKeyboardFocus;
            tb.PreviewKeyDown += OnPreviewKeyDown;
        }
        else
        {
            tb.GotKeyboardFocus -= OnGotKeyboardFocus;
            tb.LostKeyboardFocus -= OnLostKeyboardFocus;
            tb.PreviewKeyDown -= OnPreviewKeyDown;
        }
    }

    private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox tb)
        {
            return;
        }

        tb.SetValue(EditStartTextProperty, tb.Text ?? "");
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter is handled so the TextBox does not also process it; the commit runs before focus
        // moves.
        if (e.Key != Key.Enter || sender is not TextBox tb)
        {
            return;
        }

        CommitOrRestore(tb);
        var request = new TraversalRequest(FocusNavigationDirection.Next);
        _ = tb.MoveFocus(request);
        e.Handled = true;
    }

    private static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            CommitOrRestore(tb);
        }
    }

    private static void CommitOrRestore(TextBox tb)
    {
        var initial = tb.GetValue(EditStartTextProperty) as string ?? "";
        var current = tb.Text ?? "";
        var expr = tb.GetBindingExpression(TextBox.TextProperty);

        // Order matters: source first, then the clamps, then UpdateTarget, so the box shows the
        // value after clamping.
        if (IsValidNumericText(current))
        {
            if (expr != null)
            {
                // push the parsed value before the clamps are applied
                expr.UpdateSource();
            }

            if (tb.DataContext is TuningViewModel vm)
            {
                vm.CommitStageFieldClamps();
            }

            expr?.UpdateTarget();
            return;
        }

        // Example: a field showing "12.5" on focus that is cleared or changed to "abc" returns to
        // "12.5"; UpdateSource then pushes the restored text so source and box agree.
        if (!string.Equals(current, initial, StringComparison.Ordinal))
        {
            tb.Text = initial;
        }

        expr?.UpdateSource();
        expr?.UpdateTarget();
    }

    /// <summary>
    /// Only checks that the text parses; the parsed value is discarded because the binding does the
    /// conversion. Text passes if either the current or the invariant culture accepts it, so
    /// "1,234.5" passes through the invariant culture with thousands allowed; blank text fails.
    /// </summary>
    private static bool IsValidNumericText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (float.TryParse(
                text.Trim(),
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.CurrentCulture,
                out _))
        {
            return true;
        }

        return float.TryParse(
            text.Trim(),
            NumberStyles.Float | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture,
            out _);
    }
}
