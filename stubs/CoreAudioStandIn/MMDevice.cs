// Stand-in for Windows Core Audio: one endpoint of the devices file.
using System.Collections;

namespace NAudio.CoreAudioApi;

/// <summary>An endpoint as the enumerator hands it out.</summary>
public class MMDevice : IDisposable
{
    private AudioSessionManager? _audioSessionManager;

    internal MMDevice(Endpoint endpoint) => Endpoint = endpoint;

    internal Endpoint Endpoint { get; }

    public string ID => Endpoint.Id;

    public string FriendlyName => Endpoint.Name;

    public AudioSessionManager AudioSessionManager => _audioSessionManager ??= new AudioSessionManager(Endpoint);

    public void Dispose()
    {
        _audioSessionManager?.Dispose();
        _audioSessionManager = null;
    }
}

/// <summary>The endpoints that one enumeration found.</summary>
public class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly IReadOnlyList<MMDevice> _devices;

    internal MMDeviceCollection(IReadOnlyList<MMDevice> devices) => _devices = devices;

    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
