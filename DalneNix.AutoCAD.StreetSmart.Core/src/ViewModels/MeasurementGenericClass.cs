/*
 * Lower-case property names mirror the keys of a feature collection so a JSON deserializer can
 * bind them. GenericGeometry keeps only the geometry type, so a payload can be read for its types
 * without its coordinates.
 */
using System.Collections.Generic;

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public class MeasurementGenericClass
    {
        public string type { get; set; }
        public List<GenericFeature> features { get; set; }
    }

    public class GenericFeature
    {
        public string type { get; set; }
        public GenericGeometry geometry { get; set; }
    }

    public class GenericGeometry
    {
        public string type { get; set; }
    }


    /// <summary>
    /// Shared by the point and line property classes; coordinateStdevs stays untyped.
    /// </summary>
    public class GenericDerivedData
    {
        public string unit { get; set; }
        public int precision { get; set; }
        public List<object> coordinateStdevs { get; set; }
    }

}
