namespace Lanvovex.Core.Checkup;

/// <summary>How a checkup finding came out.</summary>
public enum CheckStatus { Good, Warn, Bad }

/// <summary>The fix a finding offers; None when there is nothing to do.</summary>
public enum FixAction { None }
