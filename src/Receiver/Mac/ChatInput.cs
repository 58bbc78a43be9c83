using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace LansaLin.Receiver.Mac;

/// <summary>
/// A chat field: Return sends, unless an IME composition is in progress.
/// </summary>
internal sealed class ChatInput : TextBox
{
    /// <summary>The template's text presenter, used to see an IME composition in progress.</summary>
    private Avalonia.Controls.Presenters.TextPresenter presenter;

    /// <summary>
    /// Keeps TextBox styles and its template, which supplies the PART_TextPresenter looked up
    /// below.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);

    /// <summary>Raised when the message should be sent.</summary>
    public event Action SubmitRequested;

    protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Stays null if the template has no such part. Return and the send button then never
        // submit.
        presenter = e.NameScope.Find<Avalonia.Controls.Presenters.TextPresenter>("PART_TextPresenter");
    }

    /// <summary>The field with a send button beside it.</summary>
    internal Control CreateComposer()
    {
        var send = new Button
        {
            Content = "전송",
            MinWidth = 56, Height = 36, Padding = new(8, 0),
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        send.Classes.Add("quiet");
        MacAppearance.Describe(send, "메시지 전송");
        // The send button follows the field's enabled state.
        send.Bind(IsEnabledProperty, new Avalonia.Data.Binding("IsEnabled") { Source = this });
        send.Click += (_, _) => RequestSubmit();
        var column = new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            ColumnSpacing = 6,
        };
        column.Children.Add(this);
        column.Children.Add(send);
        Grid.SetColumn(send, 1);
        return column;
    }

    private void RequestSubmit()
    {
        // During an IME composition the field has no committed text yet, and Return belongs to the composition.
        if (IsEnabled && presenter is not null && string.IsNullOrEmpty(presenter.PreeditText))
        {
            SubmitRequested?.Invoke();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A Return that another handler already took is left alone, and during a composition the
        // TextBox handles it.
        if (e.Key == Key.Return && !e.Handled && presenter is not null &&
            string.IsNullOrEmpty(presenter.PreeditText))
        {
            // A submitting Return never reaches the base TextBox, so it does not insert a line
            // break.
            e.Handled = true;
            RequestSubmit();
        }
        else
        {
            base.OnKeyDown(e);
        }
    }

}
