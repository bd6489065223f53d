/*
 * Two friction-line options with fixed integer values, EcaHoekstra2008 as 0.
 */
namespace RalvoNix.Powering;

public enum FrictionLineKind
{
    EcaHoekstra2008 = 0,
    ITTC57 = 1,
}
