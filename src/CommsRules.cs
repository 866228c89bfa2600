/*
 * Holds the pure rules the runtime applies, with no game objects involved: who may use or take a
 * unit, who hears an intercom or receiver, how loud it is, and how the signal is filtered.
 * UnitState is the shared per-unit record of power and the current speaker's lease. ApparatusState
 * latches an apparatus removal until reset. StartupGate turns a UnitState into Off, Starting or
 * Live by pairing server time with local audio time.
 */
using System;

namespace ShipComms;

internal static class CommsRules
{
    /// <summary>
    /// This is the speaker value for a free microphone.
    /// </summary>
    internal const ulong Nobody = ulong.MaxValue;
    /// <summary>
    /// A speaker must renew within 1.2 seconds or the lease lapses; the startup delay matches the
    /// chime's 1.2-second length.
    /// </summary>
    internal const float LeaseSeconds = 1.2f;
    internal const double StartupSeconds = 1.2;
    internal const float UseRange = 3.5f;
    internal const float ReceiverRange = 16f;
    internal const int NoiseId = 18473;
    internal const int DefaultIntercomCost = 400;
    internal const int DefaultReceiverCost = 100;
    internal const int DefaultAuxiliaryPowerCost = 200;

    internal static bool CanUse(bool alive, bool inShip, bool spawned, bool stored, float distance)
    {
        return alive && inShip && spawned && !stored && distance <= UseRange;
    }

    /// <summary>
    /// A free mic passes, and so does its current holder, so a repeated Begin or a heartbeat renews
    /// the hold instead of failing.
    /// </summary>
    internal static bool CanTakeMic(ulong current, ulong requester) => current == Nobody || current == requester;

    internal static bool CanHearIntercom(bool listenerAlive, bool inside, bool speakerAlive, bool transmitting)
    {
        return listenerAlive && inside && speakerAlive && transmitting;
    }

    internal static bool CanHearReceiver(
        bool listenerAlive,
        bool insideFactory,
        bool powered,
        bool speakerAlive,
        bool usingRadio,
        float distance)
    {
        return listenerAlive && !insideFactory && powered && speakerAlive && usingRadio && distance < ReceiverRange;
    }

    internal static float ReceiverGain(float distance)
    {
        // Gain is full up to distance 2 and falls linearly to zero at 16; at distance 9 it is
        // (16-9)/14 = 0.5.
        return Math.Max(0f, Math.Min(1f, (ReceiverRange - distance) / 14f));
    }

    internal static float ReceiverVoiceGain(float distance, float receiverVolume, bool personalRadioAudible)
    {
        // An audible personal radio forces full gain; otherwise distance gain is scaled by volume,
        // so distance 9 at volume 0.8 gives 0.4.
        return Math.Max(
            ReceiverGain(distance) * receiverVolume,
            personalRadioAudible ? 1f : 0f);
    }

    internal static float ClampPickupRange(float range)
    {
        // Non-finite values fall back to 4, and others are held to 1..12, so 20 becomes 12.
        return float.IsNaN(range) || float.IsInfinity(range) ? 4f : Math.Max(1f, Math.Min(12f, range));
    }

    internal static float PickupGain(bool active, bool alive, bool insideFactory, bool operatorSpeaking, float distance, float range)
    {
        if (!active || !alive || insideFactory) return 0f;
        if (operatorSpeaking) return 1f;
        range = ClampPickupRange(range);
        // Gain is full within a quarter of the range and reaches zero at the range; with range 4
        // and distance 2 it is (4-2)/3 ≈ 0.67.
        return Math.Max(0f, Math.Min(1f, (range - distance) / (range * 0.75f)));
    }

    internal static bool EmitNoise(bool powered, bool validTransmitter, bool speaking, float amplitude)
    {
        // Amplitudes below 0.005 count as silence and raise no noise.
        return powered && validTransmitter && speaking && amplitude >= 0.005f;
    }

    internal static bool CanHearStatic(
        UnitKind kind,
        bool listenerAlive,
        bool insideFactory,
        bool active,
        bool receivedVoice,
        float receiverDistance)
    {
        // Reuses the hearing checks with speaker alive and radio use set to true. The active flag
        // stands in for transmitting on an intercom and for powered on a receiver, and any other
        // kind hears nothing.
        return receivedVoice && (kind == UnitKind.Intercom
            ? CanHearIntercom(listenerAlive, insideFactory, true, active)
            : kind == UnitKind.Receiver && CanHearReceiver(listenerAlive, insideFactory, active, true, true, receiverDistance));
    }

    internal static bool HasApparatusInterference(bool apparatusRemoved, bool enabled, bool auxiliaryPowerOnline)
    {
        return apparatusRemoved && enabled && !auxiliaryPowerOnline;
    }

    internal static int ClampCost(int value)
    {
        return Math.Max(0, Math.Min(100000, value));
    }
}

internal readonly struct SignalProfile
{
    internal readonly float LowPass;
    internal readonly float HighPass;
    internal readonly float Distortion;

    internal SignalProfile(UnitKind kind, float strength, bool apparatusInterference = false)
    {
        // NaN becomes 0 and other values are clamped to 0..1; at strength 0 both kinds give
        // 4000/300 Hz with no distortion.
        strength = float.IsNaN(strength) ? 0f : Math.Max(0f, Math.Min(1f, strength));
        // At full strength an intercom reaches 3300/500 Hz and 0.20 distortion, a receiver 2300/700
        // Hz and 0.36.
        LowPass = 4000f - strength * (kind == UnitKind.Intercom ? 700f : 1700f);
        HighPass = 300f + strength * (kind == UnitKind.Intercom ? 200f : 400f);
        Distortion = strength * (kind == UnitKind.Intercom ? 0.20f : 0.36f);
        // These limits are at least as harsh as either kind reaches at full strength, so under
        // interference strength no longer changes the result; for example, an intercom always ends
        // at 2200/600 Hz and 0.35.
        if (apparatusInterference)
        {
            LowPass = Math.Min(LowPass, kind == UnitKind.Intercom ? 2200f : 1800f);
            HighPass = Math.Max(HighPass, kind == UnitKind.Intercom ? 600f : 700f);
            Distortion = Math.Max(Distortion, kind == UnitKind.Intercom ? 0.35f : 0.45f);
        }
    }
}

