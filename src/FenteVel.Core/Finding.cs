using Lanvovex.Core.Checkup;

namespace FenteVel.Core;

/// <summary>
/// One line of the checkup: what was measured, what it means, and how to fix it.
/// </summary>
public sealed record Finding(
    string Id,
    string Title,
    CheckStatus Status,
    string Detail,
    FixAction Fix = FixAction.None,
    string FixLabel = null);
