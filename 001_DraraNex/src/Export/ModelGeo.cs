/*
 * Where the model stands on the earth, as the export manifest carries it: latitude and longitude in
 * degrees, the project's rotation from true north in degrees [0, 360), where the values came from,
 * and the site's place name, or null when it has none.
 */
namespace DraraNex.Export;

public sealed record ModelGeo(double Latitude, double Longitude, double RotationDegrees, string Source, string? PlaceName);
