/*
 * Immutable voice state; sending needs acceptance and a slot above zero.
 */
namespace LansaLin.Receiver;

public sealed record VoiceSnapshot(bool Invited, bool Accepted, int Slot, int Generation)
{
    public bool CanSend => Accepted && Slot > 0;
}
