/*
 * Names the three optical disc families: CD, DVD and Blu-ray.
 */
using System.Text.Json.Serialization;

namespace DiscImageStudio.Core;

public enum OpticalDiscFamily
{
    Cd,
    Dvd,
    BluRay
}
