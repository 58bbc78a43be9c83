/*
 * Takes one screenshot of a macOS display through ScreenCaptureKit and CoreGraphics and returns it
 * as a BGRA RawFrame. ReadContent fetches the shareable content and hands it to a callback;
 * DisplaysAsync lists displays from it, and CreateFilterAsync builds a filter for one display that
 * leaves out this process's own application. CaptureAsync pairs that filter with a configuration
 * sized to the display's pixel mode, requests the screenshot, and Decode redraws the image into
 * managed memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace LansaLin.Broadcast.Region;

internal static class ScreenCapture
{
    const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// 64Mi pixels (67,108,864, e.g. 8192x8192); at four bytes each the largest buffer is
    /// 268,435,456 bytes, below int.MaxValue.
    /// </summary>
    const long MaxPixels = 64L * 1024 * 1024;

    /// <summary>
    /// objc_msgSend bound with a receiver, a selector and one pointer argument, used only for
    /// NSArray arrayWithObject:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    static extern nint ArrayWithObject(nint item, nint selector, nint app);
    [DllImport(CoreGraphics)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool CGPreflightScreenCaptureAccess();
    [DllImport(CoreGraphics)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool CGRequestScreenCaptureAccess();
    [DllImport(CoreGraphics)] static extern nint CGDisplayCopyDisplayMode(uint id);
    [DllImport(CoreGraphics)] static extern nuint CGDisplayModeGetPixelWidth(nint mode);
    [DllImport(CoreGraphics)] static extern nuint CGDisplayModeGetPixelHeight(nint mode);
    [DllImport(CoreGraphics)] static extern nuint CGImageGetWidth(nint image);
    [DllImport(CoreGraphics)] static extern nuint CGImageGetHeight(nint image);
    [DllImport(CoreGraphics)] static extern nint CGColorSpaceCreateDeviceRGB();
    [DllImport(CoreGraphics)] static extern void CGColorSpaceRelease(nint space);
    [DllImport(CoreGraphics)]
    static extern nint CGBitmapContextCreate(nint data, nuint width, nuint height, nuint bpc, nuint stride, nint space, uint flags);
    [DllImport(CoreGraphics)] static extern void CGContextDrawImage(nint context, Rect rect, nint image);
    [DllImport(CoreGraphics)] static extern void CGContextRelease(nint context);
    [DllImport(CoreFoundation)] static extern void CFRelease(nint value);

    static ScreenCapture()
    {
        // Loading the framework makes its Objective-C classes, such as SCShareableContent,
        // available to lookups by name.
        NativeLibrary.Load("/System/Library/Frameworks/ScreenCaptureKit.framework/ScreenCaptureKit");
    }

    /// <summary>
    /// Short-circuits, so access is requested only when the preflight check reports it is not yet
    /// granted.
    /// </summary>
    public static bool EnsurePermission() =>
        CGPreflightScreenCaptureAccess() || CGRequestScreenCaptureAccess();

    /// <summary>
    /// ToArray runs inside the callback, so the lazily read displays are used while the content is
    /// at hand; one display failing Describe fails the whole list.
    /// </summary>
    public static Task<DisplayChoice[]> DisplaysAsync() => ReadContent(content =>
        Children(ObjectiveC.Send(content, ObjectiveC.Selector("displays")))
            .Select(display => Describe(ObjectiveC.UInt32(display, ObjectiveC.Selector("displayID"))))
            .ToArray());

    public static async Task<RawFrame> CaptureAsync(uint displayId)
    {
        nint filter = await CreateFilterAsync(displayId);
        nint config = 0;
        try
        {
            Task<RawFrame> capture;
            using (ObjectiveC.Pool())
            {
                if (filter == 0) throw new InvalidOperationException("화면 필터를 만들지 못했습니다.");
                config = ObjectiveC.New("SCStreamConfiguration");
                if (config == 0) throw new InvalidOperationException("화면 구성을 만들지 못했습니다.");
                var display = Describe(displayId);
                // The screenshot is requested at the display mode's pixel width and height, the
                // same values Describe checked against MaxPixels.
                ObjectiveC.SetSize(config, ObjectiveC.Selector("setWidth:"), (nuint)display.Width);
                ObjectiveC.SetSize(config, ObjectiveC.Selector("setHeight:"), (nuint)display.Height);
                capture = ObjectiveC.CallAsync(block => ObjectiveC.Screenshot(
                    ObjectiveC.Class("SCScreenshotManager"),
                    ObjectiveC.Selector("captureImageWithFilter:configuration:completionHandler:"),
                    filter, config, block), Decode);
            }
            return await capture;
        }
        finally
        {
            // Both objects are released whether the capture succeeds or throws; config is still 0
            // if it was never created.
            ObjectiveC.Release(config);
            ObjectiveC.Release(filter);
        }
    }

    internal static Task<nint> CreateFilterAsync(uint displayId) => ReadContent(content =>
    {
        using var pool = ObjectiveC.Pool();
        // FirstOrDefault yields 0 when no display has the requested ID, reported as a disconnected
        // display.
        var display = Children(ObjectiveC.Send(content, ObjectiveC.Selector("displays")))
            .FirstOrDefault(item => ObjectiveC.UInt32(item, ObjectiveC.Selector("displayID")) == displayId);
        if (display == 0) throw new InvalidOperationException("선택한 디스플레이가 연결되어 있지 않습니다.");
        var app = Children(ObjectiveC.Send(content, ObjectiveC.Selector("applications")))
            .FirstOrDefault(item => ObjectiveC.UInt32(item, ObjectiveC.Selector("processID")) == Environment.ProcessId);
        app = CaptureRequest.RequireOwnApplication(app);
        var empty = ObjectiveC.Send(ObjectiveC.Class("NSArray"), ObjectiveC.Selector("array"));
        // The filter covers the whole display minus the one application in this array, with no
        // windows excepted; the alloc/init result goes to the caller, which releases it as
        // CaptureAsync does.
        var applications = ArrayWithObject(ObjectiveC.Class("NSArray"), ObjectiveC.Selector("arrayWithObject:"), app);
        return ObjectiveC.InitFilter(ObjectiveC.Send(ObjectiveC.Class("SCContentFilter"), ObjectiveC.Selector("alloc")),
            ObjectiveC.Selector("initWithDisplay:excludingApplications:exceptingWindows:"), display, applications, empty);
    });

    static Task<T> ReadContent<T>(Func<nint, T> read)
    {
        using var pool = ObjectiveC.Pool();
        // Passes NO for excluding desktop windows and YES for on-screen windows only; read is
        // handed to CallAsync along with the request.
        return ObjectiveC.CallAsync(block => ObjectiveC.RequestContent(
            ObjectiveC.Class("SCShareableContent"),
            ObjectiveC.Selector("getShareableContentExcludingDesktopWindows:onScreenWindowsOnly:completionHandler:"),
            0, 1, block), read);
    }

    /// <summary>
    /// Lazy: elements are read only during enumeration, so callers must finish enumerating while
    /// the array is still valid.
    /// </summary>
    static IEnumerable<nint> Children(nint array)
    {
        var count = ObjectiveC.UInt32(array, ObjectiveC.Selector("count"));
        for (nuint index = 0; index < count; index++)
            yield return ObjectiveC.At(array, ObjectiveC.Selector("objectAtIndex:"), index);
    }

    internal static DisplayChoice Describe(uint id)
    {
        // The copied mode is owned here and released in finally even when a size check throws.
        var mode = CGDisplayCopyDisplayMode(id);
        if (mode == 0) throw new InvalidOperationException("디스플레이 해상도를 읽지 못했습니다.");
        try
        {
            // Pixel rather than point dimensions; the checked casts throw OverflowException above
            // int.MaxValue.
            int width = checked((int)CGDisplayModeGetPixelWidth(mode));
            int height = checked((int)CGDisplayModeGetPixelHeight(mode));
            ValidateSize(width, height);
            return new DisplayChoice(id, width, height);
        }
        finally { CFRelease(mode); }
    }

    static void ValidateSize(int width, int height)
    {
        // Multiplying as long keeps two large ints from overflowing before the comparison.
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
            throw new InvalidDataException("화면 해상도가 지원 범위를 벗어났습니다.");
    }

    static unsafe RawFrame Decode(nint image)
    {
        int width = checked((int)CGImageGetWidth(image));
        int height = checked((int)CGImageGetHeight(image));
        ValidateSize(width, height);
        var pixels = new byte[checked(width * height * 4)];
        var space = CGColorSpaceCreateDeviceRGB();
        if (space == 0) throw new InvalidOperationException("RGB 색 공간을 만들지 못했습니다.");
        try
        {
            // The buffer stays pinned only while the context draws into it, and the context is
            // released before the fixed block ends.
            fixed (byte* data = pixels)
            {
                uint flags = 2 | 8192; // kCGImageAlphaPremultipliedFirst | kCGBitmapByteOrder32Little.
                // With these flags each pixel lands in memory as B, G, R, A with premultiplied
                // alpha, matching RawFrame's Bgra layout; the stride is width*4 with no padding.
                var context = CGBitmapContextCreate((nint)data, (nuint)width, (nuint)height, 8, (nuint)(width * 4), space, flags);
                if (context == 0) throw new InvalidOperationException("미리보기 픽셀을 만들지 못했습니다.");
                try { CGContextDrawImage(context, new Rect(0, 0, width, height), image); }
                finally { CGContextRelease(context); }
            }
        }
        finally { CGColorSpaceRelease(space); }
        return new RawFrame(width, height, pixels);
    }

    /// <summary>
    /// Four doubles, laid out to match the CGRect passed by value to CGContextDrawImage.
    /// </summary>
    readonly record struct Rect(double X, double Y, double Width, double Height);
}
