/*
 * Records the outcome of one module command run, where an exit code of zero counts as success.
 */
using System.Numerics;

namespace DiscImageStudio.Core;

public sealed record DiscJobResult(string ModuleId, string Command, int ExitCode, string? Summary = null, string? OutputPath = null)
{
    public bool Succeeded => ExitCode == 0;
}
