/*
 * Names two station spacing options with fixed values, Uniform as 0.
 */
namespace RalvoNix.Powering.Foil;

public enum StationSpacing
{
    Uniform = 0,
    Curvature = 1,
}
