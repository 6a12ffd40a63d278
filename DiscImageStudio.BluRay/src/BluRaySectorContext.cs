namespace DiscImageStudio.BluRay;

/// <summary>Identifies one 2 KiB payload sector in a Blu-ray image stream.</summary>
public readonly record struct BluRaySectorContext(uint Sector, uint PhysicalSectorNumber, BluRayDiscParameters Disc);
