using System.Collections.Generic;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    using ProjNet.CoordinateSystems.Transformations;
    using NetTopologySuite.Geometries;

    /// <summary>
    /// Geometry is a NetTopologySuite Point, so each feature carries a single point. Attributes are
    /// keyed by name.
    /// </summary>
    public interface IWFSFeature
    {
        Point Geometry { get; }
        IDictionary<string, object> Attributes { get; }

        /// <summary>
        /// Return the value of the passed attribute name. 
        /// Possible values are double, int, string, datetime, geometry
        /// </summary>
        object GetAttribute(string attributeName);
        /// <summary>
        /// Assigns the attribute value to attribute having the given name. 
        /// Possible values are double, int, string, datetime, geometry
        /// </summary>
        void SetAttribute(string attributeName, object attributeValue);
        /// <summary>
        /// TranslateCoordinates takes a ProjNET transformation, GeometryTranslator a target
        /// coordinate system given as WKT text.
        /// </summary>
        void TranslateCoordinates(ICoordinateTransformation transformation);
        void GeometryTranslator(string targetWkt);
    }
}
