namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    /// <summary>
    /// Represents the types of geometric shapes that can be handled.
    /// </summary>
    public enum GeometryType
     {
         /// <summary>
         /// Represents a line string, which is an ordered collection of points connected by line segments.
         /// </summary>
         LineString,
 
         /// <summary>
         /// Represents a point, which is a single location in space.
         /// </summary>
         Point,
 
         /// <summary>
         /// Represents a polygon, which is a closed shape with at least three points, and its boundary is defined by line segments.
         /// </summary>
         Polygon,
     }
 
     /// <summary>
     /// Represents a type of feature in a geographical or spatial context.
     /// </summary>
     public enum FeatureType
     {
         /// <summary>
         /// Represents a generic feature (default type).
         /// </summary>
         Feature
     }
 
}
