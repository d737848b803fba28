// Stand-in for Windows Core Audio: the device clock that drives capture and playback.
using System.Diagnostics;

namespace NAudio.CoreAudioApi;

/// <summary>
/// Runs a step on a background thread for each 10 ms of wall-clock time, handing it the number of
/// frames that those 10 ms hold; catches up when it falls behind.
/// </summary>
internal sealed class Pacer
{
    private const int PeriodMs = 10;

    private readonly int _sampleRate;
    private readonly Action<int> _step;
    private readonly Action<Exception?> _finished;
    private readonly ManualResetEventSlim _stop = new();
    private readonly Thread _thread;

    public Pacer(int sampleRate, Action<int> step, Action<Exception?> finished)
    {
        _sampleRate = sampleRate;
        _step = step;
        _finished = finished;
        _thread = new Thread(Run) { IsBackground = true, Name = "Core Audio stand-in" };
        _thread.Start();
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        Exception? error = null;
        try
        {
            for (long n = 1; ; n++)
            {
                var wait = n * PeriodMs - clock.ElapsedMilliseconds;
                if (_stop.Wait((int)Math.Max(0, wait)) || _stop.IsSet) break;
                _step((int)(n * _sampleRate / 100 - (n - 1) * _sampleRate / 100));
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        _finished(error);
    }

    /// <summary>Ends the thread and waits for it, unless called from the thread itself.</summary>
    public void Stop()
    {
        _stop.Set();
        if (Thread.CurrentThread != _thread) _thread.Join();
    }
}
