/*
 * Interfaces describing WFS data: a feature with a NetTopologySuite point geometry and a
 * string-keyed attribute dictionary, an attribute table, an enumerable feature collection, and a
 * builder that gathers request type, SRS name, type names, bounding box, filter and extra
 * parameters before producing a URL string.
 */
using System.Collections.Generic;
using NetTopologySuite.Geometries;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    public interface IWFSFeature
    {
        /// <summary>
        /// Typed as Point, so each implementing feature holds a single point location.
        /// </summary>
        Point Geometry { get; }
        IDictionary<string, object> Attributes { get; }
        object GetAttribute(string attributeName);
        void SetAttribute(string attributeName, object attributeValue);
        /// <summary>
        /// Takes a GeoAPI coordinate transformation object.
        /// </summary>
        void TranslateCoordinates(GeoAPI.CoordinateSystems.Transformations.ICoordinateTransformation transformation);
        /// <summary>
        /// Takes the target as a WKT string.
        /// </summary>
        void GeometryTranslator(string targetWkt);
    }
    public interface IWFSAttributesTable
    {
        void AddAttribute(string attributeName, object attributeValue);
        Dictionary<string, object> GetAttributes();
    }
    /// <summary>
    /// Extends IEnumerable, so callers can iterate with foreach.
    /// </summary>
    public interface IWFSFeatureCollection : IEnumerable<IWFSFeature>
    {
        int Count { get; }

        void Add(IWFSFeature feature);
        void AddRange(IEnumerable<IWFSFeature> features);
        void Remove(IWFSFeature feature);
        void Clear();
    }
    /// <summary>
    /// Contract for constructing WFS (Web Feature Service) connection URLs.
    /// </summary>
    public interface IWFSConnectionUrl
    {
        void SetRequestType(string requestType);
        void SetSrsName(string srsName);
        void AddTypeName(string typeName);
        void AddBbox(double minX, double minY, double maxX, double maxY);
        void AddFilter(string filter);
        void AddParameter(string key, string value);
        string BuildUrl();
    }
}
