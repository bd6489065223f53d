namespace RalvoNix.Powering;

/// <summary>Validity range of the Savitsky planing method.</summary>
public static class SavitskyLimits
{
    public const double CvMin = 0.6;
    public const double CvMax = 13.0;
    public const double TrimMinDeg = 2.0;
    public const double TrimMaxDeg = 15.0;
    public const double DeadriseMaxDeg = 30.0;
    public const double LambdaMax = 4.0;
}
