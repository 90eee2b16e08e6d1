/*
 * Classes that Newtonsoft.Json fills from a point measurement, shaped like the line classes but
 * with a flat coordinate list. Both point geometry properties go through CoordinatesDataConverter.
 * It turns an empty JSON object given as coordinates into null before binding, since a
 * List<object> cannot be read from an object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DalneNix.AutoCAD.StreetSmart.ViewModels;
using Newtonsoft.Json.Linq;

#pragma warning disable CA1416

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public class MeasurementPointClass
    {
        public string type { get; set; }
        public List<PointFeature> features { get; set; }
        public PointCrs crs { get; set; }
    }

    public class PointCrs
    {
        public string type { get; set; }
        public PointProperties properties { get; set; }
    }

    public class PointFeature
    {
        public string type { get; set; }

        [JsonConverter(typeof(CoordinatesDataConverter))]
        public PointGeometry geometry { get; set; }

        public PointProperties properties { get; set; }

    }

    public class PointGeometry
    {
        public string type { get; set; }
        public List<object> coordinates { get; set; }

    }
    public class PointProperties
    {
        public string? id { get; set; }
        public string name { get; set; }
        public string? group { get; set; }
        public List<object>? measureDetails { get; set; }
        public int fontsize { get; set; }
        public int dimension { get; set; }
        public string measurementTool { get; set; }
        public GenericDerivedData? derivedData { get; set; }
        public string measureReliability { get; set; }
        public List<object>? pointsWithErrors { get; set; }
        public bool validGeometry { get; set; }
        public List<object>? measurementError { get; set; }

        [JsonConverter(typeof(CoordinatesDataConverter))]
        public PointGeometry? wgsGeometry { get; set; }
    }

    public class CoordinatesDataConverter : JsonConverter
    {
        /// <summary>
        /// CanConvert is consulted only when the converter is added to a serializer's converter
        /// list. When the converter is attached by attribute, as here, it is used for the property
        /// without this check.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(PointGeometry));
        }

        public override object ReadJson(JsonReader reader, Type objectType,
                            object existingValue, JsonSerializer serializer)
        {
            // Non-object tokens, such as JSON null or an array, fall through and return null.
            JToken jt = JToken.Load(reader);
            if (jt.Type == JTokenType.Object)
            {
                // Only geometries whose type is Point get the coordinates clean-up. For example,
                // {"type":"Point","coordinates":{}} binds with coordinates null, while other types
                // are bound as given.
                if (jt["type"].ToString() == "Point")
                {

                    foreach (var child in jt.Children())
                    {
                        var p = (JProperty)child;

                        if (p.Name == "coordinates" && p.Value.ToString() == "{}")
                        {
                            p.Value = null;
                        }
                    }

                    // ToObject uses a default serializer, and the converter sits on properties
                    // rather than on the PointGeometry type, so this call does not re-enter
                    // ReadJson.
                    return jt.ToObject<PointGeometry>();
                }
                else
                {
                    return jt.ToObject<PointGeometry>();

                }
            }
            return null;


        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // Writing uses the serializer's normal handling of the value, so coordinates that were
            // nulled on reading are not restored to {}.
            serializer.Serialize(writer, value);
        }

    }

}
