/*
 * Loads the saved settings, prints the output and input devices and the current sessions, then
 * runs the microphone, ducking, monitor and mix together for a number of seconds before shutting
 * them down. The microphone is shared: ducking and the mix take it in their constructors, and its
 * raw buffers are passed to the monitor through the handler below. Each second the loop prints the
 * microphone level and every session's volume. After that, each service is disposed and the
 * settings are saved.
 */
using AudioMixer.Audio.Capture;
using AudioMixer.Audio.Devices;
using AudioMixer.Audio.Ducking;
using AudioMixer.Audio.Mixing;
using AudioMixer.Audio.Sessions;
using AudioMixer.Settings;

// The first argument is the run time in seconds, 10 without one; int.Parse throws if it is not a
// whole number.
int seconds = args.Length > 0 ? int.Parse(args[0]) : 10;

var settingsService = new SettingsService();
await settingsService.LoadAsync();
var settings = settingsService.Current;

var devices = new DeviceService();
Console.WriteLine("Output devices: " + string.Join(", ", devices.GetOutputDevices()));
Console.WriteLine("Input devices: " + string.Join(", ", devices.GetInputDevices()));
Console.WriteLine("Outputs for the mix, virtual cables first: " + string.Join(", ", devices.GetVirtualCableDevices()));
Console.WriteLine($"Default output: {devices.GetDefaultOutputDevice()?.ToString() ?? "none"}");
Console.WriteLine($"Default input: {devices.GetDefaultInputDevice()?.ToString() ?? "none"}");

var sessions = new SessionService();
sessions.RefreshSessions();
foreach (var session in sessions.Sessions)
    Console.WriteLine($"Session: {session} volume {session.Volume:0.00}{(session.IsMuted ? " muted" : "")}");

var mic = new MicrophoneCapture();
mic.Start(settings.SelectedMicrophoneDeviceId);
Console.WriteLine(mic.IsCapturing ? $"Microphone: {mic.CaptureFormat}" : "Microphone: not capturing");

var ducking = new DuckingEngine(mic, sessions, settings.Ducking);
ducking.StateChanged += (_, state) => Console.WriteLine($"Ducking: {state}");

var monitor = new MicMonitorService();
monitor.SetOutputDevice(settings.SelectedOutputDeviceId);
mic.RawDataAvailable += (_, e) =>
{
    // Buffers are passed on only once the capture format is known, because the monitor needs it to
    // read the raw bytes.
    if (mic.CaptureFormat is { } format)
        monitor.FeedSamples(format, e.Buffer, e.BytesRecorded);
};
monitor.IsEnabled = true;

var loopback = new LoopbackCaptureService();
var mix = new MixEngine(loopback, mic)
{
    MasterGain = settings.MasterGain,
    LoopbackInputGain = settings.LoopbackInputGain,
    MicGain = settings.MicGain,
    MicEnabled = settings.MicToMix
};
mix.ErrorOccurred += (_, message) => Console.WriteLine($"Mix error: {message}");
if (settings.IsMixingEnabled)
{
    // With no saved output, the default output's id is used; this is null when there is none.
    var source = settings.SelectedOutputDeviceId ?? devices.GetDefaultOutputDevice()?.Id;
    // With no saved cable, the first listed output that DeviceService.IsVirtualCable accepts is
    // used; this is null when none qualifies.
    var cable = settings.VirtualCableDeviceId
        ?? devices.GetVirtualCableDevices().FirstOrDefault(DeviceService.IsVirtualCable)?.Id;
    mix.Start(source, cable);
    // Start can fail and report through ErrorOccurred, so IsMixing is checked before announcing
    // the mix.
    if (mix.IsMixing)
        Console.WriteLine($"Mixing {source}{(mix.MicEnabled ? " and the microphone" : "")} into {cable}");
}

for (int second = 1; second <= seconds; second++)
{
    await Task.Delay(1000);
    var volumes = string.Join(", ", sessions.Sessions.Select(s => $"{s.DisplayName} {s.Volume:0.00}"));
    Console.WriteLine($"{second,3}s  mic {mic.CurrentRms:0.000}  {volumes}");
}

// The mix is disposed ahead of the loopback and microphone it reads from, and the microphone ahead
// of the ducking and monitor that listen to it.
mix.Dispose();
loopback.Dispose();
mic.Dispose();
ducking.Dispose();
monitor.Dispose();
sessions.Dispose();
devices.Dispose();
await settingsService.SaveAsync();
Console.WriteLine("Settings saved");
