// Stand-in for the app framework's geographic point (SolmeTix.Location), written from its callers.
namespace SolmeTix;

public readonly record struct Location(double Latitude, double Longitude)
{
    public static readonly Location Unknown = new(double.NaN, double.NaN);

    public bool Undefined => double.IsNaN(Latitude) || double.IsNaN(Longitude);
}
