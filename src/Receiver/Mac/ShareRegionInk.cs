/*
 * Keeps an ink drawing as, for each pixel row, a sorted list of colored horizontal runs, plus an
 * optional bitmap memo. Each edit copies the rows into a builder, rasterizes into it through
 * PaintLine and PaintRun, then publishes a new Drawing with a higher Revision through a volatile
 * write, so Snapshot hands out a whole Drawing rather than a half-edited one. BeginAction pushes
 * the current rows onto a bounded history that Undo pops from. Render composites a Drawing onto a
 * copy of a BGRA frame, scaling drawing coordinates to frame pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace LansaLin.Receiver.Mac;
internal sealed class ShareRegionInk
{
    /// <summary>
    /// Running sum of Cost over every entry in history; BeginAction, Undo and Reset keep it in step
    /// with the list.
    /// </summary>
    long historyBytes;
    internal Drawing Snapshot() => Volatile.Read(ref current);
    /// <summary>
    /// Publishes only when ToImmutable returns a dictionary other than the current one, so no
    /// revision is spent on an unchanged result.
    /// </summary>
    internal void Add(Avalonia.PixelPoint from, Avalonia.PixelPoint to)
    {
        var b = current.Rows.ToBuilder();
        PaintLine(b, from, to, Color, Width);
        var rows = b.ToImmutable();
        if (!ReferenceEquals(rows, current.Rows))
            Volatile.Write(ref current, current with { Revision = current.Revision + 1, Rows = rows });
    }
    /// <summary>
    /// Removes strokes only; the memo and the undo history stay.
    /// </summary>
    internal void Clear() => Volatile.Write(ref current, current with { Revision = current.Revision + 1, Rows = current.Rows.Clear() });
    internal void SetMemo(Memo? memo) => Volatile.Write(ref current, current with { Revision = current.Revision + 1, Memo = memo });
    /// <summary>
    /// Returns the input frame as is when there is nothing to draw; otherwise it works on a copy of
    /// the pixels, so the input frame is left unchanged.
    /// </summary>
    internal LansaLin.Broadcast.Media.BgraFrame Render(LansaLin.Broadcast.Media.BgraFrame frame, Drawing drawing, double scaleX = 1, double scaleY = 1)
    {
        if (drawing.Rows.IsEmpty && drawing.Memo is null) return frame;
        var px = frame.Pixels.ToArray();
        foreach (var (y, runs) in drawing.Rows)
        {
            int top = (int)Math.Floor(y * scaleY);
            if (top >= frame.Height) continue;
            // Each drawing row covers at least one frame row; with scaleY 2, y 3 fills rows 6 and
            // 7.
            int bottom = Math.Min(frame.Height, Math.Max(top + 1, (int)Math.Floor((y + 1) * scaleY)));
            foreach (var run in runs)
            {
                int left = (int)Math.Floor(run.Left * scaleX);
                if (left >= frame.Width) continue;
                // Run.Right is exclusive, so the scaled end is too; each run writes its Color as
                // one 32-bit value per pixel.
                int end = Math.Min(frame.Width, Math.Max(left + 1, (int)Math.Floor(run.Right * scaleX)));
                for (int row = top; row < bottom; row++)
                    MemoryMarshal.Cast<byte, uint>(px.AsSpan(row * frame.Stride + left * 4, (end - left) * 4)).Fill(run.Color);
            }
        }
        // Nearest-neighbour scaling clipped to the frame; OR-ing 0xFF000000 forces every memo
        // pixel opaque.
        if (drawing.Memo is { } memo)
        {
            int x = Math.Clamp((int)Math.Floor(memo.Origin.X * scaleX), 0, frame.Width);
            int top = Math.Max(0, (int)Math.Floor(memo.Origin.Y * scaleY));
            int right = Math.Min(frame.Width, x + (int)Math.Ceiling(memo.Width * scaleX));
            int bottom = Math.Min(frame.Height, top + (int)Math.Ceiling(memo.Height * scaleY));
            for (int target = top; target < bottom; target++)
            {
                // With scaleY 2, target rows top and top+1 both read source row 0; the clamp keeps
                // rounding from reading past the last memo row.
                int source = Math.Min(memo.Height - 1, (int)((target - top) / scaleY));
                var row = MemoryMarshal.Cast<byte, uint>(px.AsSpan(target * frame.Stride + x * 4, (right - x) * 4));
                // Memo pixels are read as rows of Width*4 bytes with no padding.
                var sourceRow = MemoryMarshal.Cast<byte, uint>(memo.Pixels.AsSpan(source * memo.Width * 4, memo.Width * 4));
                for (int i = 0; i < row.Length; i++) row[i] = sourceRow[Math.Min(memo.Width - 1, (int)(i / scaleX))] | 0xFF000000;
            }
        }
        return new(frame.Width, frame.Height, frame.Stride, px);
    }
    /// <summary>
    /// Call before a stroke so Undo can return to the rows as they were. The oldest entries are
    /// dropped while there are more than 32 or the estimated size exceeds 16777216.
    /// </summary>
    internal void BeginAction()
    {
        var snapshot = current.Rows;
        history.AddLast(snapshot);
        historyBytes += Cost(snapshot);
        while (history.Count > 32 || historyBytes > 16777216L)
        {
            historyBytes -= Cost(history.First!.Value);
            history.RemoveFirst();
        }
    }
    /// <summary>
    /// Rough size estimate: 64 per row plus 32 per run, so two rows holding three runs cost 128 +
    /// 96 = 224.
    /// </summary>
    static long Cost(System.Collections.Immutable.ImmutableDictionary<int, System.Collections.Immutable.ImmutableArray<Run>> rows)
        => 64L * rows.Count + 32L * rows.Values.Sum(runs => runs.Length);
    /// <summary>
    /// Restores rows only; the memo stays. With an empty history nothing happens.
    /// </summary>
    internal void Undo()
    {
        if (history.Last is null) return;
        var snapshot = history.Last.Value;
        history.RemoveLast();
        historyBytes -= Cost(snapshot);
        Volatile.Write(ref current, current with { Revision = current.Revision + 1, Rows = snapshot });
    }
    /// <summary>
    /// Clear and SetMemo each raise Revision, so a reset advances it by two.
    /// </summary>
    internal void Reset()
    {
        Clear(); SetMemo(null); history.Clear(); historyBytes = 0;
    }
    /// <summary>
    /// Color 0 makes PaintRun cut the covered spans out of existing runs without adding any, so
    /// this erases a band size pixels wide. It publishes even when nothing was erased.
    /// </summary>
    internal void Erase(Avalonia.PixelPoint from, Avalonia.PixelPoint to, int size)
    {
        var b = current.Rows.ToBuilder(); PaintLine(b, from, to, 0, size);
        Volatile.Write(ref current, current with { Revision = current.Revision + 1, Rows = b.ToImmutable() });
    }
    /// <summary>
    /// l, r, t and bo form the inclusive bounding box of the two points.
    /// </summary>
    internal void Shape(TeacherInkTool tool, Avalonia.PixelPoint from, Avalonia.PixelPoint to)
    {
        var b = current.Rows.ToBuilder();
        int l = Math.Min(from.X, to.X), r = Math.Max(from.X, to.X), t = Math.Min(from.Y, to.Y), bo = Math.Max(from.Y, to.Y);
        switch (tool)
        {
            case TeacherInkTool.Line: PaintLine(b, from, to, Color, Width); break;
            case TeacherInkTool.Arrow:
                PaintLine(b, from, to, Color, Width);
                // Head strokes leave the tip at ±30 degrees, with a length of at least 12 or four
                // times Width: Width 5 gives 20.
                double angle = Math.Atan2(to.Y - from.Y, to.X - from.X), head = Math.Max(12, Width * 4);
                foreach (double a in new[] { angle - Math.PI / 6, angle + Math.PI / 6 })
                    PaintLine(b, to, new((int)Math.Round(to.X - head * Math.Cos(a)), (int)Math.Round(to.Y - head * Math.Sin(a))), Color, Width);
                break;
            case TeacherInkTool.Rectangle:
                PaintLine(b, new(l, t), new(r, t), Color, Width); PaintLine(b, new(r, t), new(r, bo), Color, Width); PaintLine(b, new(r, bo), new(l, bo), Color, Width); PaintLine(b, new(l, bo), new(l, t), Color, Width); break;
            case TeacherInkTool.FilledRectangle:
                // r + 1 because run ends are exclusive.
                for (int row = t; row <= bo; row++) PaintRun(b, row, new(l, r + 1, Color));
                break;
            case TeacherInkTool.Ellipse or TeacherInkTool.FilledEllipse:
                // irx and iry are the radii of the hole left inside an outline, shrunk by Width.
                double cx = (l + r) / 2.0, cy = (t + bo) / 2.0, rx = (r - l + 1) / 2.0, ry = (bo - t + 1) / 2.0, irx = rx - Width, iry = ry - Width;
                for (int y = t; y <= bo; y++)
                {
                    double dy = (y - cy) / ry, x = rx * Math.Sqrt(Math.Max(0, 1 - dy * dy));
                    // For a box from 0 to 9, cx is 4.5 and rx is 5; the middle row gives left
                    // ceil(-0.5)=0 and right floor(9.5)+1=10.
                    int left = (int)Math.Ceiling(cx - x), right = (int)Math.Floor(cx + x) + 1;
                    // Rows above or below the hole, or any row when the hole has collapsed, get
                    // one full span; other rows get the two spans beside the hole.
                    if (tool == TeacherInkTool.FilledEllipse || irx <= 0 || iry <= 0 || Math.Abs(y - cy) >= iry)
                        PaintRun(b, y, new(left, right, Color));
                    else
                    {
                        double inner = irx * Math.Sqrt(Math.Max(0, 1 - Math.Pow((y - cy) / iry, 2)));
                        PaintRun(b, y, new(left, (int)Math.Ceiling(cx - inner), Color));
                        PaintRun(b, y, new((int)Math.Floor(cx + inner) + 1, right, Color));
                    }
                }
                break;
        }
        Volatile.Write(ref current, current with { Revision = current.Revision + 1, Rows = b.ToImmutable() });
    }
    /// <summary>
    /// Bresenham walk between endpoints clamped to 0..8191, stamping a square of clampedWidth at
    /// each step. Width 4 gives before 1 and after 2, covering rows y-1 to y+2. Each row collects
    /// the union of its stamps into a single run before PaintRun writes it.
    /// </summary>
    static void PaintLine(System.Collections.Immutable.ImmutableDictionary<int, System.Collections.Immutable.ImmutableArray<Run>>.Builder rows, Avalonia.PixelPoint from, Avalonia.PixelPoint to, uint color, int width)
    {
        int x = Math.Clamp(from.X, 0, 8191), y = Math.Clamp(from.Y, 0, 8191), tx = Math.Clamp(to.X, 0, 8191), ty = Math.Clamp(to.Y, 0, 8191);
        int dx = Math.Abs(tx - x), dy = -Math.Abs(ty - y), stepX = x < tx ? 1 : -1, stepY = y < ty ? 1 : -1, error = dx + dy;
        int clampedWidth = Math.Clamp(width, 1, 64), before = (clampedWidth - 1) / 2, after = clampedWidth / 2;
        Dictionary<int, Run> marks = new();
        while (true)
        {
            for (int row = Math.Max(0, y - before); row <= Math.Min(8191, y + after); row++)
            {
                Run run = new(Math.Max(0, x - before), Math.Min(8192, x + after + 1), color);
                marks[row] = marks.TryGetValue(row, out var previous) ? new(Math.Min(previous.Left, run.Left), Math.Max(previous.Right, run.Right), color) : run;
            }
            if (x == tx && y == ty) break;
            int doubled = error * 2;
            if (doubled >= dy) { error += dy; x += stepX; }
            if (doubled <= dx) { error += dx; y += stepY; }
        }
        foreach (var (row, mark) in marks) PaintRun(rows, row, mark);
    }
    /// <summary>
    /// Keeps runs in a row non-overlapping and sorted by Left. Clips the mark to 0..8192, trims
    /// existing runs to the parts outside it, adds it unless its color is 0, then joins touching
    /// runs of the same color. Red [0,10) under blue [4,6) becomes red [0,4), blue [4,6), red
    /// [6,10). A row left with no runs is removed, so Rows.IsEmpty means nothing is drawn.
    /// </summary>
    static void PaintRun(System.Collections.Immutable.ImmutableDictionary<int, System.Collections.Immutable.ImmutableArray<Run>>.Builder rows, int row, Run mark)
    {
        if (row is < 0 or >= 8192) return;
        mark = mark with { Left = Math.Max(0, mark.Left), Right = Math.Min(8192, mark.Right) };
        if (mark.Left >= mark.Right) return;
        if (!rows.TryGetValue(row, out var old)) old = [];
        var next = new List<Run>();
        foreach (var existing in old)
        {
            if (existing.Right <= mark.Left || existing.Left >= mark.Right)
            {
                next.Add(existing);
                continue;
            }
            if (existing.Left < mark.Left) next.Add(existing with { Right = mark.Left });
            if (existing.Right > mark.Right) next.Add(existing with { Left = mark.Right });
        }
        if (mark.Color != 0) next.Add(mark);
        next.Sort((a, b) => a.Left.CompareTo(b.Left));
        var merged = System.Collections.Immutable.ImmutableArray.CreateBuilder<Run>();
        foreach (var run in next)
        {
            if (merged.Count > 0 && merged[^1].Right == run.Left && merged[^1].Color == run.Color)
                merged[^1] = merged[^1] with { Right = run.Right };
            else merged.Add(run);
        }
        if (merged.Count == 0) rows.Remove(row);
        else rows[row] = merged.ToImmutable();
    }
    /// <summary>
    /// Replaced whole on every edit and never changed in place.
    /// </summary>
    private Drawing current = new(0, System.Collections.Immutable.ImmutableDictionary<int, System.Collections.Immutable.ImmutableArray<Run>>.Empty);
    internal uint Color { get; set; } = 0xFFFF0000;
    internal int Width { get; set; } = 3;
    private readonly LinkedList<System.Collections.Immutable.ImmutableDictionary<int, System.Collections.Immutable.ImmutableArray<Run>>> history = new();
    /// <summary>
    /// Left is inclusive and Right exclusive.
    /// </summary>
    internal readonly record struct Run(int Left, int Right, uint Color = 0xFFFF0000);
    internal sealed record Memo(Avalonia.PixelPoint Origin, int Width, int Height, byte[] Pixels);
    /// <summary>
    /// Revision grows by one on each publish; Rows is keyed by pixel row.
    /// </summary>
    internal sealed record Drawing(long Revision, System.Collections.Immutable.ImmutableDictionary<int, System.Collections.Immutable.ImmutableArray<Run>> Rows, Memo? Memo = null);
}
