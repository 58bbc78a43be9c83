/*
 * Names a display by id and pixel size for selection lists.
 */
namespace LansaLin.Broadcast.Region;

internal sealed record DisplayChoice(uint Id, int Width, int Height)
{
    public override string ToString() => $"디스플레이 {Id} · {Width:N0} × {Height:N0} px";
}
