// Stand-in for Windows Core Audio: lists the devices of the devices file.
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi;

/// <summary>
/// Finds endpoints by flow and state, by role or by id; every enumerator sees the same devices.
/// </summary>
public class MMDeviceEnumerator : IDisposable
{
    private readonly DeviceSystem _system = DeviceSystem.Current;
    private readonly List<IMMNotificationClient> _clients = new();

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
        new(_system.Endpoints
            .Where(e => e.Flow == dataFlow && (e.State & dwStateMask) != 0)
            .Select(e => new MMDevice(e))
            .ToList());

    /// <summary>The device marked default for the flow, for every role; throws when there is none.</summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        new(_system.Endpoints.FirstOrDefault(e => e.IsDefault && e.Flow == dataFlow) ?? throw DeviceSystem.NotFound());

    public MMDevice GetDevice(string id) => new(_system.Find(id));

    public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        _clients.Add(client);
        return 0;
    }

    public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        _clients.Remove(client);
        return 0;
    }

    public void Dispose()
    {
        _clients.Clear();
    }
}
