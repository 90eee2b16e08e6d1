/*
 * Contract for building a WFS request URL piece by piece (bounding box, filter, type names, SRS,
 * parameters), then returning it from BuildUrl.
 */
namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    public interface IWFSConnectionUrl
    {
        void AddBbox(double minX, double minY, double maxX, double maxY);
        void AddFilter(string filter);
        void AddParameter(string key, string value);
        void AddTypeName(string typeName);
        string BuildUrl();
        void SetRequestType(string requestType);
        void SetSrsName(string srsName);
    }
}
