/*
 * Mixes microphone and system audio into 960-sample mono frames. Each source keeps a ring buffer
 * of up to Capacity samples. The Add methods append to it, and stereo input is downmixed by
 * averaging. ReadFrame takes one sample from each source per output slot, applies that source's
 * gain, sums the two and clamps to 16-bit. A source with no buffered samples contributes 0. One
 * lock guards both inputs and their settings.
 */
namespace LansaLin.Broadcast.Media;

public sealed class BroadcastPcmMixer
{
    public const int SampleRate = CLIENT_AUDIO_CONST.SAMPLE_RATE, SamplesPerFrame = 960;
    const int Capacity = SampleRate / 5; // 200ms of bounded audio.
    readonly object gate = new();
    readonly Input microphone = new(), system = new();

    public void SetMicrophoneLevel(float gain, bool muted)
    {
        Configure(microphone, gain, muted);
    }

    public void SetSystemLevel(float gain, bool muted)
    {
        Configure(system, gain, muted);
    }

    void Configure(Input input, float gain, bool muted)
    {
        if (!float.IsFinite(gain) || gain < 0 || gain > 1) throw new ArgumentOutOfRangeException(nameof(gain));
        // Muting or zero gain discards buffered audio so old samples do not play when the input is
        // turned back on.
        lock (gate) { input.Gain = gain; input.Muted = muted; if (muted || gain == 0) input.Clear(); }
    }
    public void AddMicrophone(ReadOnlySpan<short> mono) { lock (gate) microphone.Append(mono, 1); }
    public void AddSystemAudio(ReadOnlySpan<short> interleaved, int channels) {
        if (channels != 1 && channels != 2) throw new ArgumentOutOfRangeException(nameof(channels));
        if (interleaved.Length % channels != 0) throw new ArgumentException("시스템 오디오에 불완전한 프레임이 있습니다.", nameof(interleaved));
        lock (gate) system.Append(interleaved, channels);
    }
    public void ReadFrame(Span<short> output)
    {
        if (output.Length != SamplesPerFrame) throw new ArgumentException("PCM 출력은 20ms 프레임이어야 합니다.", nameof(output));
        // Summing in int and clamping keeps two loud inputs from wrapping: 30000 + 10000 becomes
        // 32767.
        lock (gate) for (int index = 0; index < output.Length; index++) output[index] = (short)Math.Clamp(microphone.Read() + system.Read(), short.MinValue, short.MaxValue);
    }
    public void Clear() { lock (gate) { microphone.Clear(); system.Clear(); } }
    sealed class Input
    {
        readonly short[] buffer = new short[Capacity];
        int head, count;
        internal float Gain = 1;
        internal bool Muted;
        internal void Append(ReadOnlySpan<short> samples, int channels)
        {
            // While muted or at zero gain, incoming audio is dropped rather than buffered.
            if (Muted || Gain == 0) return;
            var frames = samples.Length / channels;
            // Input longer than the buffer keeps only its last Capacity frames.
            if (frames > Capacity) { samples = samples[((frames - Capacity) * channels)..]; frames = Capacity; }
            // When the new frames do not fit, the oldest buffered samples are dropped. With 100
            // free slots and 300 new frames, overflow is 200: head moves 200 ahead and count
            // shrinks by 200 before appending.
            int overflow = Math.Max(0, count + frames - Capacity); head = (head + overflow) % Capacity; count -= overflow;
            for (int frame = 0; frame < frames; frame++) {
                // The stereo average is computed in int, so the sum of two shorts cannot overflow.
                int index = frame * channels; buffer[(head + count) % Capacity] = channels == 1 ? samples[index] : (short)((samples[index] + samples[index + 1]) / 2); count++;
            }
        }
        internal int Read()
        {
            if (count == 0) return 0;
            // Gain is applied on read, so a level change also affects audio already buffered.
            short sample = buffer[head]; head = (head + 1) % Capacity; count--; return (int)MathF.Round(sample * Gain);
        }
        internal void Clear() { head = count = 0; }
    }
}
