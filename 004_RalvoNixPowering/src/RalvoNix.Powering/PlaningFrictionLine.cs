/*
 * Friction-line options for planing, Schoenherr as 0 and ITTC57 as 1.
 */
namespace RalvoNix.Powering;

public enum PlaningFrictionLine
{
    Schoenherr = 0,
    ITTC57 = 1,
}
