// Stand-in for Windows Core Audio: the enumerations and keys of the endpoint API.
namespace NAudio.CoreAudioApi;

/// <summary>Direction of an endpoint.</summary>
public enum DataFlow
{
    Render,
    Capture
}

/// <summary>Role a default endpoint is asked for; every role has the same default here.</summary>
public enum Role
{
    Console,
    Multimedia,
    Communications
}

/// <summary>Endpoint states, combinable as a mask.</summary>
[Flags]
public enum DeviceState
{
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8
}

/// <summary>How an output stream shares its device.</summary>
public enum AudioClientShareMode
{
    Shared,
    Exclusive
}

/// <summary>Names a device property in change notifications, which are never raised here.</summary>
public struct PropertyKey
{
}
