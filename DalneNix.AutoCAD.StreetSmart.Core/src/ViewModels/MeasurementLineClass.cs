/*
 * Classes that a JSON deserializer fills from a line measurement. They describe a feature
 * collection whose features carry a line geometry and measurement properties, plus a crs entry
 * whose properties reuse the same LineProperties type.
 */
using System.Collections.Generic;
using DalneNix.AutoCAD.StreetSmart.ViewModels;


#pragma warning disable CA1416

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public class MeasurementLineClass
    {
        public string type { get; set; }
        public List<LineFeature> features { get; set; }
        public LineCrs crs { get; set; }
    }

    public class LineCrs
    {
        public string type { get; set; }
        public LineProperties properties { get; set; }
    }

    public class LineFeature
    {
        public string type { get; set; }
        public LineGeometry geometry { get; set; }
        public LineProperties properties { get; set; }

    }

    public class LineGeometry
    {
        public string type { get; set; }
        /// <summary>
        /// Each inner list is one vertex, and its elements are object so the numbers keep whatever
        /// type the deserializer produces.
        /// </summary>
        public List<List<object>> coordinates { get; set; }

    }
    public class LineProperties
    {
        public string? id { get; set; }
        public string name { get; set; }
        public string? group { get; set; }
        public List<object>? measureDetails { get; set; }
        public int fontsize { get; set; }
        public int dimension { get; set; }
        public string measurementTool { get; set; }
        public GenericDerivedData derivedData { get; set; }
        public string measureReliability { get; set; }
        public List<object>? pointsWithErrors { get; set; }
        public bool validGeometry { get; set; }
        public List<object>? measurementError { get; set; }
        /// <summary>
        /// A second geometry held inside the properties, typed the same as the feature's own
        /// geometry.
        /// </summary>
        public LineGeometry? wgsGeometry { get; set; }
    }
}
