/*
 * Records for a whiteboard stroke's start command and a single point.
 */
using System.Buffers.Binary;

namespace LansaLin.Receiver;

public sealed record WhiteboardEvent(ushort Code, short X = 0, short Y = 0, byte Size = 3, uint Color = 0xFFFF0000, string Text = "", string Font = "");
public sealed record BoardPoint(short X, short Y);
