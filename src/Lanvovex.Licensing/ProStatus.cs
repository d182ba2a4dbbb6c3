namespace Lanvovex.Core;

/// <summary>What the app may do with the Pro token it holds, as LicenseManager.Evaluate works it out.</summary>
public enum ProStatus { Free, Active, GraceOffline, NeedsRefresh }
