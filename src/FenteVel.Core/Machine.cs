/*
 * Collects facts about a Windows machine from WMI and the registry: its manufacturer and model
 * with any vendor utilities installed, memory layout, the kind of drive a path sits on, and
 * whether game-bar background recording is on. Maker reads the system identity from WMI, then
 * matches InstalledNames against the MakerApps table. MakerAppFor turns a manufacturer string into
 * suggestion text. Each WMI-backed method catches management, COM and access errors and falls back
 * to empty strings, null or Unknown, and no mutable state is shared.
 */
using System.Management;
using Microsoft.Win32;

namespace FenteVel.Core;

/// <summary>
/// Apps holds report names without duplicates, in the order their first matching fragment appears
/// in MakerApps.
/// </summary>
public sealed record MakerInfo(string Manufacturer, string Model, IReadOnlyList<string> Apps);

public static class Machine
{
    // (fragment, the app name to report) for well-known OEM software, matched against installed
    // program names.
    static readonly (string Frag, string Name)[] MakerApps =
    {
        ("LenovoCompanion", "Lenovo Vantage"),
        ("Lenovo Vantage", "Lenovo Vantage"),
        ("LenovoSettings", "Lenovo Vantage"),
        ("Legion Zone", "Legion Zone"),
        ("LegionZone", "Legion Zone"),
        ("Lenovo Legion Toolkit", "Lenovo Legion Toolkit"),
        ("ArmouryCrate", "Armoury Crate"),
        ("Armoury Crate", "Armoury Crate"),
        ("MyASUS", "MyASUS"),
        ("ASUSPCAssistant", "MyASUS"),
        ("OMEN Gaming Hub", "OMEN Gaming Hub"),
        ("OMENCommandCenter", "OMEN Gaming Hub"),
        ("HP Command Center", "HP Command Center"),
        ("HPCommandCenter", "HP Command Center"),
        ("NitroSense", "NitroSense"),
        ("PredatorSense", "PredatorSense"),
        ("MSI Center", "MSI Center"),
        ("MSICenter", "MSI Center"),
        ("Dragon Center", "Dragon Center"),
        ("Alienware Command Center", "Alienware Command Center"),
        ("AlienwareCommandCenter", "Alienware Command Center"),
        ("Dell Power Manager", "Dell Power Manager"),
        ("DellPowerManager", "Dell Power Manager"),
        ("Dell Optimizer", "Dell Optimizer"),
        ("GIGABYTE Control Center", "Gigabyte Control Center"),
        ("AORUS Control Center", "Aorus Control Center"),
        ("Razer Synapse", "Razer Synapse"),
        ("Samsung Settings", "Samsung Settings"),
        ("SamsungSettings", "Samsung Settings"),
    };

    // Manufacturer and model from WMI, plus the manufacturer's vendor software found among
    // installed program names.
    public static MakerInfo Maker()
    {
        // These stay empty when the WMI query fails or returns no rows, so callers get a record
        // rather than an exception.
        var manufacturer = "";
        var model = "";
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            // If several rows come back, the last one's values are kept.
            foreach (ManagementObject o in searcher.Get())
            {
                manufacturer = (o["Manufacturer"] as string ?? "").Trim();
                model = (o["Model"] as string ?? "").Trim();
            }
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { }

        // The names are materialized once because the Any below runs for every table entry and
        // would otherwise re-read the registry each time. For example, a package named
        // LenovoCompanion_… and a DisplayName of Lenovo Vantage both map to Lenovo Vantage, and
        // Distinct keeps only one.
        var names = InstalledNames().ToList();
        var apps = MakerApps
            .Where(a => names.Any(n => n.Contains(a.Frag, StringComparison.OrdinalIgnoreCase)))
            .Select(a => a.Name)
            .Distinct()
            .ToList();
        return new MakerInfo(manufacturer, model, apps);
    }

    // The vendor app to suggest for a manufacturer, or null when the manufacturer is not known.
    public static string? MakerAppFor(string manufacturer)
    {
        // The checks run in order and the first substring hit wins; for example, "ASUSTeK COMPUTER
        // INC." lowercases to text containing "asus" and yields "Armoury Crate or MyASUS". An
        // empty string matches nothing and gives null, while a null argument throws.
        var m = manufacturer.ToLowerInvariant();
        if (m.Contains("lenovo")) return "Lenovo Vantage or Legion Zone";
        if (m.Contains("asus")) return "Armoury Crate or MyASUS";
        if (m.Contains("hp") || m.Contains("hewlett")) return "OMEN Gaming Hub or HP Command Center";
        if (m.Contains("acer")) return "NitroSense or PredatorSense";
        if (m.Contains("micro-star") || m.Contains("msi")) return "MSI Center";
        if (m.Contains("dell") || m.Contains("alienware")) return "Alienware Command Center or Dell Power Manager";
        if (m.Contains("gigabyte") || m.Contains("aorus")) return "Gigabyte Control Center";
        if (m.Contains("razer")) return "Razer Synapse";
        if (m.Contains("samsung")) return "Samsung Settings";
        return null;
    }

