namespace Lanvovex.Core.Models;

/// <summary>A Pro feature that a loaded Pro module brings (IProEntry.Modules).</summary>
public interface IProModule { }

/// <summary>What the host hands a Pro module when it starts it (IProEntry.Start).</summary>
public interface IProHost { }
