namespace FenteVel.Core;

/// <summary>Installed memory: sticks fitted, slots on the board, total size and the slowest configured speed.</summary>
public sealed record MemoryInfo(int Sticks, int Slots, long TotalGb, int SpeedMhz);

/// <summary>The kind of drive a path is on.</summary>
public enum DriveKind { Unknown, Ssd, Hdd }

/// <summary>Where the power comes from.</summary>
public enum PowerSource { Battery, Plugged }
