/*
 * Scales microphone samples in place by a 0–100 volume percentage, using 0 while muted, and stores
 * the resulting peak as a percentage of full scale. Volatile reads and writes let the settings
 * change on one thread while Apply runs on another.
 */
using System;
using System.Threading;
namespace LansaLin.Receiver;

public sealed class MicrophoneLevel
{
    private int volume = 100, muted, peak;
    public int Volume { get => Volatile.Read(ref volume); set => Volatile.Write(ref volume, Math.Clamp(value, 0, 100)); }
    public bool Muted { get => Volatile.Read(ref muted) != 0; set => Volatile.Write(ref muted, value ? 1 : 0); }
    public int Peak => Volatile.Read(ref peak);
    public void Apply(short[] samples)
    {
        var current = Muted ? 0 : Volume;
        var max = 0;
        for (var i = 0; i < samples.Length; ++i)
        {
            // Example: 20000 at volume 50 becomes 10000.
            samples[i] = (short)(samples[i] * current / 100);
            max = Math.Max(max, Math.Abs((int)samples[i]));
        }
        // Full scale is 32768, so a peak of 16384 reports 50 and -32768 reports 100.
        Volatile.Write(ref peak, max * 100 / 32768);
    }
}
