using AudioMixer.Audio.Capture;
using AudioMixer.Audio.Devices;
using AudioMixer.Audio.Ducking;
using AudioMixer.Audio.Mixing;
using AudioMixer.Audio.Sessions;
using AudioMixer.Settings;

namespace AudioMixer.Tests;

[Collection("Devices")]
public class DeviceJobTests
{
    private const string Microphone = "{'id':'mic','name':'Microphone (USB Audio)','flow':'Capture','default':true,'file':'voice.wav'}";

    [Fact]
    public void DevicesAreListedWithTheCableFirstAndTheDefaultsFound()
    {
        new DeviceRig().Wav("voice.wav", new float[160], 16000).Devices("{'devices':[" + Microphone + "," +
            "{'id':'speakers','name':'Speakers (HD Audio)','flow':'Render','default':true}," +
            "{'id':'cable','name':'CABLE Input (VB-Audio Virtual Cable)','flow':'Render'}," +
            "{'id':'old-headset','name':'Headset','flow':'Render','state':'Unplugged'}]}");
        using var devices = new DeviceService();

        // The unplugged headset is left out, so only the two active render devices are listed, in
        // file order.
        Assert.Equal(["speakers", "cable"], devices.GetOutputDevices().Select(d => d.Id));
        Assert.Equal(["mic"], devices.GetInputDevices().Select(d => d.Id));
        // The cable comes first in the virtual cable list even though the file lists it after the
        // speakers.
        Assert.Equal("cable", devices.GetVirtualCableDevices()[0].Id);
        Assert.Equal("speakers", devices.GetDefaultOutputDevice()?.Id);
        Assert.Equal("mic", devices.GetDefaultInputDevice()?.Id);

        Environment.SetEnvironmentVariable("COREAUDIO_DEVICES", Path.Combine(Path.GetTempPath(), "no-such-devices.json"));
        using var none = new DeviceService();
        Assert.Null(none.GetDefaultOutputDevice());
    }

    [Fact]
    public void MicrophoneLevelRisesAndHoldsItsPeak()
    {
        new DeviceRig().Wav("voice.wav", Signals.Sine(440, 16000, 16000), 16000)
            .Devices("{'devices':[" + Microphone + "]}");
        using var mic = new MicrophoneCapture();
        var levels = new List<float>();
        mic.RmsUpdated += (_, level) => { lock (levels) levels.Add(level); };

        mic.Start("mic");
        Assert.True(DeviceRig.Until(() => { lock (levels) return levels.Count >= 10; }));

        float[] first;
        lock (levels) first = levels.Take(10).ToArray();
        Assert.True(mic.IsCapturing);
        // The levels must never fall, because ordering them leaves them unchanged, and the tenth
        // must be above the first: the level climbs as the tone starts.
        Assert.Equal(first.Order(), first);
        Assert.True(first[9] > first[0]);
        // The held peak is never below the latest level.
        Assert.True(mic.PeakHold >= first[9]);

        // Starting again on an unknown id ends the earlier capture and leaves no format.
        mic.Start("no-such-mic");
        Assert.False(mic.IsCapturing);
        Assert.Null(mic.CaptureFormat);
    }

    [Fact]
    public void SessionsAreListedControlledMeteredAndRemovedWhenTheyEnd()
    {
        var tone = Signals.Sine(440, 8000, 8000);
        new DeviceRig().Wav("music.wav", tone, 8000).Wav("chat.wav", tone, 8000)
            .Devices("{'devices':[{'id':'speakers','name':'Speakers','flow':'Render','default':true,'sessions':[" +
                "{'id':'system','pid':0,'name':'System Sounds'}," +
                "{'id':'music','pid':4242,'name':'Music Player','volume':0.8,'file':'music.wav'}," +
                "{'id':'chat','pid':4343,'name':'Chat','file':'chat.wav','endMs':800}]}]}");
        var service = new SessionService();
        var removed = new List<string>();
        service.SessionRemoved += (_, s) => { lock (removed) removed.Add(s.SessionId); };

        service.RefreshSessions();
        // The System Sounds entry has pid 0 and no file, and it is not listed; the still-running
        // chat session is.
        Assert.Equal(["chat", "music"], service.Sessions.Select(s => s.SessionId).Order());

        var music = service.Sessions.Single(s => s.SessionId == "music");
        Assert.Equal(0.8f, music.Volume);
        // The music tone's peak scaled by its 0.8 volume must pass 0.3; Until polls because the
        // meter reads the last 10 ms played.
        Assert.True(DeviceRig.Until(() => music.PeakValue > 0.3f));
        music.Volume = 0.3f;
        music.IsMuted = true;
        // A second service gets its own wrappers, which see the new volume and mute, so these
        // values belong to the session and not to the wrapper that set them.
        var other = new SessionService();
        other.RefreshSessions();
        var again = other.Sessions.Single(s => s.SessionId == "music");
        Assert.Equal(0.3f, again.Volume);
        Assert.True(again.IsMuted);
        // A muted session meters 0 whatever its volume.
        Assert.Equal(0f, again.PeakValue);

        Assert.True(DeviceRig.Until(() => { lock (removed) return removed.Contains("chat"); }));
        Assert.Equal(["music"], service.Sessions.Select(s => s.SessionId));
        service.Dispose();
        other.Dispose();
    }

