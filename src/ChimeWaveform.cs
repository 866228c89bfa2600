/*
 * Loads the embedded intercom startup recording as raw 16-bit little-endian PCM and scales each
 * sample by 1/32768 into floats from -1 up to just under 1.
 */
using System.IO;
using System.Reflection;

namespace ShipComms;

internal static class ChimeWaveform
{
    internal const int SampleRate = 48000;
    internal const float Duration = 1.2f;
    internal const int SampleCount = 57600;
    internal const string ResourceName = "ShipComms.Assets.IntercomStart.pcm";

    internal static float[] Create()
    {
        using var stream = typeof(ChimeWaveform).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException("The intercom startup recording is missing.");
        // The stream must hold exactly 57600 two-byte samples, which is 115200 bytes and matches
        // 1.2 seconds at 48000 Hz.
        if (stream.Length != SampleCount * sizeof(short))
            throw new InvalidDataException("The intercom startup recording has an unexpected length.");

        using var reader = new BinaryReader(stream);
        var samples = new float[SampleCount];
        for (var i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
        return samples;
    }
}
