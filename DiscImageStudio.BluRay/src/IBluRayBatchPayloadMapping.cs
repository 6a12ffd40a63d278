namespace DiscImageStudio.BluRay;

/// <summary>Payload mapping that can also fill complete scrambled clusters.</summary>
internal interface IBluRayBatchPayloadMapping : IBluRayPayloadMapping
{
    bool CanGenerateInParallel(BluRayDiscParameters disc);
    bool TryFillScrambledCluster(BluRayDiscParameters disc, uint firstSector,
        Span<byte> destination, CancellationToken cancellationToken);
}