    [Fact]
    public void SessionThatStartsAfterARefreshIsAdded()
    {
        new DeviceRig().Wav("game.wav", Signals.Sine(440, 8000, 800), 8000)
            .Devices("{'devices':[{'id':'speakers','name':'Speakers','flow':'Render','default':true," +
                "'sessions':[{'id':'game','pid':4545,'name':'Game','file':'game.wav','startMs':300}]}]}");
        var service = new SessionService();
        var added = new List<string>();
        service.SessionAdded += (_, s) => { lock (added) added.Add(s.SessionId); };

        service.RefreshSessions();
        // At refresh the game has not reached its startMs of 300, so nothing is listed yet.
        Assert.Empty(service.Sessions);

        Assert.True(DeviceRig.Until(() => { lock (added) return added.Contains("game"); }));
        Assert.Equal(["game"], service.Sessions.Select(s => s.SessionId));
        service.Dispose();
    }

    [Fact]
    public void DuckingLowersOtherAppsWhileTheMicIsLoudAndPutsThemBack()
    {
        new DeviceRig().Wav("voice.wav", DeviceRig.Burst(440, 16000, 0.5, 2), 16000)
            .Wav("music.wav", Signals.Sine(300, 8000, 8000), 8000)
            .Devices("{'devices':[" + Microphone + ",{'id':'speakers','name':'Speakers','flow':'Render','default':true," +
                "'sessions':[{'id':'music','pid':4242,'name':'Music','volume':0.8,'file':'music.wav'}]}]}");
        using var mic = new MicrophoneCapture();
        var sessions = new SessionService();
        sessions.RefreshSessions();
        // A reduction factor of 0.25 takes music at 0.8 down to 0.8 × 0.25 = 0.2, hence the
        // 0.19–0.21 range below.
        var settings = new DuckingSettings { ReductionFactor = 0.25f, AttackMs = 20, ReleaseMs = 20, HoldMs = 50, AttackFrameCount = 2 };
        using var engine = new DuckingEngine(mic, sessions, settings);
        var music = sessions.Sessions.Single();

        mic.Start("mic");
        Assert.True(DeviceRig.Until(() => engine.State == DuckingState.Ducked));
        Assert.InRange(music.Volume, 0.19f, 0.21f);
        Assert.True(DeviceRig.Until(() => engine.State == DuckingState.Idle));
        // After the burst ends and the hold and release pass, the volume from before the duck is
        // put back.
        Assert.Equal(0.8f, music.Volume, 3);

        // A volume set by the user while idle must survive disabling, so disabling restores
        // nothing when no duck is active.
        music.Volume = 0.5f;
        engine.IsEnabled = false;
        Assert.Equal(0.5f, music.Volume, 3);
        engine.IsEnabled = true;

        // Starting the capture again plays the voice file from its start, which triggers a new
        // duck.
        mic.Start("mic");
        Assert.True(DeviceRig.Until(() => engine.State == DuckingState.Ducked));
        mic.Stop();
        // Disabling in the middle of a duck restores the 0.5 held before it and returns to Idle,
        // even with the microphone stopped.
        engine.IsEnabled = false;
        Assert.Equal(0.5f, music.Volume, 3);
        Assert.Equal(DuckingState.Idle, engine.State);

        engine.IsEnabled = true;
        mic.Start("mic");
        Assert.True(DeviceRig.Until(() => engine.State == DuckingState.Ducked));
        mic.Stop();
        // Turning ducking off through new settings behaves the same as setting IsEnabled to false.
        engine.UpdateSettings(new DuckingSettings { IsEnabled = false });
        Assert.Equal(0.5f, music.Volume, 3);
        Assert.Equal(DuckingState.Idle, engine.State);

        music.Volume = 0.6f;
        // Disposing while idle leaves the user's latest volume of 0.6 untouched.
        engine.Dispose();
        Assert.Equal(0.6f, music.Volume, 3);
        sessions.Dispose();
    }

