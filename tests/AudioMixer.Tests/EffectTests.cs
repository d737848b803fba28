/*
 * Feeds each DSP effect provider a generated mono float signal and checks one measurable trait of
 * its output: band gain and bypass, echo delay, a reverb tail and its decay, and pitch doubling.
 */
using AudioMixer.Audio.DSP;

namespace AudioMixer.Tests;

public class EffectTests
{
    private const int Rate = 44100;

    [Fact]
    public void EqualizerRaisesABandAndPassesThroughWhenDisabled()
    {
        var tone = Signals.Sine(1500, Rate, Rate / 2, 0.1f);

        var raised = new EqualizerWaveProvider(Signals.Provider(tone, Rate)) { IsEnabled = true };
        raised.SetBandGain(2, 12f);
        var bypassed = new EqualizerWaveProvider(Signals.Provider(tone, Rate)) { IsEnabled = false };
        bypassed.SetBandGain(2, 12f);

        // Skipping 100 ms leaves out the filter's start-up; band 2 must cover 1500 Hz for the RMS
        // to exceed three times the input's.
        Assert.True(Signals.Rms(Signals.Read(raised, tone.Length).Skip(Rate / 10)) > 3 * Signals.Rms(tone));
        Assert.Equal(tone, Signals.Read(bypassed, tone.Length));
    }

    [Fact]
    public void EchoRepeatsAnImpulseAfterTheDelay()
    {
        var impulse = new float[Rate / 2];
        impulse[0] = 1f;
        var echo = new EchoWaveProvider(Signals.Provider(impulse, Rate)) { IsEnabled = true, DelayMs = 100, Mix = 0.5f };

        var output = Signals.Read(echo, impulse.Length);

        // 100 ms at 44100 Hz is 4410 samples; at Mix 0.5 the impulse and its repeat both read 0.5,
        // with silence between them.
        int delay = Rate / 10;
        Assert.Equal(0.5f, output[0], 3);
        Assert.Equal(0.5f, output[delay], 3);
        Assert.All(output.Skip(1).Take(delay - 1), s => Assert.Equal(0f, s));
    }

    [Fact]
    public void ReverbLeavesATailAfterTheInputStops()
    {
        var input = new float[Rate];
        Array.Copy(Signals.Sine(440, Rate, Rate / 10), input, Rate / 10);
        var reverb = new ReverbWaveProvider(Signals.Provider(input, Rate)) { IsEnabled = true };

        var tail = Signals.Read(reverb, input.Length).Skip(Rate / 10 + 100).Take(Rate / 10);

        Assert.True(Signals.Rms(tail) > 0.01f);

        // Half a second of 0.1 then ten seconds of silence; even at full room size, the last
        // second must drop below a tenth of the RMS of the second just after the input stops.
        var held = Enumerable.Repeat(0.1f, Rate / 2).Concat(new float[Rate * 10]).ToArray();
        var fullRoom = new ReverbWaveProvider(Signals.Provider(held, Rate)) { IsEnabled = true, RoomSize = 1f };
        var output = Signals.Read(fullRoom, held.Length);
        Assert.True(Signals.Rms(output.TakeLast(Rate)) < 0.1f * Signals.Rms(output.Skip(Rate / 2).Take(Rate)));
    }

    [Fact]
    public void PitchShiftUpAnOctaveDoublesTheFrequency()
    {
        var tone = Signals.Sine(440, Rate, Rate * 2);
        var pitch = new PitchShiftWaveProvider(Signals.Provider(tone, Rate)) { IsEnabled = true, Semitones = 12 };

        var output = Signals.Read(pitch, tone.Length).Skip(Rate / 2).ToArray();

        // The first half second is skipped, and the range brackets 880 Hz, an octave above 440.
        Assert.InRange(Signals.CrossingRate(output, Rate), 830, 930);
    }
}
