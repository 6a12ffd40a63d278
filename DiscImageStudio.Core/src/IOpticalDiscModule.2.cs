/*
 * A disc module exposes a descriptor and runs jobs asynchronously with optional progress and
 * cancellation.
 */
namespace DiscImageStudio.Core;

public interface IOpticalDiscModule
{
    DiscModuleDescriptor Descriptor { get; }

    Task<DiscJobResult> ExecuteAsync(
        DiscJobRequest request,
        IProgress<DiscJobProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
