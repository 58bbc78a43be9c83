/*
 * Rebuilds the whiteboard from wire packets. Finished shapes go into a list, while a stroke in
 * progress is held as its start event plus its points until an end code turns it into a shape.
 * Access happens under one lock. Snapshot returns a copy that includes the unfinished stroke, so
 * readers see live drawing. Changed is raised outside the lock after each Clear and each fully
 * parsed packet.
 */
using LansaLin.Screen;

namespace LansaLin.Receiver;

public sealed class WhiteboardState
{
    private readonly object gate = new();
    private readonly List<BoardShape> shapes = [];
    private readonly List<BoardPoint> stroke = [];
    private WhiteboardEvent? start;
    public event Action? Changed;
    public BoardShape[] Snapshot { get { lock (gate) { var result = shapes.ToList(); if (start is not null) result.Add(Current()); return [.. result]; } } }
    public void Clear() { lock (gate) { shapes.Clear(); stroke.Clear(); start = null; } Changed?.Invoke(); }
    public void Receive(byte[] payload)
    {
        // A packet whose leading word is not zero is ignored without raising Changed.
        var r = new WireReader(payload); if (r.U16() != 0) return;
        lock (gate) while (r.Remaining > 0)
        {
            var code = r.U16();
            // Bit 0x100 marks a stroke start, and the low byte is the drawing tool, which must not
            // exceed ARROW.
            if ((code & 0x100) != 0)
            {
                if ((code & 0xff) > (byte)DrawStyleType.ARROW) throw new InvalidDataException("판서 도구가 잘못되었습니다.");
                start = new WhiteboardEvent(code, (short)r.U16(), (short)r.U16(), r.U8(), r.U32());
                stroke.Clear(); stroke.Add(new(start.X, start.Y));
            }
            else switch (code)
                {
                    case 1: shapes.Clear(); stroke.Clear(); start = null; break;
                    // Removes the last finished shape and also drops any stroke in progress.
                    case 6: if (shapes.Count > 0) shapes.RemoveAt(shapes.Count - 1); stroke.Clear(); start = null; break;
                    case 3: case 4:
                        var point = new BoardPoint((short)r.U16(), (short)r.U16());
                        if (start is not null)
                        {
                            if (stroke.Count >= 200_000) throw new InvalidDataException("판서 획이 너무 깁니다.");
                            // Keep the origin and replace the moving endpoint instead of
                            // appending the current cursor. This prevents straight-line
                            // tools from leaving the path traveled by the live preview.
                            if ((start.Code & 0xff) != (byte)DrawStyleType.FOLLOW && stroke.Count > 1) stroke[1] = point;
                            else stroke.Add(point);
                            // Code 4 moves the stroke into shapes, while code 3 only updates the
                            // preview; points that arrive with no stroke started are read and
                            // dropped.
                            if (code == 4) { shapes.Add(Current()); start = null; stroke.Clear(); }
                        }
                        break;
                    case 5:
                        var text = r.Text(); var font = r.Text(); var size = r.U8(); var color = r.U32();
                        shapes.Add(new((byte)DrawStyleType.TEXT, size, color, [new((short)r.U16(), (short)r.U16())], text, font));
                        break;
                    default: throw new InvalidDataException("판서 명령이 잘못되었습니다.");
                }
            // A packet that exceeds 10000 shapes throws after its earlier commands have already
            // been applied.
            if (shapes.Count > 10_000) throw new InvalidDataException("판서 항목이 너무 많습니다.");
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Called only while start is set; the points are copied so later edits to stroke don't change
    /// the stored shape.
    /// </summary>
    private BoardShape Current() => new((byte)(start!.Code & 0xff), start.Size, start.Color, [.. stroke]);
}
