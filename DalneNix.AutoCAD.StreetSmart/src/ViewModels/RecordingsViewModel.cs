using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Gis.Map.Platform;
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;
using Newtonsoft.Json.Linq;
using OSGeo.MapGuide;

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    /// <summary>
    /// ViewModel for managing recordings in StreetSmart.
    /// </summary>
    public class RecordingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set by LoadRecordingsForMapAndCivilAsync and LoadRecordingsForPlainAsync.
        /// </summary>
        Document _document;
        AcMapMap _currentMap;
        bool _panning;
        /// <summary>
        /// Holds the view scale of the last load, rounded to a whole number.
        /// </summary>
        double _viewScale;
        /// <summary>
        /// Holds the bbox string of the last load; it is compared by exact text.
        /// </summary>
        string _mapExtent;
        /// <summary>
        /// Set by UpdateRecordingsHandler while it handles a message, and cleared when that call ends.
        /// </summary>
        bool _isUpdated;

        /// <summary>
        /// Initializes a new instance of the RecordingsViewModel class.
        /// </summary>
        /// <param name="appSettings">The application settings.</param>
        /// <param name="userSettings">The user settings.</param>
        public RecordingsViewModel(ApplicationSettings appSettings, UserSettings userSettings)
        {
            ApplicationSettings = appSettings;
            UserSettings = userSettings;
        }
        #region Public methodsand properties

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the application settings.
        /// </summary>
        public ApplicationSettings ApplicationSettings { get; set; }

        /// <summary>
        /// Gets or sets the user settings.
        /// </summary>
        public UserSettings UserSettings { get; set; }

        /// <summary>
        /// Loads recordings from the WFS service based on the current map context.
        /// </summary>
        public async Task LoadRecordingsAsync()
        {
            // The map branch derives the EPSG code from the map's coordinate system, while the
            // plain branch uses the code stored in user settings.
            if (AutoCADHelpers.IsMap3DOrCivil3D())
            {
                await LoadRecordingsForMapAndCivilAsync();
            }
            else
            {
                await LoadRecordingsForPlainAsync();
            }
        }

        /// <summary>
        /// Updates recordings and sets up event handlers.
        /// </summary>
        public void UpdateRecordings()
        {
            // The same notification name is raised by both UpdateRecordings and ReleaseRecordings.
            RaisePropertyChanged("UpdateRecordings");

            // Preload events
            Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage += UpdateRecordingsHandler;
            // _document is set only by the load methods, so LoadRecordingsAsync must run before
            // this. Each call adds the handlers again, and duplicate subscriptions each fire.
            _document.ViewChanged += UpdateViewHandler;
            _document.CommandEnded += UpdateCommandHandlerAsync;
        }

        /// <summary>
        /// Releases recordings and removes event handlers.
        /// </summary>
        public void ReleaseRecordings()
        {
            RaisePropertyChanged("UpdateRecordings");

            // Preload events
            Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage -= UpdateRecordingsHandler;
            _document.ViewChanged -= UpdateViewHandler;
            _document.CommandEnded -= UpdateCommandHandlerAsync;
            // Removing the handlers first means no pending view or command event starts a new load
            // after the markers are erased.
            MarkerBlock.EraseObject("Marker");
        }
        #endregion Public methods and properties

        #region Private methods

        /// <summary>
        /// Loads recordings for MAP 3D and Civil 3D environments.
        /// </summary>
        private async Task LoadRecordingsForMapAndCivilAsync()
        {
            Logger.LogAction(Logger.LogLev.LogDebug, "Start loading recordings ");

            // Both fields are reused later by the view and command handlers, which need a prior
            // load to have set them.
            _currentMap = AcMapMap.GetCurrentMap();
            _document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            // Check if the current coordinate system is valid
            if (_currentMap.GetMapSRS().ToString() == "" || _currentMap.GetMapSRS().ToString().Count() < 7)
            {
                MessageBox.Show("Please select a valid coordinate system", "Coordinate system is invalid", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // The ribbon button is switched off so it does not show recordings as active.
                AddIn.ToggleButton(AddIn.PanelInternalName, AddIn.ButtonInternalNameRecordings, false);

                Logger.LogAction(Logger.LogLev.LogError, "No valid coordinatesystem found");
                return;
            }

            // Perhaps update the UserSettings in case the settings have changed
            UserSettings.Refresh();

            // Construct the WFS service URL
            string wfsServiceUrl = "https://atlasapi.cyclomedia.com/recording/wfs";
            WFSConnectionUrl urlBuilder = new WFSConnectionUrl(wfsServiceUrl);
            urlBuilder.SetRequestType("GetFeature")
                      .AddParameter("service", "WFS")
                      .AddParameter("version", "1.1.0")
                      .AddParameter("typeName", "atlas:Recording")
                      .AddBbox(GetBoundingBox())
                      .AddFilter("<Filter><ogc:PropertyIsNull><ogc:PropertyName>expiredAt</ogc:PropertyName></ogc:PropertyIsNull></Filter>");

            // Loading continues even when the EPSG code is missing or unsupported; only the
            // message differs. In both cases SetSrsName is not called, so the request carries no
            // srsName.
            string epsgCode = GetCurrentMapEPSGCode();
            var cyclomediaSupported = false;
            if (!string.IsNullOrEmpty(epsgCode))
            {
                // This sends a separate GetCapabilities request with the same credentials before
                // the feature request is built.
                cyclomediaSupported = await IsEpsgCodeSupportedByCyclomedia(epsgCode);
                if (cyclomediaSupported)
                {
                    urlBuilder.SetSrsName("EPSG:" + epsgCode);
                }
                else
                {
                    MessageBox.Show("This Coordinate system is not supported by Cyclomedia. Please select a valid coordinate. Refer to our manual for a list of supported coordinate systems.", "Invalid Coordinate System", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            else
            {
                MessageBox.Show("Please select a valid coordinate system!", "Invalid Coordinate System", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            string wfsRequestUrl = urlBuilder.BuildUrl();
            using HttpClient httpClient = new HttpClient();

            if (!UserSettings.UseClientId)
            {
                string username = UserSettings.username;
                string password = UserSettings.password;

                // Returning here leaves any markers from an earlier load in place.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    MessageBox.Show("Username or password is missing. Please check the settings.",
                    "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Encoding.ASCII turns any non-ASCII character into '?' before encoding. For
                // example, "a:b" becomes the header value "YTpi".
                byte[] authBytes = Encoding.ASCII.GetBytes(username + ":" + password);
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
            }
            else
            {
                string accessToken = UserSettings.CyclomediaAccessToken;
                if (string.IsNullOrEmpty(accessToken))
                {
                    MessageBox.Show("Bearer token is missing. Please check the settings.",
                    "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            }

            // With ResponseHeadersRead the call returns once the headers arrive, and the body is
            // read by the next line.
            var response = await httpClient.GetAsync(wfsRequestUrl, HttpCompletionOption.ResponseHeadersRead);
            var result = await response.Content.ReadAsStringAsync();

            // A failed status is only written to the console on this path; no message box is
            // shown.
            if (response.IsSuccessStatusCode)
            {
                XmlDocument xmlResponse = new XmlDocument();
                // LoadXml throws on a malformed body, and that exception is not caught in this
                // method.
                xmlResponse.LoadXml(result);

                // Extract features from the WFS response
                IWFSFeatureCollection recordingsFeatures = WFSReader.ExtractFeaturesFromXml(xmlResponse);

                // Translate the features to the target SRS of the map
                foreach (IWFSFeature recording in recordingsFeatures)
                {
                    // Get the SRS ID of the map (e.g., target coordinate system)
                    string targetSrsId = _currentMap.GetMapSRS().ToString();

                    // Translate the geometry to the target SRS
                    recording.GeometryTranslator(targetSrsId);
                }

                // Get the current AutoCAD document and database
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                // Convert the CurrentUserToWorldTransform to a Matrix3d for direct transformation
                Matrix3d currentUCS = ed.CurrentUserCoordinateSystem;

                // The database is changed from event handlers outside a command, so the document
                // must be locked before the transaction starts.
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // Create the "Cyclomedia" layer with color index 7
                            LayerManager.CreateLayer(db, tr, "Cyclomedia", Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7));

                            // Define the name for the block
                            string blockName = "Marker";

                            // Create the block with hatch
                            MarkerBlock.CreateBlockWithHatch(db, tr, blockName, "Cyclomedia");
                            // Erasing is done before any reference is appended below, so the
                            // markers added by this load are not part of what is erased.
                            MarkerBlock.EraseObject("Marker");

                            // Open the Block Table for read
                            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                            // Open the Block table record Model space for write
                            BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                            // An empty feature collection still commits the layer and the block
                            // definition, just with no markers.
                            foreach (IWFSFeature feature in recordingsFeatures)
                            {
                                // Transform the coordinates directly using the Matrix3d
                                Point3d transformedPoint = new Point3d(feature.Geometry.Coordinate.X, feature.Geometry.Coordinate.Y, feature.Geometry.Coordinate.Z).TransformBy(currentUCS);

                                // Feature coordinates are taken as UCS values and mapped to WCS
                                // through CurrentUserCoordinateSystem. The block reference is
                                // added to the transaction before disposal, so disposing the
                                // wrapper leaves the database object in place.
                                using (BlockReference blockRef = new BlockReference(transformedPoint, bt[blockName]))
                                {
                                    // Set the block reference's layer
                                    blockRef.Layer = "Cyclomedia";

                                    // Append the block reference to the model space
                                    ms.AppendEntity(blockRef);

                                    // The transaction must be told about the new entity after
                                    // AppendEntity, or the entity is not handled by Commit or
                                    // Abort.
                                    tr.AddNewlyCreatedDBObject(blockRef, true);
                                }
                            }

                            // Commit the transaction
                            tr.Commit();

                            // Update the screen to refresh the view
                            ed.UpdateScreen();
                        }
                        catch (System.Exception ex)
                        {
                            // Any exception discards the layer, the block definition and every
                            // marker created in this transaction together.
                            tr.Abort();
                            Logger.LogAction(Logger.LogLev.LogError, $"Error: {ex.Message}");
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("Error calling WFS service: " + response.StatusCode);
            }
        }

        /// <summary>
        /// Loads recordings for plain AutoCAD environments.
        /// </summary>
        private async Task LoadRecordingsForPlainAsync()
        {
            Logger.LogAction(Logger.LogLev.LogDebug, "Start loading recordings");

            _document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (_document == null)
            {
                Logger.LogAction(Logger.LogLev.LogError, "No active document found.");
                return;
            }

            // Retrieve the EPSG code from the application settings
            string epsgCode = UserSettings.SelectedEpsgCode;
            if (string.IsNullOrEmpty(epsgCode))
            {
                MessageBox.Show("Please configure a valid EPSG code in the application settings.", "Coordinate System Missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Logger.LogAction(Logger.LogLev.LogError, "No valid EPSG code found.");
                return;
            }

            // Construct the WFS service URL
            string bbox = GetBoundingBoxPlainAutoCAD();
            string wfsServiceUrl = "https://atlasapi.cyclomedia.com/recording/wfs";
            WFSConnectionUrl urlBuilder = new WFSConnectionUrl(wfsServiceUrl);
            urlBuilder.SetRequestType("GetFeature")
                      .AddParameter("service", "WFS")
                      .AddParameter("version", "1.1.0")
                      .AddParameter("typeName", "atlas:Recording")
                      .AddBbox(bbox)
                      .SetSrsName(epsgCode)
                      .AddFilter("<Filter><ogc:PropertyIsNull><ogc:PropertyName>expiredAt</ogc:PropertyName></ogc:PropertyIsNull></Filter>");

            string wfsRequestUrl = urlBuilder.BuildUrl();

            // Your credentials
            string username = UserSettings.username;
            string password = UserSettings.password;

            // Basic authentication is used unless UseClientId is set; then the bearer token is sent.
            using HttpClient httpClient = new HttpClient();
            byte[] authBytes = Encoding.ASCII.GetBytes(username + ":" + password);
            httpClient.DefaultRequestHeaders.Authorization = UserSettings.UseClientId ? new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", UserSettings.CyclomediaAccessToken) : new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));

            var response = await httpClient.GetAsync(wfsRequestUrl);
            var result = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var xmlResponse = new XmlDocument();
                xmlResponse.LoadXml(result);

                // Extract features from the WFS response
                IWFSFeatureCollection recordingsFeatures = WFSReader.ExtractFeaturesFromXml(xmlResponse);

                // Get the current AutoCAD document and database
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                // Get the current UCS to World transformation matrix
                Matrix3d currentUCS = ed.CurrentUserCoordinateSystem;

                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // Create the "Cyclomedia" layer and block definition
                            string blockName = "Marker";
                            LayerManager.CreateLayer(db, tr, "Cyclomedia", Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7));
                            MarkerBlock.CreateBlockWithHatch(db, tr, blockName, "Cyclomedia");
                            MarkerBlock.EraseObject("Marker");

                            // Open the Block Table and Model Space for write
                            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                            BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                            // Process each feature
                            foreach (IWFSFeature feature in recordingsFeatures)
                            {
                                // Transform the feature coordinates from the geographic CRS to the current drawing's UCS
                                Point3d transformedPoint = new Point3d(feature.Geometry.Coordinate.X, feature.Geometry.Coordinate.Y, feature.Geometry.Coordinate.Z).TransformBy(currentUCS);

                                using (BlockReference blockRef = new BlockReference(transformedPoint, bt[blockName]))
                                {
                                    blockRef.Layer = "Cyclomedia";
                                    ms.AppendEntity(blockRef);
                                    tr.AddNewlyCreatedDBObject(blockRef, true);
                                }
                            }

                            // Commit the transaction and update the screen to refresh the view
                            tr.Commit();
                            ed.UpdateScreen();
                        }
                        catch (System.Exception ex)
                        {
                            tr.Abort();
                            Logger.LogAction(Logger.LogLev.LogError, $"Error: {ex.Message}");
                        }
                    }
                }
            }
            else
            {
                // This message appears for any unsuccessful status, not only for authentication
                // failures.
                MessageBox.Show("Cannot connect to the WFS, please check the credentials within the settings", "Error calling WFS service", MessageBoxButton.OK, MessageBoxImage.Information);
                Console.WriteLine("Error calling WFS service: " + response.StatusCode);
                Logger.LogAction(Logger.LogLev.LogError, $"Error calling WFS service: {response.StatusCode}");
            }
        }

        /// <summary>
        /// Calculates the bounding box for the AutoCAD environment.
        /// </summary>
        /// <returns>The bounding box as a string.</returns>
        private string GetBoundingBox()
        {
            try
            {
                Editor ed = _document.Editor;
                // SCREENSIZE is the current viewport size in pixels.
                Point2d ss = (Point2d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
                string mapSrs = AcMapMap.GetCurrentMap().GetMapSRS();
                System.Drawing.Point minPoint = new System.Drawing.Point(0, 0);
                System.Drawing.Point maxPoint = new System.Drawing.Point((int)ss.X, (int)ss.Y);

                // Screen pixel (0,0) is the top-left corner, so start is the upper-left world
                // point and end is the lower-right one. The string is therefore "minX, minY,maxX,
                // maxY". For example, start (100,500) and end (300,200) give "100, 200,300, 500".
                Point3d start = ed.PointToWorld(minPoint, 0);
                Point3d end = ed.PointToWorld(maxPoint, 0);

                // Get the current view's up direction
                ViewTableRecord currentView = ed.GetCurrentView();
                var viewDir = currentView.ViewDirection;

                // Normalize the view direction
                viewDir = viewDir.GetNormal();

                // The reference vector is along the world z-axis
                Vector3d referenceVector = Vector3d.ZAxis;

                // Calculate the angle between the view direction and the reference vector
                double angleInRadians = viewDir.GetAngleTo(referenceVector);

                // Calculate the vertical offset for x-axis adjustments
                double yOffset = Math.Sin(angleInRadians) * (ss.Y / 2);

                // Construct the string with the corner points of bounding box
                string bbox1 = "";
                string bbox2 = "";

                if (UserSettings.Is3D)
                {
                    // In plan view the view direction lies along Z, so the angle is 0 and yOffset
                    // is 0, and both branches give the same box.
                    bbox1 = Math.Round(start.X, 4).ToString(CultureInfo.InvariantCulture) + ", " + Math.Round(end.Y - yOffset, 4).ToString(CultureInfo.InvariantCulture);
                    bbox2 = Math.Round(end.X, 4).ToString(CultureInfo.InvariantCulture) + ", " + Math.Round(start.Y + yOffset, 4).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // Coordinates are rounded to four decimals and concatenated with the invariant
                    // culture's number format.
                    bbox1 = Math.Round(start.X, 4).ToString(CultureInfo.InvariantCulture) + ", " + Math.Round(end.Y, 4).ToString(CultureInfo.InvariantCulture);
                    bbox2 = Math.Round(end.X, 4).ToString(CultureInfo.InvariantCulture) + ", " + Math.Round(start.Y, 4).ToString(CultureInfo.InvariantCulture);
                }

                // Construct the string with the corner points of the bounding box
                string retval = bbox1 + "," + bbox2;

                return retval;
            }
            catch (Exception ex)
            {
                // Returns null on failure, and callers pass that value on as the bbox or extent.
                Logger.LogAction(Logger.LogLev.LogError, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Calculates the bounding box for plain AutoCAD environments.
        /// </summary>
        /// <returns>The bounding box as a string.</returns>
        private string GetBoundingBoxPlainAutoCAD()
        {
            var editor = _document.Editor;
            var currentView = editor.GetCurrentView();

            // The corners are the view centre plus or minus half the width and height. For
            // example, centre (1000,500) with width 400 and height 200 gives "800, 400, 1200,
            // 600". The values are not rounded.
            Point2d lowerLeft = new Point2d(
                    currentView.CenterPoint.X - (currentView.Width / 2),
                    currentView.CenterPoint.Y - (currentView.Height / 2)
                );

            Point2d upperRight = new Point2d(
                currentView.CenterPoint.X + (currentView.Width / 2),
                currentView.CenterPoint.Y + (currentView.Height / 2)
            );

            return FormattableString.Invariant($"{lowerLeft.X}, {lowerLeft.Y}, {upperRight.X}, {upperRight.Y}");
        }

        /// <summary>
        /// Transforms a point to LL84 coordinates.
        /// </summary>
        /// <param name="WorldPoint">The world point to transform.</param>
        /// <param name="srswkt">The WKT representation of the source coordinate system.</param>
        /// <returns>The transformed point as an MgCoordinate.</returns>
        private static MgCoordinate TransformCurrentToLL84(Point3d WorldPoint, string srswkt)
        {
            var factory = new MgCoordinateSystemFactory();
            // The WKT is converted to a catalog code, and the point is transformed from that
            // system to the catalog's "LL84" entry. A new factory and catalog lookup are made on
            // every call.
            var sourceCode = factory.ConvertWktToCoordinateSystemCode(srswkt);
            var catalog = factory.GetCatalog();
            var dictionary = catalog.GetCoordinateSystemDictionary();
            var sourceCs = dictionary.GetCoordinateSystem(sourceCode);
            var targetCs = dictionary.GetCoordinateSystem("LL84");
            var transform = factory.GetTransform(sourceCs, targetCs);
            MgCoordinate latlon = transform.Transform(WorldPoint.X, WorldPoint.Y, WorldPoint.Z);

            return latlon;
        }

        /// <summary>
        /// Handles the view changed event.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private async void UpdateViewHandler(object sender, EventArgs e)
        {
            try
            {
                // In plain AutoCAD this scale comes from GetViewScale: the view width per screen
                // pixel divided by the 0.00028 m standard pixel. It is compared against
                // RecordingsScale.
                double currentViewScale = AutoCADHelpers.IsMap3DOrCivil3D() ? _currentMap.GetViewScale() : GetViewScale();
                // Reloads when the rounded scale differs from the last load or when no mouse button is
                // held down. While a button is held at an unchanged scale, the button-up branch of
                // UpdateRecordingsHandler handles the reload instead.
                if (_viewScale != Math.Round(currentViewScale, 0) || _panning == false)
                {
                    if (currentViewScale < UserSettings.RecordingsScale)
                    {
                        // The extent is read inside LoadRecordingsAsync, after this 500 ms wait.
                        await Task.Delay(500);
                        await LoadRecordingsAsync();

                        // Scale and extent are stored only after the load finishes. Events that arrive
                        // during the 500 ms wait or the request still compare against the previous
                        // values and can start another load.
                        _viewScale = Math.Round(currentViewScale, 0);
                        _mapExtent = AutoCADHelpers.IsMap3DOrCivil3D() ? GetBoundingBox() : GetBoundingBoxPlainAutoCAD();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Error in UpdateViewHandler: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the command ended event.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private async void UpdateCommandHandlerAsync(object sender, CommandEventArgs e)
        {
            try
            {
                double currentViewScale = AutoCADHelpers.IsMap3DOrCivil3D() ? _currentMap.GetViewScale() : GetViewScale();
                string boundingBox = AutoCADHelpers.IsMap3DOrCivil3D() ? GetBoundingBox() : GetBoundingBoxPlainAutoCAD();
                // Reloads only when the current scale, rounded as stored, equals the stored one and the
                // extent string has changed. For example, a stored 1000 matches a current 1000 and
                // 1000.4.
                if (_viewScale == Math.Round(currentViewScale, 0) && _mapExtent != boundingBox)
                {
                    // This local shadows the _currentMap field inside this block only.
                    AcMapMap _currentMap = AcMapMap.GetCurrentMap();
                    int currentViewScaleInt = (int)_currentMap.GetViewScale();

                    if (currentViewScale < UserSettings.RecordingsScale)
                    {
                        await Task.Delay(500);
                        await LoadRecordingsAsync();

                        _viewScale = Math.Round(currentViewScale, 0);
                        _mapExtent = boundingBox;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Error in UpdateCommandHandlerAsync: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the recordings update event.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private async void UpdateRecordingsHandler(object sender, PreTranslateMessageEventArgs e)
        {
            // Only the invocation that set _isUpdated clears it again, in finally.
            bool acquiredUpdateLock = false;
            try
            {
                // While a call is still running (for example awaiting a reload), later calls
                // return here.
                if (_isUpdated)
                {
                    return;
                }
                _isUpdated = true;
                acquiredUpdateLock = true;

                // WM_LBUTTONDOWN 513
                // WM_LBUTTONUP   514
                // WM_MBUTTONDOWN 519
                // WM_MBUTTONUP   520

                double currentViewScale = AutoCADHelpers.IsMap3DOrCivil3D() ? _currentMap.GetViewScale() : GetViewScale();
                // Scale and bounding box are computed before the message filter below, so this
                // work runs for every message that reaches this point.
                string boundingBox = AutoCADHelpers.IsMap3DOrCivil3D() ? GetBoundingBox() : GetBoundingBoxPlainAutoCAD();

                if (e.Message.message == 514 || e.Message.message == 520 || e.Message.message == 513 || e.Message.message == 519)
                {
                    if (e.Message.message == 514 || e.Message.message == 520)
                    {
                        _panning = false;
                        // Button-up reloads depend only on a changed extent string and the
                        // threshold; the stored scale is not compared here.
                        if (_mapExtent != boundingBox && currentViewScale < UserSettings.RecordingsScale)
                        {
                            await Task.Delay(500);
                            await LoadRecordingsAsync();

                            _viewScale = Math.Round(currentViewScale, 0);
                            _mapExtent = boundingBox;
                        }
                    }

                    if (e.Message.message == 513 || e.Message.message == 519)
                    {
                        // Button-down only records that a drag is in progress; UpdateViewHandler
                        // reads this flag.
                        _panning = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Unexpected StreetSmartSetting: " + ex.Message);
            }
            finally
            {
                if (acquiredUpdateLock)
                    _isUpdated = false;
            }
        }

        /// <summary>
        /// Gets the EPSG code of the current map.
        /// </summary>
        /// <returns>The EPSG code as a string.</returns>
        private string GetCurrentMapEPSGCode()
        {
            // Obtener la instancia actual del mapa
            _currentMap = AcMapMap.GetCurrentMap();
            // This also refreshes _currentMap, which the view handlers read.
            string mapSrs = _currentMap.GetMapSRS();

            // Crear la fábrica de sistemas de coordenadas
            MgCoordinateSystemFactory factory = new MgCoordinateSystemFactory();

            try
            {
                // Obtener el sistema de coordenadas del mapa usando el WKT
                MgCoordinateSystem coordinateSystem = factory.Create(mapSrs);

                // Obtener el código EPSG del sistema de coordenadas
                string epsgCode = coordinateSystem.EpsgCode.ToString();

                if (!string.IsNullOrEmpty(epsgCode))
                {
                    return epsgCode;
                }
                else
                {
                    Logger.LogAction(Logger.LogLev.LogError, "No valid EPSG code found for the selected coordinate system.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // A coordinate system the factory cannot build ends up here, and the caller treats
                // null as a missing code.
                Logger.LogAction(Logger.LogLev.LogError, "Error obtaining EPSG code: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks if the given EPSG code is supported by Cyclomedia.
        /// </summary>
        /// <param name="epsgCode">The EPSG code to check.</param>
        /// <returns>True if the EPSG code is supported; otherwise, false.</returns>
        private async Task<bool> IsEpsgCodeSupportedByCyclomedia(string epsgCode)
        {
            try
            {
                // Construir la URL para la solicitud GetCapabilities con autenticación básica
                using HttpClient httpClient = new HttpClient();
                if (!UserSettings.UseClientId)
                {
                    string username = UserSettings.username;
                    string password = UserSettings.password;

                    if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    {
                        MessageBox.Show("Username or password is missing. Please check the settings.",
                        "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                    byte[] authBytes = Encoding.ASCII.GetBytes(username + ":" + password);
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
                }
                else
                {
                    string accessToken = UserSettings.CyclomediaAccessToken;
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        MessageBox.Show("Bearer token is missing. Please check the settings.",
                        "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }

                HttpResponseMessage response = await httpClient.GetAsync("https://atlasapi.cyclomedia.com/api/featureserver/wfs?SERVICE=WFS&REQUEST=GetCapabilities&ACCEPTVERSIONS=2.0.0,1.1.0,1.0.0&Outputformat=application/json");
                if (response.IsSuccessStatusCode)
                {
                    response.EnsureSuccessStatusCode();
                    string responseBody = await response.Content.ReadAsStringAsync();

                    // Parsear la respuesta JSON
                    JObject json = JObject.Parse(responseBody);
                    // Only the OtherSRS list of the first FeatureType is searched. A code that
                    // appears only as the default SRS, or only under another feature type, yields
                    // false.
                    JToken featureTypes = json.SelectToken("wfs:WFS_Capabilities.wfs:FeatureTypeList.wfs:FeatureType[0].wfs:OtherSRS");
                    // A missing token, or a single value that is not an array, yields false.
                    if (featureTypes != null && featureTypes.Type == JTokenType.Array)
                    {
                        foreach (var srs in featureTypes)
                        {
                            // The match is case-insensitive against "EPSG:" plus the code. For
                            // example, "1234" matches both "EPSG:1234" and "epsg:1234".
                            if (srs.ToString().Equals("EPSG:" + epsgCode, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Error checking Cyclomedia capabilities: " + ex.Message);
                // Any failure, including bad JSON or a network error, yields false, and the caller
                // then shows the unsupported-system message.
                return false;
            }
        }

        /// <summary>
        /// Gets the current view scale of the AutoCAD document.
        /// </summary>
        /// <returns>The view scale as a double.</returns>
        private double GetViewScale()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ViewportTable vt =
                      (ViewportTable)tr.GetObject(doc.Database.ViewportTableId,
                                                     OpenMode.ForRead);
                    foreach (ObjectId id in vt)
                    {
                        ViewportTableRecord vr =
                          (ViewportTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // "*Active" is the record for the current model-space viewport.
                        if (vr.Name == "*Active")
                        {
                            double height = vr.Height;        // Height of view in drawing units
                            double width = vr.Width;        // Width of view in drawing units
                            Point2d screenSize = (Point2d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
                            // A screen width of zero makes this division return infinity or NaN
                            // instead of throwing.
                            double viewScale = width / screenSize.X / 0.00028;    // Scale

                            return viewScale;
                        }
                    }
                    // Returned when no "*Active" record exists.
                    return 1.0;
                }
            }
        }

        /// <summary>
        /// Raises the property changed event.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        private void RaisePropertyChanged(string propertyName)
        {
            // With no subscribers, the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion Private methods
    }
}