    // Every installed program's name, from the Uninstall registry keys of both hives and
    // both registry views plus the current user's packaged (MSIX) installs, which a machine-
    // only scan would miss.
    static IEnumerable<string> InstalledNames()
    {
        // The WOW6432Node path lists 32-bit programs on 64-bit Windows, so both paths are read in
        // each hive.
        string[] keys = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (var path in keys)
            {
                // A hive can lack either path; a null key is skipped rather than treated as an
                // error.
                using var key = hive.OpenSubKey(path);
                if (key is null) continue;
                foreach (var sub in key.GetSubKeyNames())
                {
                    using var app = key.OpenSubKey(sub);
                    // Subkeys without a string DisplayName, or with an empty one, are skipped. The
                    // same program can be yielded more than once across hives and views.
                    if (app?.GetValue("DisplayName") is string name && name.Length > 0)
                        yield return name;
                }
            }
        // Packaged (Store) apps show up here by their package names.
        using var packages = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
        // Package names are yielded raw rather than as display names, which is why MakerApps also
        // holds joined fragments such as ArmouryCrate.
        if (packages is not null)
            foreach (var pkg in packages.GetSubKeyNames())
                yield return pkg;
    }

    // Whether background screen recording (the game bar's recorder) is switched on.
    public static bool BackgroundRecordingOn()
    {
        using var dvr = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\GameDVR");
        using var store = Registry.CurrentUser.OpenSubKey(@"System\GameConfigStore");
        // Recording counts as allowed unless GameDVR_Enabled is an int equal to 0, so a missing
        // key or value counts as on.
        var masterOn = store?.GetValue("GameDVR_Enabled") is not int m || m != 0;
        // Both capture flags must equal exactly 1. For example, with GameDVR_Enabled absent and
        // AppCaptureEnabled set to 1 the result is true, but GameDVR_Enabled set to 0 makes it
        // false whatever the flags say.
        var appOn = dvr?.GetValue("AppCaptureEnabled") is int a && a == 1;
        var onDemand = dvr?.GetValue("HistoricalCaptureEnabled") is int h && h == 1;
        return masterOn && (appOn || onDemand);
    }

    // Memory from WMI: stick count, slot count, total size in GB and the slowest configured speed.
    public static MemoryInfo? Memory()
    {
        try
        {
            using var sticks = new ManagementObjectSearcher("SELECT Capacity, ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory");
            var list = sticks.Get().Cast<ManagementObject>().ToList();
            if (list.Count == 0) return null;
            // Integer division by 2^30 truncates to whole GiB: two 8 GiB sticks give 17179869184
            // bytes, which becomes 16, and a stick without a Capacity adds nothing.
            var total = list.Sum(s => Convert.ToInt64(s["Capacity"] ?? 0L)) / 1_073_741_824;
            // ConfiguredClockSpeed is preferred and Speed is the fallback. Min picks the slowest
            // stick, so any stick reporting neither value drives the result to 0.
            var rate = list.Select(s => Convert.ToInt32(s["ConfiguredClockSpeed"] ?? s["Speed"] ?? 0)).DefaultIfEmpty(0).Min();
            var slots = 0;
            using var arrays = new ManagementObjectSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");
            // Slots are summed across every memory array, so a board reporting two arrays counts
            // both.
            foreach (ManagementBaseObject a in arrays.Get())
                slots += Convert.ToInt32(a["MemoryDevices"] ?? 0);
            return new MemoryInfo(list.Count, slots, total, rate);
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            // Null covers both a query failure and a machine that reports no sticks.
            return null;
        }
    }

    // The kind of drive a file path is on. A disk of unknown type comes back Unknown so
    // nothing is claimed about it.
    public static DriveKind DriveOf(string path)
    {
        var root = Path.GetPathRoot(path);
        // UNC paths such as \\server\share have a root starting with a backslash, and relative
        // paths have an empty root; both return Unknown without querying WMI.
        if (string.IsNullOrEmpty(root) || root.Length < 1 || !char.IsLetter(root[0])) return DriveKind.Unknown;
        var letter = char.ToUpperInvariant(root[0]);
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            uint? diskNumber = null;
            // If several partitions carry the letter, the last one's disk number is kept.
            using (var partitions = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DriveLetter, DiskNumber FROM MSFT_Partition")))
                foreach (ManagementBaseObject o in partitions.Get())
                    if (o["DriveLetter"] is char c && char.ToUpperInvariant(c) == letter)
                        diskNumber = Convert.ToUInt32(o["DiskNumber"]);
            if (diskNumber is null) return DriveKind.Unknown;

            using var disks = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DeviceId, MediaType, BusType FROM MSFT_PhysicalDisk"));
            foreach (ManagementBaseObject o in disks.Get())
                if (string.Equals(o["DeviceId"]?.ToString(), diskNumber.ToString(), StringComparison.Ordinal))
                {
                    var media = Convert.ToInt32(o["MediaType"] ?? 0);
                    var bus = Convert.ToInt32(o["BusType"] ?? 0);
                    // The SSD test runs first, so a disk on that bus type is reported as Ssd
                    // whatever its media type says. A disk that matches neither test falls through
                    // to Unknown.
                    if (media == 4 || bus == 17) return DriveKind.Ssd;   // 4 = SSD, 17 = NVMe
                    if (media == 3) return DriveKind.Hdd;                 // 3 = HDD
                }
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            // Not Windows, or the storage namespace is unavailable: report Unknown.
        }
        return DriveKind.Unknown;
    }
}

/// <summary>
/// BatteryPercent is nullable, so a missing charge reading can be expressed apart from HasBattery.
/// </summary>
public sealed record PowerState(bool HasBattery, PowerSource Source, int? BatteryPercent, bool BatterySaver);