    [Fact]
    public void MonitorPlaysTheVoiceAndItsEcho()
    {
        var rig = new DeviceRig().Wav("voice.wav", DeviceRig.Burst(1000, 16000, 0.1, 1.5), 16000)
            .Devices("{'devices':[" + Microphone + ",{'id':'speakers','name':'Speakers','flow':'Render','default':true,'out':'speakers-out.wav'}]}");

        float[] Monitor(bool echo)
        {
            using var mic = new MicrophoneCapture();
            // The echo repeats the voice 300 ms later at half level; only EchoEnabled changes
            // between the two runs.
            using var monitor = new MicMonitorService { EchoEnabled = echo, EchoDelayMs = 300, EchoMix = 0.5f, IsEnabled = true };
            monitor.SetOutputDevice("speakers");
            mic.RawDataAvailable += (_, e) => monitor.FeedSamples(mic.CaptureFormat!, e.Buffer, e.BytesRecorded);
            mic.Start("mic");
            Thread.Sleep(800);
            mic.Stop();
            monitor.Dispose();
            return rig.ReadOut("speakers-out.wav", out _);
        }

        foreach (var echo in new[] { false, true })
        {
            var played = Monitor(echo);
            // The onset is the first sample above 0.1, where the direct voice begins in the
            // speakers' out file.
            int onset = Array.FindIndex(played, s => Math.Abs(s) > 0.1f);
            Assert.True(onset >= 0);
            // The window starts 4000 samples after the onset and covers the next 3200. It must
            // stay near silent without echo and carry the repeated voice with it.
            float echoPeak = played.Skip(onset + 4000).Take(3200).Select(Math.Abs).DefaultIfEmpty().Max();
            if (echo) Assert.True(echoPeak > 0.1f);
            else Assert.True(echoPeak < 0.01f);
        }
    }

    [Fact]
    public void MixSendsLoopbackAndMicToTheCable()
    {
        var rig = new DeviceRig()
            .Wav("voice.wav", Signals.Sine(1000, 48000, 96000, 0.4f, 2), 48000, 2)
            .Wav("music.wav", Signals.Sine(300, 48000, 96000, 0.2f, 2), 48000, 2)
            .Devices("{'devices':[{'id':'mic','name':'Microphone','flow':'Capture','default':true,'file':'voice.wav'}," +
                "{'id':'speakers','name':'Speakers','flow':'Render','sessions':[{'id':'music','pid':4242,'name':'Music','file':'music.wav'}]}," +
                "{'id':'cable','name':'CABLE Input (VB-Audio Virtual Cable)','flow':'Render','default':true,'out':'cable-out.wav'}]}");
        using var mic = new MicrophoneCapture();
        var loopback = new LoopbackCaptureService();
        using var mix = new MixEngine(loopback, mic);
        var errors = new List<string>();
        mix.ErrorOccurred += (_, message) => errors.Add(message);
        mic.Start("mic");

        foreach (var micEnabled in new[] { true, false })
        {
            // Both passes use the same engine, so the mix can be stopped and started again with
            // another microphone setting.
            mix.MicEnabled = micEnabled;
            mix.Start("speakers", "cable");
            Assert.True(mix.IsMixing);
            Thread.Sleep(600);
            mix.Stop();

            var sent = rig.ReadOut("cable-out.wav", out _);
            // The music's 0.2 amplitude reaches the cable unchanged in both passes. The 1000 Hz
            // voice at 0.4 appears only while the mic is enabled, and is near zero otherwise.
            Assert.InRange(Signals.Amplitude(sent, 300, 48000, 2), 0.15, 0.25);
            Assert.InRange(Signals.Amplitude(sent, 1000, 48000, 2), micEnabled ? 0.3 : 0, micEnabled ? 0.5 : 0.01);
        }
        // Start with no cable still mixes and raises no error.
        mix.Start("speakers", null);
        Assert.True(mix.IsMixing);
        mix.Stop();
        Assert.Empty(errors);

        // Using the same device as both the loopback source and the cable fails: one error is
        // raised, mixing stays off, and the loopback capture is left stopped.
        mix.Start("cable", "cable");
        Assert.Single(errors);
        Assert.False(mix.IsMixing);
        Assert.False(loopback.IsCapturing);
    }

    [Fact]
    public void MixConvertsAMonoMicAtAnotherRateToTheLoopbackLayout()
    {
        // The microphone is mono at 44.1 kHz, while the loopback is stereo at 48 kHz and carries
        // only a silent session. The cable therefore holds just the converted voice.
        var rig = new DeviceRig()
            .Wav("voice.wav", Signals.Sine(440, 44100, 88200), 44100)
            .Wav("silence.wav", new float[9600], 48000, 2)
            .Devices("{'devices':[" + Microphone + ",{'id':'speakers','name':'Speakers','flow':'Render','default':true," +
                "'sessions':[{'id':'quiet','pid':4242,'name':'Quiet','file':'silence.wav'}]}," +
                "{'id':'cable','name':'CABLE Input','flow':'Render','out':'cable-out.wav'}]}");
        using var mic = new MicrophoneCapture();
        using var mix = new MixEngine(new LoopbackCaptureService(), mic);
        mic.Start("mic");

        mix.Start("speakers", "cable");
        Thread.Sleep(800);
        mix.Stop();

        // 48000 × 2 / 5 = 19200 stereo samples, that is 9600 frames, or the first 0.2 s, are
        // skipped before measuring.
        var sent = rig.ReadOut("cable-out.wav", out var format).Skip(48000 * 2 / 5).ToArray();
        Assert.Equal(2, format.Channels);
        // A crossing rate near 440 on both channels shows the mono voice was copied to each
        // channel and resampled without changing its pitch.
        for (int channel = 0; channel < 2; channel++)
            Assert.InRange(Signals.CrossingRate(sent, 48000, 2, channel), 400, 480);
    }
}