internal readonly struct ReceiverPlayback
{
    internal readonly bool Spatial;
    internal readonly float SourceGain;
    internal readonly float AudibleGain;

    /// <summary>
    /// Spatial playback passes the bare volume as source gain, and AudibleGain still reports the
    /// computed loudness; non-spatial playback applies the computed gain directly.
    /// </summary>
    internal ReceiverPlayback(float distance, float volume, bool personalRadioAudible, bool canPositionSource)
    {
        AudibleGain = CommsRules.ReceiverVoiceGain(distance, volume, personalRadioAudible);
        Spatial = !personalRadioAudible && canPositionSource;
        SourceGain = Spatial ? volume : AudibleGain;
    }
}

internal sealed class ApparatusState
{
    internal bool Removed { get; private set; }

    /// <summary>
    /// Only the first move from docked to undocked during a moon, outside the ship, sets Removed
    /// and returns true; every later call returns false until Reset.
    /// </summary>
    internal bool ObservePickup(bool wasDocked, bool isDocked, bool duringMoon, bool inShip)
    {
        if (Removed || !wasDocked || isDocked || !duringMoon || inShip) return false;
        Removed = true;
        return true;
    }

    internal void Reset() => Removed = false;
}

internal sealed class UnitState
{
    internal bool Powered;
    internal ulong Speaker = CommsRules.Nobody;
    internal double Expires;
    internal uint Sequence;
    internal double ReadyAt;
    internal bool StartupCue;

    /// <summary>
    /// A fresh take bumps Sequence so a new session can be told from a renewal, and with the cue on
    /// it sets ReadyAt 1.2 s ahead; a renewal only extends Expires. For example, Begin at 10.0
    /// gives ReadyAt 11.2 and Expires 11.2, and a heartbeat at 10.5 moves Expires to 11.7.
    /// </summary>
    internal bool Begin(ulong sender, double now, bool startCue = true)
    {
        if (!CommsRules.CanTakeMic(Speaker, sender)) return false;
        var changedSpeaker = Speaker == CommsRules.Nobody;
        if (changedSpeaker)
        {
            Sequence++;
            StartupCue = startCue;
            ReadyAt = now + (startCue ? CommsRules.StartupSeconds : 0.0);
        }
        Speaker = sender;
        Expires = now + CommsRules.LeaseSeconds;
        return true;
    }

    internal bool End(ulong sender)
    {
        if (Speaker != sender) return false;
        Speaker = CommsRules.Nobody;
        Expires = 0;
        ReadyAt = 0;
        StartupCue = false;
        return true;
    }

    /// <summary>
    /// Releases the hold when the unit is invalid or the lease has run out; End is given the
    /// current speaker, so it succeeds, and the result is false only when nobody held the mic or
    /// the hold is still good.
    /// </summary>
    internal bool Expire(double now, bool valid)
    {
        return Speaker != CommsRules.Nobody && (!valid || now >= Expires) && End(Speaker);
    }
}

/// <summary>
/// An intercom is Off with no speaker, Starting while the chime plays, and Live once voice is
/// carried.
/// </summary>
internal enum IntercomPhase
{
    Off,
    Starting,
    Live
}

internal sealed class StartupGate
{
    /// <summary>
    /// These fields record the speaker and sequence last observed and the local audio time at which
    /// this client's startup delay ends.
    /// </summary>
    private ulong speaker = CommsRules.Nobody;
    private uint sequence;
    private double localReadyAt;

    internal bool Matches(UnitState state)
    {
        return speaker == state.Speaker && sequence == state.Sequence;
    }

    /// <summary>
    /// Acts only on a new speaker or sequence. A startup period begins only if the server's delay
    /// is still running; a late joiner past ReadyAt gets localReadyAt = audioNow and can go Live at
    /// once. The return value says whether this change began a startup period.
    /// </summary>
    internal bool Observe(UnitState state, double serverNow, double audioNow)
    {
        if (Matches(state)) return false;
        speaker = state.Speaker;
        sequence = state.Sequence;
        var starting = speaker != CommsRules.Nobody && state.StartupCue && serverNow < state.ReadyAt;
        localReadyAt = audioNow + (starting ? CommsRules.StartupSeconds : 0);
        return starting;
    }

    /// <summary>
    /// Live needs this exact session to have been observed, both the server and the local delays to
    /// have passed, and the cue to be silent; anything else keeps the phase at Starting.
    /// </summary>
    internal IntercomPhase Phase(UnitState state, double serverNow, double audioNow, bool cuePlaying)
    {
        if (state.Speaker == CommsRules.Nobody) return IntercomPhase.Off;
        return Matches(state)
            && serverNow >= state.ReadyAt
            && audioNow >= localReadyAt
            && !cuePlaying
            ? IntercomPhase.Live
            : IntercomPhase.Starting;
    }

    internal void Reset()
    {
        speaker = CommsRules.Nobody;
        sequence = 0;
        localReadyAt = 0;
    }
}
