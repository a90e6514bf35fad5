/*
 * An attached IsEnabled flag. When it is true on a TextBox, pressing Enter pushes the Text binding
 * to its source immediately instead of waiting for the binding's usual update trigger.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalreMex.Behaviors;

/// <summary>
/// 明示的な入力完了操作としてEnterを扱う再利用可能な動作を提供する。
/// </summary>
public static class TextBoxCommitOnEnterBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(TextBoxCommitOnEnterBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox) return;

        // Unsubscribing unconditionally first means setting true twice still leaves one handler,
        // and setting false leaves none.
        textBox.KeyDown -= OnKeyDown;
        if ((bool)e.NewValue) textBox.KeyDown += OnKeyDown;
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox textBox) return;

        // IME変換確定時のreturnはEnterキー入力ではないため保存しない
        textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }
}
