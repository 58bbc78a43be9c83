/*
 * Shows a modal confirmation window centred on the owner, with a wrapped prompt, an optional extra
 * control, and cancel and confirm buttons. It returns a task that completes with the user's
 * choice. When a validator is supplied, confirming only closes the window if the validator does
 * not report false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LansaLin.Receiver.Mac;

internal static class TeacherDialogs
{
    internal static Task<bool> ConfirmAsync(Window owner, string title, string text, string action, Control? field = null, Func<bool>? validate = null)
    {
        var window = new Window { Title = title, Width = 350, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        MacAppearance.Apply(window);
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        var cancel = new Button { Content = "취소", IsCancel = true };
        var ok = new Button { Content = action };
        ok.Classes.Add("primary");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } };
        var content = new StackPanel { Margin = new Thickness(16), Spacing = 12, Children = { label } };
        // The optional control sits between the prompt and the button row, so it can hold an input
        // the validator reads.
        if (field is not null) content.Children.Add(field);
        content.Children.Add(buttons);
        window.Content = MacAppearance.Frame(window, content);
        cancel.Click += (_, _) => window.Close(false);
        ok.Click += (_, _) =>
        {
            // Only an explicit false blocks closing, because a missing validator gives null here.
            // On failure the prompt is replaced with a fixed hint and focus returns to the field,
            // while the window stays open.
            if (validate?.Invoke() == false)
            {
                label.Text = "차단 시간은 1~10080분 사이로 입력하거나 비워 두세요.";
                field?.Focus();
                return;
            }
            window.Close(true);
        };
        // Confirm closes with true and cancel closes with false; IsCancel also lets Escape trigger
        // cancel.
        return window.ShowDialog<bool>(owner);
    }
}
