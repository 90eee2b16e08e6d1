using System;
using System.CodeDom.Compiler;

namespace OSGeo.MapGuide.Schema.FeatureSource
{
    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.42")]
    public enum RelateTypeEnum
    {
        LeftOuter,
        RightOuter,
        Inner,
        Association,
    }
}
