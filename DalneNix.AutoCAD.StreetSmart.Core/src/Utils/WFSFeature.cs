using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    using NetTopologySuite.Geometries;
    using ProjNet.CoordinateSystems;
    using ProjNet.CoordinateSystems.Transformations;

    /// <summary>
    /// One WFS feature: a single point, the srsName its coordinates are given in, and its
    /// attributes keyed by name (case-sensitive, as XML names are).
    /// </summary>
    public class WFSFeature : IWFSFeature
    {
        /// <summary>
        /// The system assumed for a point whose answer names no srsName.
        /// </summary>
        private const int DefaultEpsgCode = 4326;

        private readonly Dictionary<string, object> _attributes = new Dictionary<string, object>(StringComparer.Ordinal);

        public WFSFeature(Point geometry, string srsName)
        {
            Geometry = geometry;
            SrsName = srsName;
        }

        public Point Geometry { get; private set; }

        public IDictionary<string, object> Attributes => _attributes;

        /// <summary>
        /// The srsName the point's coordinates are given in, as the answer wrote it, for example
        /// "EPSG:28992" or "urn:ogc:def:crs:EPSG::28992"; null when the answer named none. After a
        /// translation it names the target system.
        /// </summary>
        public string SrsName { get; private set; }

        /// <summary>
        /// Returns null for a missing name.
        /// </summary>
        public object GetAttribute(string attributeName)
        {
            if (attributeName == null)
                return null;
            return _attributes.TryGetValue(attributeName, out object value) ? value : null;
        }

        /// <summary>
        /// Adds the attribute, or replaces the value of an existing one.
        /// </summary>
        public void SetAttribute(string attributeName, object attributeValue)
        {
            _attributes[attributeName] = attributeValue;
        }

        /// <summary>
        /// Transforms X and Y with the transformation's math transform. Z is kept as given: the
        /// answer's height is not an ellipsoidal height, so a datum shift must not move it.
        /// SrsName then names the transformation's target system when that carries an authority
        /// code.
        /// </summary>
        public void TranslateCoordinates(ICoordinateTransformation transformation)
        {
            if (transformation == null || Geometry == null || Geometry.IsEmpty)
                return;
            try
            {
                Coordinate source = Geometry.Coordinate;
                (double x, double y) = transformation.MathTransform.Transform(source.X, source.Y);
                Coordinate target = double.IsNaN(source.Z) ? new Coordinate(x, y) : new CoordinateZ(x, y, source.Z);
                Geometry = new Point(target);

                CoordinateSystem targetCs = transformation.TargetCS;
                if (targetCs != null && !string.IsNullOrEmpty(targetCs.Authority) && targetCs.AuthorityCode > 0)
                    SrsName = targetCs.Authority + ":" + targetCs.AuthorityCode.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, $"TranslateCoordinates failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Re-projects the point from its srsName (EPSG:4326 when none) into the system the WKT
        /// describes. The point stays unchanged when the WKT carries the same EPSG code as the
        /// srsName. ProjNET holds no EPSG database, so EPSG:4326 is the only source system that
        /// can be resolved; for any other source, and for WKT that cannot be read, the point is
        /// left as it is and the reason logged.
        /// </summary>
        public void GeometryTranslator(string targetWkt)
        {
            if (Geometry == null || Geometry.IsEmpty)
                return;
            try
            {
                CoordinateSystem targetCs = new CoordinateSystemFactory().CreateFromWkt(targetWkt);
                if (targetCs == null)
                {
                    Logger.LogAction(Logger.LogLev.LogError, $"GeometryTranslator: the target WKT is not a coordinate system: {targetWkt}");
                    return;
                }

                int sourceCode = GetEpsgCode(SrsName);
                if (sourceCode == 0)
                {
                    Logger.LogAction(Logger.LogLev.LogError, $"GeometryTranslator: srsName '{SrsName}' names no EPSG code, the point is left unchanged.");
                    return;
                }

                bool targetIsEpsg = string.Equals(targetCs.Authority, "EPSG", StringComparison.OrdinalIgnoreCase);
                if (targetIsEpsg && targetCs.AuthorityCode == sourceCode)
                    return;

                if (sourceCode != DefaultEpsgCode)
                {
                    Logger.LogAction(Logger.LogLev.LogError, $"GeometryTranslator: source system EPSG:{sourceCode} is unknown, the point is left unchanged.");
                    return;
                }

                ICoordinateTransformation transformation = new CoordinateTransformationFactory()
                    .CreateFromCoordinateSystems(GeographicCoordinateSystem.WGS84, targetCs);
                TranslateCoordinates(transformation);
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, $"GeometryTranslator failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The EPSG code in an srsName such as "EPSG:4326", "urn:ogc:def:crs:EPSG::4326",
        /// "urn:ogc:def:crs:EPSG:6.9:4326", "http://www.opengis.net/gml/srs/epsg.xml#4326" or a
        /// bare "4326": the digits that end it. Null or empty gives 4326; a text with no code
        /// gives 0.
        /// </summary>
        private static int GetEpsgCode(string srsName)
        {
            if (string.IsNullOrWhiteSpace(srsName))
                return DefaultEpsgCode;

            Match match = Regex.Match(srsName.Trim(), @"^(?:.*?epsg.*?)?([0-9]+)$", RegexOptions.IgnoreCase);
            if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int code))
                return code;
            return 0;
        }
    }
}
