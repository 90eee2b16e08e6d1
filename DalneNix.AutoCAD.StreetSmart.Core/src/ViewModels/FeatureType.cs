/*
 * Enumerations naming the feature kind and the line, point and polygon geometry kinds.
 */
#pragma warning disable CS8669

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public enum FeatureType
    {
        Feature
    }

    public enum GeometryType
    {
        LineString,
        Point,
        Polygon,
    }
}
