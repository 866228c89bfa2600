/*
 * Turns server time into a gain per sender. With interference on, each 0.12-second slice holds one
 * pseudo-random level, with a crossfade to the neighbouring slice near each edge.
 */
using System;

namespace ShipComms;

// Supplies the per-sender, slowly varying interference level.
internal static class InterferenceEnvelope
{
    private const double SliceSeconds = 0.12;
    private const float Edge = 0.08f;

    internal static float Gain(bool interference, double serverTime, ulong sender)
    {
        if (!interference)
        {
            return 1f;
        }
        if (double.IsNaN(serverTime) || double.IsInfinity(serverTime) || serverTime < 0d)
        {
            return 0.55f;
        }
        // At 1.2 s, scaled is 10.0, giving slice 10 with blend 0. Within 0.08 of an edge, t ramps
        // through 0.5 at the boundary; for example, blend 0.96 gives t = 0.25 toward slice 11.
        double scaled = serverTime / SliceSeconds;
        long slice = (long)Math.Floor(scaled);
        float blend = (float)(scaled - slice);
        float current = Sample(slice, sender);
        if (blend < Edge)
        {
            float previous = Sample(slice - 1, sender);
            float t = (blend + Edge) / (2 * Edge);
            return previous + (current - previous) * t;
        }
        if (blend > 1 - Edge)
        {
            float next = Sample(slice + 1, sender);
            float t = (blend - (1 - Edge)) / (2 * Edge);
            return current + (next - current) * t;
        }
        return current;
    }

    private static float Sample(long slice, ulong sender)
    {
        uint value = unchecked((uint)slice * 2654435769u ^ (uint)sender ^ (uint)(sender >> 32));
        value ^= value >> 16;
        value *= 0x7feb352du;
        value ^= value >> 15;
        value *= 0x846ca68bu;
        value ^= value >> 16;
        // A quarter of slices are silent; the rest get a level from 0.48 to 0.60, taken from the
        // hash's second byte.
        return (value & 255) >= 64 ? 0.48f + ((value >> 8) & 255) / 255f * 0.12f : 0f;
    }
}
