namespace DiscImageStudio.BluRay;

/// <summary>
/// Writes one explicit user-data byte for every sector.
/// </summary>
public sealed class BluRayConstantByteMapping : IBluRayPayloadMapping
{
    public BluRayConstantByteMapping(byte value) => Value = value;

    public byte Value { get; }

    /// <summary>
    /// Ignores the sector context, so every sector receives the same byte.
    /// </summary>
    public void FillScrambledPayload(BluRaySectorContext context, Span<byte> destination)
        => destination.Fill(Value);
}
