using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalneNix.AutoCAD.StreetSmart.Utils
{
    /// <summary>
    /// Builds a WFS key-value request URL. BuildUrl writes the base URL, then request, the added
    /// parameters in the order they were added, typeName, bbox, srsName and filter; a part that
    /// was never set, or was set empty, is left out. Every value is escaped with
    /// Uri.EscapeDataString.
    /// </summary>
    public class WFSConnectionUrl : IWFSConnectionUrl
    {
        private readonly string _baseUrl;
        private readonly List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();
        private string _requestType;
        private string _typeName;
        private string _bbox;
        private string _srsName;
        private string _filter;

        public WFSConnectionUrl(string baseUrl)
        {
            _baseUrl = baseUrl ?? string.Empty;
        }

        public void SetRequestType(string requestType)
        {
            _requestType = requestType;
        }

        public void SetSrsName(string srsName)
        {
            _srsName = srsName;
        }

        public void AddTypeName(string typeName)
        {
            _typeName = typeName;
        }

        /// <summary>
        /// Written as "minX,minY,maxX,maxY" with invariant culture, so a decimal comma never
        /// reaches the URL.
        /// </summary>
        public void AddBbox(double minX, double minY, double maxX, double maxY)
        {
            _bbox = string.Join(",",
                minX.ToString(CultureInfo.InvariantCulture),
                minY.ToString(CultureInfo.InvariantCulture),
                maxX.ToString(CultureInfo.InvariantCulture),
                maxY.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Takes the bounding box as the caller wrote it, for example "100, 50,200, 110". An
        /// empty text leaves the bbox out of the URL.
        /// </summary>
        public void AddBbox(string bbox)
        {
            _bbox = bbox;
        }

        public void AddFilter(string filter)
        {
            _filter = filter;
        }

        /// <summary>
        /// Parameters keep their order. Adding the same key twice writes it twice.
        /// </summary>
        public void AddParameter(string key, string value)
        {
            _parameters.Add(new KeyValuePair<string, string>(key, value));
        }

        public string BuildUrl()
        {
            List<string> parts = new List<string>();
            AddPart(parts, "request", _requestType);
            foreach (KeyValuePair<string, string> parameter in _parameters)
                AddPart(parts, parameter.Key, parameter.Value);
            AddPart(parts, "typeName", _typeName);
            AddPart(parts, "bbox", _bbox);
            AddPart(parts, "srsName", _srsName);
            AddPart(parts, "filter", _filter);

            if (parts.Count == 0)
                return _baseUrl;

            return _baseUrl + "?" + string.Join("&", parts);
        }

        private static void AddPart(List<string> parts, string key, string value)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                return;
            parts.Add(key + "=" + Uri.EscapeDataString(value));
        }
    }
}
