namespace CalraTor.Licensing;

/// <summary>
/// What this machine tells the licensing service about itself: which activation it is, and what
/// version is asking. The device name is for humans, not a secret.
/// </summary>
public sealed record DeviceInfo(string MachineId, string DeviceName, string AppVersion);
