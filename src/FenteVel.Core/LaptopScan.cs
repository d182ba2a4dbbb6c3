namespace FenteVel.Core;

/// <summary>
/// What the machine looks like.
/// </summary>
public sealed record LaptopFacts(
    bool IsLaptop,
    PowerState Power,
    string PlanGuid,
    Guid? Mode,
    string DedicatedGpu,
    string BuiltInGpu,
    MemoryInfo Memory,
    DriveKind GameDrive,
    MakerInfo Maker,
    bool Recording,
    IReadOnlyList<GamePin> Pins,
    long BackgroundMb,
    int BackgroundCount,
    string CpuName = "",
    uint? BoostPlugged = null,
    uint? MaxPlugged = null,
    bool MemoryIntegrity = false);

/// <summary>One known game and whether it is pinned.</summary>
public sealed record GamePin(string Name, string Exe, bool Pinned);
