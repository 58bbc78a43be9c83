/*
 * Holds one drawn board shape as an immutable positional record.
 */
namespace LansaLin.Receiver;
/// <summary>
/// Record equality compares Points by array reference, not contents; Text and Font default to
/// empty.
/// </summary>
public sealed record BoardShape(byte Style, byte Size, uint Color, BoardPoint[] Points, string Text = "", string Font = "");
