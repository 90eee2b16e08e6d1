using System;
using System.Globalization;
using System.Xml;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    using NetTopologySuite.Geometries;

    /// <summary>
    /// Reads the features of a WFS 1.1 GetFeature answer (GML 3). Each child of a
    /// gml:featureMember or gml:featureMembers under the root becomes one WFSFeature: its first
    /// gml:Point is the geometry, and its child elements that hold only text are the attributes,
    /// keyed by local name with the trimmed text as value.
    /// </summary>
    public static class WFSReader
    {
        private const string GmlNamespace = "http://www.opengis.net/gml";

        /// <summary>
        /// A feature without a readable point is left out and logged. An exception report, or a
        /// missing document, gives an empty collection.
        /// </summary>
        public static IWFSFeatureCollection ExtractFeaturesFromXml(XmlDocument doc)
        {
            WFSFeatureCollection features = new WFSFeatureCollection();
            XmlElement root = doc?.DocumentElement;
            if (root == null)
                return features;

            if (root.LocalName == "ExceptionReport" || root.LocalName == "ServiceExceptionReport")
            {
                Logger.LogAction(Logger.LogLev.LogError, $"WFS answered with an exception: {root.InnerText.Trim()}");
                return features;
            }

            foreach (XmlNode member in root.ChildNodes)
            {
                if (!(member is XmlElement memberElement) || !IsGml(memberElement) ||
                    (memberElement.LocalName != "featureMember" && memberElement.LocalName != "featureMembers"))
                    continue;

                foreach (XmlNode child in memberElement.ChildNodes)
                {
                    if (child is XmlElement featureElement)
                    {
                        WFSFeature feature = ReadFeature(featureElement);
                        if (feature != null)
                            features.Add(feature);
                    }
                }
            }
            return features;
        }

        private static WFSFeature ReadFeature(XmlElement featureElement)
        {
            try
            {
                XmlElement pointElement = FindPoint(featureElement);
                if (pointElement == null)
                {
                    Logger.LogAction(Logger.LogLev.LogError, $"WFS feature {featureElement.Name} has no gml:Point and is skipped.");
                    return null;
                }

                WFSFeature feature = new WFSFeature(ReadPoint(pointElement), FindSrsName(pointElement));
                foreach (XmlNode child in featureElement.ChildNodes)
                {
                    if (child is XmlElement property && !HasChildElements(property))
                        feature.SetAttribute(property.LocalName, property.InnerText.Trim());
                }
                return feature;
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, $"WFS feature {featureElement.Name} could not be read and is skipped: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The first gml:Point anywhere inside the feature, in document order.
        /// </summary>
        private static XmlElement FindPoint(XmlElement featureElement)
        {
            foreach (XmlNode node in featureElement.GetElementsByTagName("*"))
            {
                if (node is XmlElement element && element.LocalName == "Point" && IsGml(element))
                    return element;
            }
            return null;
        }

        /// <summary>
        /// Reads gml:pos ("x y [z]") or, failing that, gml:coordinates ("x,y[,z]", or with the
        /// separator its cs attribute names). X is the first value and Y the second, whatever the
        /// axis order of the srsName.
        /// </summary>
        private static Point ReadPoint(XmlElement pointElement)
        {
            string[] values = null;
            foreach (XmlNode node in pointElement.ChildNodes)
            {
                if (!(node is XmlElement element) || !IsGml(element))
                    continue;
                if (element.LocalName == "pos")
                {
                    values = element.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    break;
                }
                if (element.LocalName == "coordinates")
                {
                    string cs = element.GetAttribute("cs");
                    values = element.InnerText.Trim().Split(new[] { string.IsNullOrEmpty(cs) ? "," : cs }, StringSplitOptions.None);
                    break;
                }
            }

            if (values == null || values.Length < 2)
                throw new FormatException("the gml:Point holds no gml:pos or gml:coordinates with two values");

            double x = ParseNumber(values[0]);
            double y = ParseNumber(values[1]);
            if (values.Length > 2)
                return new Point(new CoordinateZ(x, y, ParseNumber(values[2])));
            return new Point(new Coordinate(x, y));
        }

        /// <summary>
        /// The srsName of the point, or of the nearest enclosing element that states one; null
        /// when none does.
        /// </summary>
        private static string FindSrsName(XmlElement pointElement)
        {
            for (XmlNode node = pointElement; node is XmlElement element; node = node.ParentNode)
            {
                string srsName = element.GetAttribute("srsName");
                if (!string.IsNullOrWhiteSpace(srsName))
                    return srsName.Trim();
            }
            return null;
        }

        private static double ParseNumber(string text)
        {
            return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool HasChildElements(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// GML 3.1 and GML 3.2 (".../gml/3.2") namespaces both count.
        /// </summary>
        private static bool IsGml(XmlElement element)
        {
            return element.NamespaceURI == GmlNamespace || element.NamespaceURI.StartsWith(GmlNamespace + "/", StringComparison.Ordinal);
        }
    }
}
