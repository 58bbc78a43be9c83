/*
 * Tracks, under one lock, whether the student is invited to speak, has accepted, and which caster
 * slot is theirs. Each change bumps Generation and raises Changed outside the lock.
 */
namespace LansaLin.Receiver;

public sealed class VoiceParticipation
{
    private readonly object gate = new();
    private VoiceSnapshot state = new(false, false, -1, 0);

    public VoiceSnapshot Snapshot { get { lock (gate) return state; } }
    public event Action? Changed;

    public void Invite()
    {
        lock (gate)
        {
            if (state.Invited || state.Accepted) return;
            state = state with { Invited = true, Generation = state.Generation + 1 };
        }
        Changed?.Invoke();
    }
    public bool Accept(int invitation)
    {
        lock (gate)
        {
            // The caller must pass the generation seen at invitation time, so a stale invitation
            // fails after any later change.
            if (!state.Invited || state.Generation != invitation) return false;
            state = state with { Invited = false, Accepted = true, Generation = state.Generation + 1 };
        }
        Changed?.Invoke();
        return true;
    }
    public void SetCaster(ushort slot, uint key, uint me)
    {
        lock (gate)
        {
            // The slot is taken when the key equals me, me is not uint.MaxValue and slot is
            // positive. Otherwise an update for our current slot clears it to -1, and losing the
            // slot also drops acceptance.
            var next = key == me && me != uint.MaxValue && slot > 0 ? slot :
                state.Slot == slot ? -1 : state.Slot;
            if (next == state.Slot) return;
            state = state with
            {
                Slot = next,
                Accepted = next >= 0 && state.Accepted,
                Invited = false,
                Generation = state.Generation + 1
            };
        }
        Changed?.Invoke();
    }
    public void Reset()
    {
        lock (gate) state = new(false, false, -1, state.Generation + 1);
        Changed?.Invoke();
    }
    public bool Allows(int generation)
    {
        lock (gate) return state.CanSend && state.Generation == generation;
    }
}
