using System.Linq;
using Autodesk.Gis.Map.Platform;
using OSGeo.MapGuide;
using Autodesk.AutoCAD.Geometry;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// Access to the OSGeo MapGuide MapAPI via the AutoCAD Map 3D native bundle.
    /// The SRS is read from the current AcMapMap (Autodesk.Gis.Map.Platform).
    /// </summary>
    internal static class MapApi
    {
        /// <summary>
        /// Returns the current native AutoCAD Map 3D map object
        /// (Autodesk.Gis.Map.Platform.AcMapMap).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static object GetCurrentMap()
        {
            // Callers receive an untyped object so they do not load Map 3D types themselves;
            // NoInlining keeps those types inside these methods.
            return AcMapMap.GetCurrentMap();
        }

        /// <summary>
        /// Reads SRS from the native AutoCAD Map 3D map.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetMapSRS(object map){
            // Throws InvalidCastException if the object did not come from GetCurrentMap.
            var m = (AcMapMap)map;
            return m.GetMapSRS();
        }


        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static double GetViewScale(object map)
        {
            var m = (AcMapMap)map;
            return m.GetViewScale();
        }

        /// <summary>
        /// Current drawing SRS straight from AutoCAD Map 3D.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetCurrentMapSRS()
        {
            return AcMapMap.GetCurrentMap().GetMapSRS();
        }

        /// <summary>
        /// Converts an SRS WKT into its "EPSG:" code string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string ConvertWktToEpsgCode(string srswkt){
            MgCoordinateSystemFactory csFactory = new MgCoordinateSystemFactory();
            // Prefixes the numeric code returned by MapGuide, so a code of 4326 becomes
            // "EPSG:4326".
            return "EPSG:" + csFactory.ConvertWktToEpsgCode(srswkt);
        }
        
        /// <summary>
        /// Returns the EPSG code of the coordinate system created from an SRS WKT.
        /// </summary>
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetEpsgCode(string srswkt)
        {
            MgCoordinateSystemFactory csFactory = new MgCoordinateSystemFactory();
            // Unlike ConvertWktToEpsgCode, this builds a full coordinate system first and returns
            // the bare number without the "EPSG:" prefix.
            MgCoordinateSystem csdef = csFactory.Create(srswkt);
            return csdef.EpsgCode.ToString();
        }

        /// <summary>
        /// Converts a drawing point to LL84, so X is longitude and Y is latitude in degrees; Z is
        /// passed through the transform.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Point3d TransformToLL84(Point3d worldPoint, string srswkt)
        {
            var factory = new MgCoordinateSystemFactory();
            // The WKT is mapped to a catalog code because the dictionary looks coordinate systems
            // up by code, not by WKT.
            string coordSystemCode  = factory.ConvertWktToCoordinateSystemCode(srswkt);
            var csDict = factory.GetCatalog().GetCoordinateSystemDictionary();
            var csSrc  = csDict.GetCoordinateSystem(coordSystemCode);
            var csDst  = csDict.GetCoordinateSystem("LL84");
            var xform  = factory.GetTransform(csSrc, csDst);
            var result = xform.Transform(worldPoint.X, worldPoint.Y, worldPoint.Z);
            return new Point3d(result.X, result.Y, result.Z);
        }
    }
}
