using Lanvovex.Core.Models;

namespace Lanvovex.Licensing;

/// <summary>
/// The contract the loaded Pro DLL must fulfil. Kept here, next to the loader, because the
/// loader is the one place that decides whether a module is entitled to run: the DLL never
/// self-activates and the host never instantiates a Pro tab without going through this.
/// </summary>
public interface IProEntry
{
    /// <summary>
    /// The loader never reads this. InstalledVersion comes from the signed manifest, not from the
    /// module itself.
    /// </summary>
    string Version { get; }
    IReadOnlyList<IProModule> Modules { get; }
    /// <summary>Called once, after activation, with everything the module is allowed to touch.</summary>
    void Start(IProHost host) { }
}
