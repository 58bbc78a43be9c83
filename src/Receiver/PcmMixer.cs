/*
 * Mixes audio from every caster slot. Each slot keeps a ring buffer holding SAMPLE_RATE samples.
 * Add appends a caster's samples. Read pulls up to sampleCount samples from each primed slot and
 * sums them into one block clipped to the 16-bit range. A single lock guards all buffers, heads,
 * counts and primed flags, so Add and Read may run on different threads.
 */
using System;
using System.Linq;
namespace LansaLin.Receiver;

public sealed class PcmMixer
{
    private readonly object gate = new();
    private readonly short[][] buffers = Enumerable.Range(0, GLOBAL_CONST.MAX_CASTER_COUNT).Select(_ => new short[CLIENT_AUDIO_CONST.SAMPLE_RATE]).ToArray();
    private readonly int[] heads = new int[GLOBAL_CONST.MAX_CASTER_COUNT], counts = new int[GLOBAL_CONST.MAX_CASTER_COUNT];
    private readonly bool[] primed = new bool[GLOBAL_CONST.MAX_CASTER_COUNT];

    public void Add(ushort caster, short[] samples)
    {
        if (caster >= buffers.Length) throw new ArgumentOutOfRangeException(nameof(caster));
        lock (gate)
        {
            // When new samples would overflow the ring, the audio still buffered is discarded and
            // writing restarts at position 0.
            if (counts[caster] + samples.Length > buffers[caster].Length) { heads[caster] = counts[caster] = 0; }
            // An input longer than the ring keeps only its last buffer-length samples.
            for (var i = Math.Max(0, samples.Length - buffers[caster].Length); i < samples.Length; ++i)
            {
                buffers[caster][(heads[caster] + counts[caster]) % buffers[caster].Length] = samples[i];
                counts[caster]++;
            }
        }
    }
    public short[] Read(int sampleCount)
    {
        if (sampleCount is < 1 or > 120 * 48) throw new ArgumentOutOfRangeException(nameof(sampleCount));
        var result = new int[sampleCount];
        lock (gate)
        {
            for (var caster = 0; caster < buffers.Length; ++caster)
            {
                // A slot joins the mix only after 4800 samples are buffered. It stays primed until
                // a read finds fewer samples than requested, then must refill to 4800.
                if (!primed[caster] && counts[caster] < 100 * 48) continue;
                primed[caster] = true;
                var available = Math.Min(sampleCount, counts[caster]);
                // Sums go into int, e.g. casters at 20000 and 15000 give 35000, which is clamped
                // to 32767 below.
                for (var i = 0; i < available; ++i) result[i] += buffers[caster][(heads[caster] + i) % buffers[caster].Length];
                heads[caster] = (heads[caster] + available) % buffers[caster].Length; counts[caster] -= available;
                if (available < sampleCount) primed[caster] = false;
            }
        }
        return result.Select(value => (short)Math.Clamp(value, short.MinValue, short.MaxValue)).ToArray();
    }
    /// <summary>
    /// Buffer contents are left in place; zeroed counts make them unreadable.
    /// </summary>
    public void Clear() { lock (gate) { Array.Clear(heads); Array.Clear(counts); Array.Clear(primed); } }
    public void ClearCaster(ushort caster)
    {
        if (caster >= buffers.Length) throw new ArgumentOutOfRangeException(nameof(caster));
        lock (gate) { heads[caster] = counts[caster] = 0; primed[caster] = false; }
    }
}
