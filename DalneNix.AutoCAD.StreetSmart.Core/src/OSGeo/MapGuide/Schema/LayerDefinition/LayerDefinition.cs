using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace OSGeo.MapGuide.Schema.LayerDefinition
{
    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum BackgroundStyleType
    {
        Transparent,
        Opaque,
        Ghosted,
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum ElevationTypeType
    {
        RelativeToGround,
        Absolute,
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum FeatureNameType
    {
        FeatureClass,
        NamedExtension,
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum GeometryContextType
    {
        Unspecified,
        Point,
        LineString,
        Polygon,
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [XmlType(IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Band,
        Bands,
        ExplicitColor,
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum LengthUnitType
    {
        Millimeters,
        Centimeters,
        Meters,
        Kilometers,
        Inches,
        Feet,
        Yards,
        Miles,
        Points,
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum ShapeType
    {
        Square,
        Circle,
        Triangle,
        Star,
        Cross,
        X,
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum SizeContextType
    {
        MappingUnits,
        DeviceUnits,
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum UsageContextType
    {
        Unspecified,
        Point,
        Line,
        Area,
    }
}
