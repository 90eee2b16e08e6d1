/*
 * Fetches the coordinate-system codes that a WFS capabilities document lists and exposes them to a
 * bound view with a text filter. FetchEpsgCodesAsync downloads the document with basic
 * authentication. It pairs each OtherSRS or OtherCRS value with the XML comment just before it and
 * assigns the result to EpsgCodes. Setting EpsgCodes or SearchTerm reruns ApplyFilter, which
 * replaces FilteredEpsgCodes with a new collection instead of editing it, so views learn of it
 * through PropertyChanged. IsLoading is true while a fetch runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public class CoordinateSystemViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A GetCapabilities request that accepts WFS 2.0.0, 1.1.0 and 1.0.0, so the reply may use
        /// either of the two namespaces handled in FetchEpsgCodesAsync.
        /// </summary>
        private const string ApiUrl = "https://atlasapi.cyclomedia.com/api/featureserver/wfs?SERVICE=WFS&REQUEST=GetCapabilities&ACCEPTVERSIONS=2.0.0,1.1.0,1.0.0&Outputformat=application/xml";

        private ObservableCollection<EpsgCodeInfo> _epsgCodes = new ObservableCollection<EpsgCodeInfo>();
        private ObservableCollection<EpsgCodeInfo> _filteredEpsgCodes = new ObservableCollection<EpsgCodeInfo>();
        private string _searchTerm;
        private bool _isLoading;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<EpsgCodeInfo> EpsgCodes
        {
            get => _epsgCodes;
            set
            {
                _epsgCodes = value;
                RaisePropertyChanged(nameof(EpsgCodes));
                // Replacing the source list refilters at once, so FilteredEpsgCodes matches the
                // new codes under the current SearchTerm.
                ApplyFilter();
            }
        }

        public ObservableCollection<EpsgCodeInfo> FilteredEpsgCodes
        {
            get => _filteredEpsgCodes;
            set
            {
                _filteredEpsgCodes = value;
                RaisePropertyChanged(nameof(FilteredEpsgCodes));
            }
        }

        public string SearchTerm
        {
            get => _searchTerm;
            set
            {
                _searchTerm = value;
                RaisePropertyChanged(nameof(SearchTerm));
                ApplyFilter();
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// Plain auto-property: setting it raises no PropertyChanged and has no effect on
        /// filtering.
        /// </summary>
        public EpsgCodeInfo SelectedEpsgCode { get; set; }

        public async Task FetchEpsgCodesAsync(string username, string password)
        {
            try
            {
                IsLoading = true;

                // Create HTTP client with basic auth
                using var client = new HttpClient();
                // Builds the user:password pair that HTTP Basic expects, Base64-encoded on the
                // next line; ASCII encoding turns any non-ASCII character into '?'.
                var byteArray = Encoding.ASCII.GetBytes($"{username}:{password}");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                // Get the API response
                using var response = await client.GetAsync(ApiUrl);
                // A non-success status throws here and is rewrapped by the catch below.
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();

                // Parse the XML response
                var doc = XDocument.Parse(content);
                var epsgCodes = new HashSet<EpsgCodeInfo>();

                // FeatureType with OtherSRS (WFS 1.x namespace) or OtherCRS (WFS 2.0 namespace), as
                // the server answers with the first version of ACCEPTVERSIONS that it supports.
                var featureTypes = doc.Descendants(XName.Get("FeatureType", "http://www.opengis.net/wfs"))
                    .Concat(doc.Descendants(XName.Get("FeatureType", "http://www.opengis.net/wfs/2.0")));
                foreach (var featureType in featureTypes)
                {
                    var otherSrsElements = featureType.Elements(XName.Get("OtherSRS", "http://www.opengis.net/wfs"))
                        .Concat(featureType.Elements(XName.Get("OtherCRS", "http://www.opengis.net/wfs/2.0")));
                    foreach (var otherSrsElement in otherSrsElements)
                    {
                        var epsgCode = otherSrsElement.Value;
                        // The description comes only from a comment node directly before the
                        // element; if the preceding node is not a comment or there is none, the
                        // fallback text is used.
                        var comment = otherSrsElement.PreviousNode as XComment;
                        // Trim drops the spaces that usually pad the text inside an XML comment.
                        var description = comment?.Value.Trim() ?? "No description available";

                        epsgCodes.Add(new EpsgCodeInfo
                        {
                            Code = epsgCode,
                            Description = description
                        });
                    }
                }

                // Update the ObservableCollection and filter
                EpsgCodes = new ObservableCollection<EpsgCodeInfo>(epsgCodes);
                ApplyFilter();
            }
            catch (Exception ex)
            {
                // Every failure, whether HTTP, status or XML parsing, reaches the caller as a
                // plain Exception carrying only the original message text.
                throw new Exception($"Error fetching EPSG codes: {ex.Message}");
            }
            finally
            {
                // Runs on success and on failure, so a bound busy indicator is cleared either way.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Keeps entries whose Code or Description contains SearchTerm, ignoring case through
        /// ToLower; a null or empty term copies every code. For example, the term "merc" keeps an
        /// entry described as "Mercator".
        /// </summary>
        private void ApplyFilter()
        {
            if (string.IsNullOrEmpty(SearchTerm))
            {
                FilteredEpsgCodes = new ObservableCollection<EpsgCodeInfo>(EpsgCodes);
                return;
            }

            var filteredList = EpsgCodes.Where(x =>
                (x.Code != null && x.Code.ToLower().Contains(SearchTerm.ToLower())) ||
                (x.Description != null && x.Description.ToLower().Contains(SearchTerm.ToLower()))
            ).ToList();

            FilteredEpsgCodes = new ObservableCollection<EpsgCodeInfo>(filteredList);
        }

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
