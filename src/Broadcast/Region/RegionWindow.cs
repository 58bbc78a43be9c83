/*
 * A window for choosing a screen region. It lists the connected displays, captures a still frame
 * of the chosen one, and lets the user drag a region over that frame in a SelectionView; when a
 * drag is committed, a cropped preview appears in the sidebar. All capture work runs through
 * DoCaptureWorkAsync, where the busy flag allows one request at a time and disables the controls
 * until it finishes. The closed flag stops async continuations from touching the window once it
 * has closed. In broadcast mode the window opens maximized without decorations, loads displays and
 * captures on its own, and closes with a Selection result when the user confirms.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace LansaLin.Broadcast.Region;

internal sealed class RegionWindow : Window
{
    /// <summary>
    /// The result passed to Close in broadcast mode. Width and Height are the pixel size of the
    /// frame at the moment of confirmation. ScaleX and ScaleY keep their default of 1 here.
    /// </summary>
    internal sealed record Selection(
        DisplayChoice Display, PixelRegion Area, int Width, int Height,
        double ScaleX = 1, double ScaleY = 1);

    private readonly ComboBox display = new() { MinWidth = 185, PlaceholderText = "화면 선택" };
    private readonly Button refresh = new() { Content = "화면 목록" };
    private readonly Button capture = new() { Content = "화면 가져오기", IsEnabled = false };
    private readonly Button reset = new() { Content = "선택 지우기", IsEnabled = false };
    private readonly SelectionView selector = new() { MinHeight = 140 };
    private readonly Image preview = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock dimensions = new()
    {
        Text = "선택한 영역 없음", TextWrapping = TextWrapping.Wrap, FontSize = 12
    };
    /// <summary>
    /// The frame currently shown, kept in step with the selector through SetFrame. It is null while
    /// a capture is in progress or when no display is selected.
    /// </summary>
    private RawFrame? frame;
    /// <summary>
    /// This window owns the bitmap shown in preview and disposes it when it is replaced.
    /// </summary>
    private WriteableBitmap? previewBitmap;
    /// <summary>
    /// True while DoCaptureWorkAsync is running. Handlers read it to ignore selection changes made
    /// by the loading code and to block confirmation mid-capture.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set by the Closed handler so that awaited capture work finishing later leaves the UI alone.
    /// </summary>
    private bool closed;
    private readonly bool broadcastPicker;

    public RegionWindow(bool useForBroadcast = false)
    {
        broadcastPicker = useForBroadcast;
        Title = "LansaLin · 강사 영역 선택";
        // The broadcast picker covers the whole screen with no title bar, so its own cancel button
        // and Escape are the ways out.
        if (broadcastPicker)
        {
            SystemDecorations = SystemDecorations.None;
            WindowState = WindowState.Maximized;
        }
        Width = 1040;
        Height = 680;
        MinWidth = 600;
        MinHeight = 440;
        Background = Brush("#F3F5F3");
        Foreground = Brush("#19231F");
        FontSize = 13;
        var secondary = Brush("#52625A");
        status.Foreground = secondary;
        dimensions.Foreground = secondary;

        AutomationProperties.SetName(display, "캡처 디스플레이");
        AutomationProperties.SetName(selector, "영역 선택 화면");
        capture.Classes.Add("accent");

        var title = new TextBlock { Text = "영역 선택", FontSize = 24, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        controls.Children.Add(display);
        controls.Children.Add(refresh);
        controls.Children.Add(capture);

        var top = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new(20, 14),
        };
        top.Children.Add(title);
        Grid.SetColumn(controls, 1);
        top.Children.Add(controls);

        var captureView = new Grid();
        captureView.Children.Add(selector);

        var hint = new TextBlock
        {
            IsVisible = !broadcastPicker,
            Text = "미리보기에서 공유할 부분을 드래그하세요.",
            Foreground = secondary,
            Margin = new(0, 9),
            TextWrapping = TextWrapping.Wrap
        };
        var left = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new(20, 12)
        };
        left.Children.Add(captureView);
        Grid.SetRow(hint, 1);
        left.Children.Add(hint);

        var previewTitle = new TextBlock
        {
            Text = "선택 미리보기", FontSize = 15, FontWeight = FontWeight.SemiBold
        };
        var sidebar = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
            RowSpacing = 12,
            Margin = new(14)
        };
        sidebar.Children.Add(previewTitle);
        Grid.SetRow(preview, 1);
        sidebar.Children.Add(preview);
        Grid.SetRow(dimensions, 2);
        sidebar.Children.Add(dimensions);
        Grid.SetRow(reset, 3);
        sidebar.Children.Add(reset);
        var side = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brush("#DCE2DE"),
            BorderThickness = new(1, 0, 0, 0),
            Child = sidebar
        };

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,232") };
        body.Children.Add(left);
        Grid.SetColumn(side, 1);
        body.Children.Add(side);

        var workArea = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        workArea.Children.Add(new Border { Background = Brushes.White, Child = top });
        Grid.SetRow(body, 1);
        workArea.Children.Add(body);
        Grid.SetRow(status, 2);
        status.Margin = new(20, 8);
        workArea.Children.Add(status);

        var frameBorder = new Border
        {
            Child = workArea,
            BorderThickness = new(1),
            BorderBrush = Brush("#DCE2DE"),
        };
        Activated += (_, _) => frameBorder.BorderBrush = Brush("#89978E");
        Deactivated += (_, _) => frameBorder.BorderBrush = Brush("#DCE2DE");
        Content = frameBorder;

        // These labels replace the ones given in the field initializers.
        refresh.Content = "화면 다시 찾기";
        capture.Content = "미리보기 새로 고침";
        refresh.Click += async (_, _) => await LoadDisplaysAsync();
        if (broadcastPicker)
        {
            Opened += async (_, _) => await LoadDisplaysAsync();
        }
        capture.Click += async (_, _) => await TakeFrameAsync();
        // LoadDisplaysAsync sets ItemsSource and SelectedIndex while busy is true, so those
        // changes return here without action. A user's pick clears the old frame, because it
        // belongs to the previous display. Capture is enabled only when the selected item is a
        // DisplayChoice, and the broadcast picker captures right away.
        display.SelectionChanged += async (_, _) =>
        {
            if (busy)
            {
                return;
            }
            SetFrame(null);
            capture.IsEnabled = display.SelectedItem is DisplayChoice;
            if (broadcastPicker && capture.IsEnabled)
            {
                await TakeFrameAsync();
            }
        };
        reset.Click += (_, _) => selector.Clear();
        // Any change during a drag drops the stale preview. A new preview is built only when the
        // selection is committed.
        selector.SelectionChanged += region =>
        {
            dimensions.Text = region is { } item
                ? $"X {item.X:N0}  ·  Y {item.Y:N0}\n{item.Width:N0} × {item.Height:N0} px"
                : "선택한 영역 없음";
            reset.IsEnabled = region.HasValue;
            SetPreview(null);
        };
        // Crops the current frame to the committed region. Nothing happens when there is no frame.
        selector.SelectionCommitted += region =>
        {
            if (frame != null)
            {
                SetPreview(frame.Crop(region));
            }
        };

        if (useForBroadcast)
        {
            var confirm = new Button { Content = "이 영역 공유", IsEnabled = false };
            // The last committed region. Each change resets it, so confirm works only after a
            // finished drag.
            PixelRegion? picked = null;
            selector.SelectionChanged += _ =>
            {
                picked = null;
                confirm.IsEnabled = false;
            };
            selector.SelectionCommitted += region =>
            {
                picked = region;
                // A commit made during a capture leaves confirm disabled.
                confirm.IsEnabled = !busy;
            };
            confirm.Click += (_, _) =>
            {
                // All four conditions must hold: not busy, a committed region, a frame, and a
                // selected display. The Selection carries the frame's pixel size so the region can
                // be read against it.
                if (!busy && picked is { } region && frame is { } current)
                {
                    if (display.SelectedItem is DisplayChoice choice)
                    {
                        Close(new Selection(choice, region, current.Width, current.Height));
                    }
                }
            };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Reset moves out of sidebar row 3 into a vertical stack with confirm and cancel,
            // which then takes that row.
            sidebar.Children.Remove(reset);
            var cancel = new Button { Content = "취소" };
            cancel.Click += (_, _) => Close();
            actions.Orientation = Orientation.Vertical;
            actions.Children.Add(reset);
            actions.Children.Add(confirm);
            actions.Children.Add(cancel);
            Grid.SetRow(actions, 3);
            sidebar.Children.Add(actions);
            // Tunnel routing lets the window see Escape before a focused child such as the combo
            // box. Marking it handled stops it going further.
            AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key != Avalonia.Input.Key.Escape)
                {
                    return;
                }
                e.Handled = true;
                Close();
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        // closed is set first so pending capture work skips its UI updates. The handler then
        // releases the frame and disposes the selector.
        Closed += (_, _) =>
        {
            closed = true;
            SetFrame(null);
            selector.Dispose();
        };

        // Capture needs macOS 14. On older systems refresh stays disabled, and DoCaptureWorkAsync
        // returns at once anyway.
        if (OperatingSystem.IsMacOSVersionAtLeast(14))
        {
            status.Text = broadcastPicker
                ? "공유할 화면을 찾는 중입니다…"
                : "화면 다시 찾기를 눌러 연결된 화면을 확인하세요.";
        }
        else
        {
            refresh.IsEnabled = false;
            status.Text = "화면 캡처는 macOS 14 이상에서 실행할 수 있습니다.";
        }
    }

    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));

    /// <summary>
    /// Timeout callback given to CompleteInTimeAsync. It updates the status only while the window
    /// is open.
    /// </summary>
    private void ShowCaptureTimeout()
    {
        if (!closed)
        {
            status.Text = "화면 응답 시간이 초과됐습니다. macOS 요청이 끝나면 다시 시도할 수 있습니다. 응답이 계속 없으면 앱을 닫았다 다시 여세요.";
        }
    }

    /// <summary>
    /// Clears the frame and the list, checks screen-recording permission, then awaits the display
    /// list within 15 seconds. A null result leaves the list empty. Setting SelectedIndex to 0
    /// raises SelectionChanged while busy, so no capture starts from it. The broadcast picker
    /// instead captures after the work ends.
    /// </summary>
    private async Task LoadDisplaysAsync()
    {
        await DoCaptureWorkAsync(async () =>
        {
            SetFrame(null);
            display.ItemsSource = null;
            if (!ScreenCapture.EnsurePermission())
            {
                status.Text = "시스템 설정 → 개인정보 보호 및 보안에서 화면 녹화를 허용한 뒤 앱을 다시 여세요.";
                return;
            }
            var items = await CaptureRequest.CompleteInTimeAsync(
                ScreenCapture.DisplaysAsync(), TimeSpan.FromSeconds(15), ShowCaptureTimeout);
            if (closed || items == null)
            {
                return;
            }
            display.ItemsSource = items;
            if (items.Length > 0)
            {
                display.SelectedIndex = 0;
            }
            status.Text = items.Length == 0
                ? "공유할 화면이 없습니다. 화면을 연결한 뒤 화면 다시 찾기를 누르세요."
                : "선택한 화면의 미리보기를 준비합니다.";
        });
        if (broadcastPicker && !closed && display.SelectedItem is DisplayChoice)
        {
            await TakeFrameAsync();
        }
    }

    /// <summary>
    /// The target is read once before the work starts, so the capture uses the display selected at
    /// the time of the call.
    /// </summary>
    private async Task TakeFrameAsync()
    {
        if (display.SelectedItem is not DisplayChoice target)
        {
            return;
        }

        await DoCaptureWorkAsync(async () =>
        {
            SetFrame(null);
            var next = await CaptureRequest.CompleteInTimeAsync(
                ScreenCapture.CaptureAsync(target.Id), TimeSpan.FromSeconds(15), ShowCaptureTimeout);
            if (closed || next is null)
            {
                return;
            }
            SetFrame(next);
            status.Text = broadcastPicker
                ? "화면에서 공유할 부분을 드래그하고 ‘이 영역 공유’를 누르세요."
                : "미리보기에서 공유할 부분을 드래그하세요.";
        });
    }

    /// <summary>
    /// Runs one capture action at a time and returns silently if work is already running, the
    /// window is closed, or the system is older than macOS 14. CaptureExclusionException shows its
    /// own message, and any other failure shows a generic hint. The finally block always clears
    /// busy. When the window is still open, it also re-enables refresh and the display list, and
    /// enables capture only if a display is selected.
    /// </summary>
    private async Task DoCaptureWorkAsync(Func<Task> action)
    {
        if (busy || closed || !OperatingSystem.IsMacOSVersionAtLeast(14))
        {
            return;
        }

        busy = true;
        // The chained assignment disables both refresh and the display list.
        refresh.IsEnabled = display.IsEnabled = false;
        capture.IsEnabled = false;
        status.Text = "macOS 화면을 확인하는 중입니다…";
        try
        {
            await action();
        }
        catch (CaptureExclusionException exception)
        {
            if (!closed)
            {
                status.Text = exception.Message;
            }
        }
        catch (Exception)
        {
            if (!closed)
            {
                status.Text = "화면을 가져오지 못했습니다. 화면 녹화 권한과 디스플레이 연결을 확인하세요.";
            }
        }
        finally
        {
            busy = false;
            if (!closed)
            {
                refresh.IsEnabled = display.IsEnabled = true;
                capture.IsEnabled = display.SelectedItem is DisplayChoice;
            }
        }
    }

    /// <summary>
    /// The single place the frame changes, so the field and the selector never point at different
    /// frames.
    /// </summary>
    private void SetFrame(RawFrame? next)
    {
        frame = next;
        selector.SetFrame(next);
    }

    /// <summary>
    /// The new source is assigned before the old bitmap is disposed, so the image never holds a
    /// disposed bitmap. A null crop clears the preview.
    /// </summary>
    private void SetPreview(RawFrame? crop)
    {
        var next = crop == null ? null : SelectionView.ToBitmap(crop);
        preview.Source = next;
        previewBitmap?.Dispose();
        previewBitmap = next;
    }
}
