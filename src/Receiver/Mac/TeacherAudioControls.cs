/*
 * Builds the teacher's audio panel: a microphone picker with a refresh button, a send-volume
 * slider with a percent label, and a status line. The chosen device's Uid and a MicrophoneLevel
 * that follows the slider are exposed to the owner. The constructor wires the slider and status
 * handlers, then fills the picker once through Refresh. Refresh runs again on each refresh click.
 */
using Avalonia.Controls;

namespace LansaLin.Receiver.Mac;

internal sealed class TeacherAudioControls
{
    private readonly ComboBox microphone;
    private readonly Slider level;
    private readonly TextBlock status;
    private readonly Button refresh;

    public Control Layout { get; }
    public string? MicrophoneUid => (microphone.SelectedItem as MacAudioDevice)?.Uid;
    /// <summary>
    /// The same MicrophoneLevel instance lasts for the object's lifetime. The slider handler writes
    /// into it rather than replacing it.
    /// </summary>
    public MicrophoneLevel SendLevel { get; } = new();

    public TeacherAudioControls()
    {
        microphone = new ComboBox { Name = "TeacherMicrophone", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        level = new Slider
        {
            Name = "TeacherTransmitVolume", Minimum = 0, Maximum = 100, Value = 100, Height = 42
        };
        status = new TextBlock { Foreground = MacAppearance.Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        refresh = new Button { Content = "새로고침" };
        refresh.Classes.Add("teacher-action");
        MacAppearance.Describe(refresh, "장치 목록 새로고침");
        MacAppearance.Describe(microphone, "마이크 입력 장치");
        MacAppearance.Describe(level, "오디오 전송 음량");
        microphone.CornerRadius = new Avalonia.CornerRadius(0);
        microphone.MinHeight = 32;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(TeacherAppearance.Heading("오디오 장치"));
        Grid.SetColumn(refresh, 1);
        header.Children.Add(refresh);

        var volume = TeacherAppearance.Caption("100%");
        var meter = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        meter.Children.Add(TeacherAppearance.Caption("전송 음량"));
        Grid.SetColumn(level, 1); meter.Children.Add(level);
        Grid.SetColumn(volume, 2); meter.Children.Add(volume);

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(header);
        panel.Children.Add(new StackPanel { Spacing = 4, Children = { TeacherAppearance.Caption("송출 마이크"), microphone } });
        panel.Children.Add(meter);
        panel.Children.Add(status);
        Layout = panel;
        // Status starts hidden and is shown only while its text has non-whitespace content, so
        // setting it to empty hides it again.
        status.IsVisible = false;
        status.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty) status.IsVisible = !string.IsNullOrWhiteSpace(status.Text);
        };
        refresh.Click += (_, _) => Refresh();
        level.PropertyChanged += (_, e) =>
        {
            if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty) return;
            volume.Text = $"{level.Value:0}%";
            // Math.Round rounds halves to even: a slider value of 72.5 sends 72, and 73.5 sends
            // 74.
            SendLevel.Volume = (int)Math.Round(level.Value);
        };
        // On this first fill nothing is selected yet, so MicrophoneUid is null and the first
        // device is chosen.
        Refresh();
    }

    public void UpdateAvailability(bool canSelectDevice, bool canAdjustVolume)
    {
        // The picker and the refresh button share one flag. The slider is gated separately.
        microphone.IsEnabled = refresh.IsEnabled = canSelectDevice;
        level.IsEnabled = canAdjustVolume;
    }

    private void Refresh()
    {
        try
        {
            var inputs = MacAudioDevices.Read().Item1;
            // The current Uid is read before ItemsSource is replaced. The same device is then
            // reselected by Uid in the new list, or the first entry is used when that Uid is no
            // longer present.
            var selected = MicrophoneUid;
            microphone.ItemsSource = inputs;
            // An empty device list makes inputs[0] throw, which is handled by the catch below.
            microphone.SelectedItem = inputs.FirstOrDefault(item => item.Uid == selected) ?? inputs[0];
            status.Text = "";
        }
        catch { status.Text = "오디오 장치 목록을 읽을 수 없습니다."; }
    }
}
