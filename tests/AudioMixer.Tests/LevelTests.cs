/*
 * Checks RMS and decibel conversions on known inputs and the ducking envelope's exponential fall
 * and rise.
 */
using AudioMixer.Audio.Ducking;
using AudioMixer.Audio.Metering;

namespace AudioMixer.Tests;

public class LevelTests
{
    [Fact]
    public void RmsOfFloatAndSixteenBitBuffers()
    {
        var square = Enumerable.Range(0, 100).Select(i => i % 2 == 0 ? 0.5f : -0.5f).ToArray();
        var floatBytes = new byte[square.Length * 4];
        Buffer.BlockCopy(square, 0, floatBytes, 0, floatBytes.Length);
        // Scaling by 32768 turns ±0.5 into ±16384, so the 16-bit path must also read back 0.5.
        var pcm16 = square.SelectMany(s => BitConverter.GetBytes((short)(s * 32768))).ToArray();

        Assert.Equal(0.5f, RmsCalculator.Calculate(square, square.Length), 4);
        Assert.Equal(0.5f, RmsCalculator.Calculate(floatBytes, floatBytes.Length), 4);
        Assert.Equal(0.5f, RmsCalculator.Calculate16Bit(pcm16, pcm16.Length), 4);
    }

    [Fact]
    public void DecibelsOfHalfAndOfSilence()
    {
        Assert.Equal(-6.02f, RmsCalculator.ToDecibels(0.5f), 2);
        // Zero must give a floor of -96 rather than an infinite logarithm; half gives
        // 20·log10(0.5).
        Assert.Equal(-96f, RmsCalculator.ToDecibels(0f));
    }

    [Fact]
    public void EnvelopeFallsWithAttackAndRisesWithRelease()
    {
        // At 100 updates a second, 100 ms is ten updates and 1000 ms a hundred.
        var envelope = new AttackReleaseEnvelope(attackMs: 100, releaseMs: 1000);

        for (int i = 0; i < 10; i++) envelope.Update(0f);
        // Starting from 1, one time constant toward 0 leaves e^-1, about 0.368, which counts as
        // ducked.
        Assert.Equal(MathF.Exp(-1f), envelope.CurrentValue, 3);
        Assert.True(envelope.IsDucked);

        float low = envelope.CurrentValue;
        for (int i = 0; i < 100; i++) envelope.Update(1f);
        // In one time constant the release closes 1 - e^-1 of the remaining gap to 1.
        Assert.Equal(1f - (1f - low) * MathF.Exp(-1f), envelope.CurrentValue, 3);

        for (int i = 0; i < 1000; i++) envelope.Update(1f);
        Assert.False(envelope.IsDucked);
    }
}
