/*
 * Names seven NACA foil families with fixed integer values, FourDigitSymmetric as 0.
 */
namespace RalvoNix.Powering.Foil;

public enum NacaFamily
{
    FourDigitSymmetric = 0,
    FourDigitCambered = 1,
    FourDigitModified = 2,
    FiveDigit = 3,
    Series63 = 4,
    Series64 = 5,
    Series65 = 6,
}
