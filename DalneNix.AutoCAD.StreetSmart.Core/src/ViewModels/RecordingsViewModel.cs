/*
 * Loads recording locations from a WFS service for the visible part of the drawing and draws each
 * one as a "Marker" block reference in model space. LoadRecordingsAsync picks one of two paths: a
 * map host, where the map's coordinate system drives the request and features are reprojected, or
 * a plain host, where the EPSG code comes from user settings. A load sets _document, which
 * UpdateRecordings needs before it can subscribe to view, command and mouse-message events. Those
 * events reload when the extent or scale changed and the scale is below
 * UserSettings.RecordingsScale. ReleaseRecordings detaches the events, erases the markers and
 * clears the shared state.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Gis.Map.Platform;
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;
using Newtonsoft.Json.Linq;
using OSGeo.MapGuide;
using System;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using AcColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    /// <summary>
    /// Holds the state shared by the loaders and the event handlers, and raises PropertyChanged
    /// with the name "UpdateRecordings" whenever auto-update is switched on or off.
    /// </summary>
    public class RecordingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Windows mouse message ids that UpdateRecordingsHandler compares against
        /// PreTranslateMessage. A button-down marks the start of a pan or zoom, and a button-up
        /// marks its end.
        /// </summary>
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_MBUTTONUP = 0x0208;

        /// <summary>
        /// Active document captured by the last load. When it is null, UpdateRecordings does
        /// nothing and CanAutoUpdate returns false, so every handler returns early.
        /// </summary>
        private Autodesk.AutoCAD.ApplicationServices.Document _document;
        /// <summary>
        /// Current map, used only on the map-host path. It supplies the SRS and the view scale, and
        /// CanAutoUpdate requires it to be set there.
        /// </summary>
        private AcMapMap _currentMap;
        /// <summary>
        /// True between a mouse button-down and the following button-up. While it is true,
        /// UpdateViewHandler reloads only if the rounded scale has changed.
        /// </summary>
        private bool _panning;
        /// <summary>
        /// View scale rounded to whole units at the last automatic reload, so that 499.6 and 500.4
        /// both count as 500 and do not trigger a new load.
        /// </summary>
        private double _viewScale;
        /// <summary>
        /// Bounding-box string from GetBoundingBox at the last automatic reload. Handlers compare
        /// it with the current box to see whether the view has moved.
        /// </summary>
        private string _mapExtent;
        /// <summary>
        /// Re-entry flag for UpdateRecordingsHandler. A second mouse message that arrives while one
        /// is still being handled is ignored.
        /// </summary>
        private bool _isUpdated;
        /// <summary>
        /// Debounce flag for LoadRecordingsWithDebounceAsync. A load that is requested while
        /// another is running is dropped, not queued.
        /// </summary>
        private bool _isLoading;

        public RecordingsViewModel(ApplicationSettings appSettings, UserSettings userSettings)
        {
            ApplicationSettings = appSettings; UserSettings = userSettings;
        }
        public ApplicationSettings ApplicationSettings { get; set; }
        public UserSettings UserSettings { get; set; }
        /// <summary>
        /// Chooses the path from the host type on every call. Only the chosen path assigns
        /// _document, and only the map-host path assigns _currentMap. Both paths catch their own
        /// exceptions, so the awaited task faults only if the host check itself throws.
        /// </summary>
        public async System.Threading.Tasks.Task LoadRecordingsAsync()
        {
            if (AutoCADHelpers.IsMap3DOrCivil3D())
                await LoadRecordingsForMapAndCivilAsync();
            else
                await LoadRecordingsForPlainAsync();
        }
        /// <summary>
        /// Turns on automatic reloading. It must follow a load, because it needs the _document that
        /// the load captured, and calling it again leaves one subscription per handler.
        /// </summary>
        public void UpdateRecordings()
        {
            try
            {
                RaisePropertyChanged("UpdateRecordings");
                // Without a prior load there is no document to hook ViewChanged and CommandEnded
                // on, so nothing is attached at all, including the global message hook.
                if (_document == null)
                {
                    Logger.LogAction(Logger.LogLev.LogDebug, "UpdateRecordings skipped: recordings are not active.");
                    return;
                }
                // Safety: detach before attaching to prevent duplicate handlers.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage -= UpdateRecordingsHandler;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage += UpdateRecordingsHandler;
                _document.ViewChanged -= UpdateViewHandler;
                _document.ViewChanged += UpdateViewHandler;
                _document.CommandEnded -= UpdateCommandHandlerAsync;
                _document.CommandEnded += UpdateCommandHandlerAsync;
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, $"UpdateRecordings failed: {ex.Message}");
            }
        }
        /// <summary>
        /// Switches auto-update off and removes drawn markers. It is also called by the loaders
        /// when the coordinate system or EPSG code is missing.
        /// </summary>
        public void ReleaseRecordings()
        {
            try
            {
                RaisePropertyChanged("UpdateRecordings");
                Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage -= UpdateRecordingsHandler;
                if (_document != null)
                {
                    // Each detach has its own try, so a failure on ViewChanged still lets
                    // CommandEnded be detached.
                    try { _document.ViewChanged -= UpdateViewHandler; }
                    catch (Exception ex) { Logger.LogAction(Logger.LogLev.LogDebug, $"ReleaseRecordings ViewChanged detach failed: {ex.Message}"); }
                    try { _document.CommandEnded -= UpdateCommandHandlerAsync; }
                    catch (Exception ex) { Logger.LogAction(Logger.LogLev.LogDebug, $"ReleaseRecordings CommandEnded detach failed: {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogDebug, $"ReleaseRecordings event detach error: {ex.Message}");
            }
            // Runs even when a detach threw, because the outer catch only logs. Markers are erased
            // and the state is cleared in every case, and that clearing makes CanAutoUpdate false
            // for any handler still running.
            MarkerBlock.EraseBlockReferences("Marker", true);
            _document = null;
            _currentMap = null;
        }
        #region private format
        /// <summary>
        /// Map-host loader. It requests features in the map's EPSG code when the service lists that
        /// code, and reprojects every feature into the map SRS before drawing.
        /// </summary>
        private async System.Threading.Tasks.Task LoadRecordingsForMapAndCivilAsync()
        {
            try
            {
                // The map is fetched once and reused. ReleaseRecordings sets it back to null, and
                // GetCurrentMapEPSGCode later fetches it again.
                if (_currentMap == null)
                { _currentMap = AcMapMap.GetCurrentMap(); }
                // Must be assigned before GetBoundingBox is called below. GetBoundingBox reads
                // _document and returns an empty string when it is null, which would send an empty
                // bbox.
                _document = AcApp.DocumentManager.MdiActiveDocument;
                if (_document == null) return;

                string ms = _currentMap?.GetMapSRS().ToString();
                // An SRS string that is empty, or shorter than 7 characters, counts as no
                // coordinate system. The toolbar button is switched off and auto-update is
                // released before returning.
                if (string.IsNullOrEmpty(ms) || ms.Length < 7)
                {
                    MessageBox.Show("Please select a valid coordinate system", "Coordinate system is invalid", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AddIn.ToggleButton(AddIn.PanelInternalName, AddIn.ButtonInternalNameRecordings, false);
                    ReleaseRecordings();
                    Logger.LogAction(Logger.LogLev.LogError, "No valid coordinatesystem found");
                    return;
                }

                // Refreshes settings so that the credentials and scale limit read below reflect
                // the current configuration.
                UserSettings.Refresh();
                string baseUrl = "https://atlasapi.cyclomedia.com/recording/wfs";
                WFSConnectionUrl wfsUrl = new WFSConnectionUrl(baseUrl);
                wfsUrl.SetRequestType("GetFeature");
                wfsUrl.AddParameter("service", "WFS");
                wfsUrl.AddParameter("version", "1.1.0");
                wfsUrl.AddParameter("typeName", "atlas:Recording");
                // The bbox comes from the current screen corners, in the format described in
                // GetBoundingBox.
                wfsUrl.AddBbox(GetBoundingBox());
                // The OGC filter keeps only features whose expiredAt property is null.
                wfsUrl.AddFilter("<Filter><ogc:PropertyIsNull><ogc:PropertyName>expiredAt</ogc:PropertyName></ogc:PropertyIsNull></Filter>");

                // GetCurrentMapEPSGCode also re-reads the current map into _currentMap.
                string epsgCode = GetCurrentMapEPSGCode();
                if (!string.IsNullOrEmpty(epsgCode))
                {
                    // This makes a second authenticated request, to the capabilities endpoint. If
                    // the code is not listed, or the check fails, no srsName is added and the
                    // request goes out without one.
                    bool isSupported = await IsEpsgCodeSupportedByCyclomedia(epsgCode);

                    if (isSupported)
                        wfsUrl.SetSrsName("EPSG:" + epsgCode);
                }
                else
                    MessageBox.Show("Please select a valid coordinate system!", "Invalid Coordinate System", MessageBoxButton.OK, MessageBoxImage.Warning);

                string url = wfsUrl.BuildUrl();
                AuthenticationHeaderValue authentication;
                // Basic authentication encodes "username:password" as ASCII and then Base64. For
                // example, "ab" with password "cd" gives "YWI6Y2Q=". Bearer mode sends the stored
                // token as is. A missing value shows a message and returns before any request;
                // _document stays set.
                if (!UserSettings.UseClientId)
                {
                    string username = UserSettings.username;
                    string password = UserSettings.password;

                    if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    {
                        MessageBox.Show("Username or password is missing. Please check the settings.",
                            "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    byte[] byteArray = Encoding.ASCII.GetBytes(username + ":" + password);
                    authentication = new AuthenticationHeaderValue(
                        "Basic", Convert.ToBase64String(byteArray));
                }
                else
                {
                    string bearerToken = UserSettings.CyclomediaAccessToken;
                    if (string.IsNullOrEmpty(bearerToken))
                    {
                        MessageBox.Show("Bearer token is missing. Please check the settings.",
                            "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    authentication = new AuthenticationHeaderValue("Bearer", bearerToken);
                }

                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = authentication;
                    // ResponseHeadersRead returns once the headers arrive. The next line still
                    // reads the whole body as a string, whether or not the status is a success.
                    HttpResponseMessage response = await HttpClientProvider.Shared.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    string responseData = await response.Content.ReadAsStringAsync();


                    if (response.IsSuccessStatusCode)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(responseData);
                        IWFSFeatureCollection features = WFSReader.ExtractFeaturesFromXml(doc);
                        // Drawing step. It is run by ExecuteInCommandContextAsync so that it can
                        // lock the document and write to the database. It captures features, which
                        // must already be reprojected by the loop that follows this function.
                        async Task doneFeatures(object data)
                        {
                            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                            var db = doc.Database;
                            var ucs = doc.Editor.CurrentUserCoordinateSystem;

                            // Old markers are erased before waiting for the transaction check. If
                            // that check returns false, the drawing is left with no markers from
                            // this load.
                            MarkerBlock.EraseBlockReferences("Marker", true);

                            bool transactionFinished = AutoCADHelpers.WaitForTransactionToFinish(doc, 100, 5000);
                            // The lock is held while the transaction runs. The transaction is
                            // started only when AutoCADHelpers.WaitForTransactionToFinish returned
                            // true.
                            using (doc.LockDocument())
                            {
                                if (transactionFinished)
                                {
                                    using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = db.TransactionManager.StartTransaction())
                                    {
                                        try
                                        {

                                            // The layer is created with ACI colour 7 before the
                                            // block definition, because CreateBlockWithHatch
                                            // receives the layer name.
                                            LayerManager.CreateLayer(db, transaction, "Cyclomedia",
                                                Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7));

                                            string blockName = "Marker";

                                            MarkerBlock.CreateBlockWithHatch(db, transaction, blockName, "Cyclomedia");

                                            // The block table is opened for read, only to look up
                                            // the model space id and the block id by name. Model
                                            // space is opened for write so that references can be
                                            // appended to it.
                                            Autodesk.AutoCAD.DatabaseServices.BlockTable blockTable =
                                                transaction.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTable;

                                            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord blockTableRecord =
                                                transaction.GetObject(blockTable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace],
                                                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;

                                            foreach (var f in features)
                                            {
                                                // Coordinates are already in the map SRS at this
                                                // point and are treated as world coordinates.
                                                // TransformBy(ucs) then applies the editor's current
                                                // UCS matrix to each point.
                                                Autodesk.AutoCAD.Geometry.Point3d wp = new Autodesk.AutoCAD.Geometry.Point3d(f.Geometry.Coordinate.X,
                                                                                    f.Geometry.Coordinate.Y,
                                                                                    f.Geometry.Coordinate.Z);

                                                using (Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference =
                                                    new Autodesk.AutoCAD.DatabaseServices.BlockReference(wp.TransformBy(ucs), blockTable[blockName]))

                                                {
                                                    blockReference.Layer = "Cyclomedia";
                                                    // AppendEntity and AddNewlyCreatedDBObject must both
                                                    // run in this order for the reference to be kept
                                                    // when the transaction commits.
                                                    blockTableRecord.AppendEntity(blockReference);
                                                    blockReference.Draw();
                                                    transaction.AddNewlyCreatedDBObject(blockReference, true);
                                                }
                                            }

                                            // Commit runs only after every feature has been added.
                                            // Any exception in the loop aborts the transaction, so
                                            // none of this batch's markers are kept.
                                            transaction.Commit();

                                        }
                                        catch (Exception exception)
                                        {
                                            Logger.LogAction(Logger.LogLev.LogError, $"Unexpected Error Adding markers: {exception.Message}");
                                            transaction.Abort();
                                        }

                                    }
                                }
                            }
                        }
                        // Reprojects each feature in place into the map's SRS, which is read again
                        // for every feature. An empty SRS logs an error and returns, so drawing is
                        // skipped even though the old markers are still on screen.
                        foreach (var f in features)
                        {
                            string targetWkt = _currentMap.GetMapSRS().ToString();
                            if (string.IsNullOrWhiteSpace(targetWkt)) { Logger.LogAction(Logger.LogLev.LogError, "targetWkt is null!"); return; }
                            f.GeometryTranslator(targetWkt);
                        }
                        // Awaiting this keeps the loader running until the drawing step has
                        // finished, which lets LoadRecordingsWithDebounceAsync hold its flag for
                        // the whole load.
                        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(
                            doneFeatures, null);
                    }
                    else
                    {
                        // Any non-success status, including server errors, shows the same
                        // credentials message. The status code is written only to the console.
                        MessageBox.Show("Cannot connect to the WFS, please check the credentials within the settings", "Error calling WFS service", MessageBoxButton.OK, MessageBoxImage.Information);
                        Console.WriteLine("Error calling WFS service: " + response.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Unexpected Error LoadRecordingsAsync: " + ex.Message);

            }
        }
        /// <summary>
        /// Plain-host loader. It uses UserSettings.SelectedEpsgCode as the srsName and draws the
        /// feature coordinates as the service returns them, with no reprojection.
        /// </summary>
        private async System.Threading.Tasks.Task LoadRecordingsForPlainAsync()
        {
            try
            {
                Logger.LogAction(Logger.LogLev.LogDebug, "LoadRecordingsForPlainAsync: entered");
                _document = AcApp.DocumentManager.MdiActiveDocument;
                if (_document == null)
                {
                    Logger.LogAction(Logger.LogLev.LogError, "No active document found.");
                    return;
                }

                UserSettings.Refresh();
                string epsgcode = UserSettings.SelectedEpsgCode;
                // With no configured code the loader behaves like a missing map SRS: it shows a
                // warning, switches off the button, releases and returns.
                if (string.IsNullOrEmpty(epsgcode))
                {
                    MessageBox.Show("Please configure a valid EPSG code in the application settings.", "Coordinate System Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AddIn.ToggleButton(AddIn.PanelInternalName, AddIn.ButtonInternalNameRecordings, false);
                    ReleaseRecordings();
                    Logger.LogAction(Logger.LogLev.LogError, "No valid EPSG code found.");
                    return;
                }

                // Computed after _document is assigned above, because GetBoundingBox depends on
                // it.
                string boundingBox = GetBoundingBox();
                Logger.LogAction(Logger.LogLev.LogDebug, $"LoadRecordingsForPlainAsync: epsgCode='{epsgcode}' bbox='{boundingBox}' UseClientId={UserSettings.UseClientId}");
                WFSConnectionUrl wfsUrl = new WFSConnectionUrl("https://atlasapi.cyclomedia.com/recording/wfs");

                AuthenticationHeaderValue authentication;
                // Same credential rules as the map path. Here the credentials are checked before
                // the URL parameters are added, and a missing username or password shows the WFS
                // connection message instead.
                if (!UserSettings.UseClientId)
                {
                    string username = UserSettings.username;
                    string password = UserSettings.password;
                    if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    {
                        MessageBox.Show("Cannot connect to the WFS, please check the credetials within the settings", "Error calling WFS service", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    byte[] byteArray = Encoding.ASCII.GetBytes(username + ":" + password);
                    authentication = new AuthenticationHeaderValue(
                        "Basic", Convert.ToBase64String(byteArray));
                }
                else
                {
                    string bearerToken = UserSettings.CyclomediaAccessToken;
                    if (string.IsNullOrEmpty(bearerToken))
                    {
                        MessageBox.Show("Bearer token is missing. Please check the settings.",
                            "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    authentication = new AuthenticationHeaderValue("Bearer", bearerToken);
                }


                wfsUrl.SetRequestType("GetFeature");
                wfsUrl.AddParameter("service", "WFS");
                wfsUrl.AddParameter("version", "1.1.0");
                wfsUrl.AddParameter("typeName", "atlas:Recording");
                wfsUrl.AddBbox(boundingBox);
                // The setting is passed through unchanged; this path does not add an "EPSG:"
                // prefix, unlike the map path.
                wfsUrl.SetSrsName(epsgcode);
                wfsUrl.AddFilter("<Filter><ogc:PropertyIsNull><ogc:PropertyName>expiredAt</ogc:PropertyName></ogc:PropertyIsNull></Filter>");

                string url = wfsUrl.BuildUrl();
                Logger.LogAction(Logger.LogLev.LogDebug, $"LoadRecordingsForPlainAsync: wfsUrl='{url}'");
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = authentication;
                    HttpResponseMessage response = await HttpClientProvider.Shared.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    string responseData = await response.Content.ReadAsStringAsync();
                    Logger.LogAction(Logger.LogLev.LogDebug, $"LoadRecordingsForPlainAsync: response status={(int)response.StatusCode} bodyLength={responseData?.Length ?? 0}");

                    if (response.IsSuccessStatusCode)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(responseData);
                        var features = WFSReader.ExtractFeaturesFromXml(doc);
                        // Logs 0 when the reader returns null. The foreach in the drawing step
                        // still iterates the same collection.
                        Logger.LogAction(Logger.LogLev.LogDebug, $"LoadRecordingsForPlainAsync: feature count={features?.Count ?? 0}");

                        // Same sequence as the map path: erase the markers, wait for the
                        // transaction check, lock, create the layer and block, and append one
                        // UCS-transformed reference per feature in one transaction. The only
                        // difference is that references here are not drawn explicitly.
                        async Task done(object data)
                        {
                            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                            var db = document.Database;
                            var ucs = document.Editor.CurrentUserCoordinateSystem;

                            MarkerBlock.EraseBlockReferences("Marker", true);

                            bool transactionFinished = AutoCADHelpers.WaitForTransactionToFinish(document, 100, 5000);
                            using (document.LockDocument())
                            {
                                if (transactionFinished)
                                {
                                    using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = db.TransactionManager.StartTransaction())
                                    {
                                        try
                                        {

                                            LayerManager.CreateLayer(db, transaction, "Cyclomedia",
                                                Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7));

                                            string blockName = "Marker";

                                            MarkerBlock.CreateBlockWithHatch(db, transaction, blockName, "Cyclomedia");

                                            Autodesk.AutoCAD.DatabaseServices.BlockTable blockTable =
                                                transaction.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTable;

                                            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord blockTableRecord =
                                                transaction.GetObject(blockTable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace],
                                                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;

                                            foreach (var f in features)
                                            {
                                                Autodesk.AutoCAD.Geometry.Point3d wp = new Autodesk.AutoCAD.Geometry.Point3d(f.Geometry.Coordinate.X,
                                                                                    f.Geometry.Coordinate.Y,
                                                                                    f.Geometry.Coordinate.Z);

                                                using (Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference =
                                                    new Autodesk.AutoCAD.DatabaseServices.BlockReference(wp.TransformBy(ucs), blockTable[blockName]))

                                                {

                                                    blockReference.Layer = "Cyclomedia";
                                                    blockTableRecord.AppendEntity(blockReference);
                                                    transaction.AddNewlyCreatedDBObject(blockReference, true);
                                                }
                                            }
                                            transaction.Commit();

                                        }
                                        catch (Exception exception)
                                        {
                                            Logger.LogAction(Logger.LogLev.LogError, $"Unexpected Error Adding markers: {exception.Message}");
                                            transaction.Abort();
                                        }

                                    }
                                }
                            }
                        }

                        // Runs the drawing step in command context and waits for it to finish.
                        await Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(done, null);

                    }
                    else
                    {
                        MessageBox.Show("Cannot connect to the WFS, please check the credetials within the settings",
                            "Error calling WFS service", MessageBoxButton.OK, MessageBoxImage.Error);
                        Console.WriteLine("Error calling WFS service: " + response.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Unexpected Error LoadRecordingsAsync: " + ex.Message);
            }
        }
        /// <summary>
        /// Converts the screen corners to world coordinates to get the request bbox. It returns an
        /// empty string when there is no document or editor, or when any step throws.
        /// </summary>
        private string GetBoundingBox()
        {
            try
            {
                // CivilDLL can "unload" the MdiActiveDocument, making _document disposed and unsafe to use.
                if (_document == null) return string.Empty;
                if (_document.Editor == null) return string.Empty;
                
                Editor editor = _document.Editor;
                // SCREENSIZE gives the current viewport size in pixels. Its X and Y are truncated
                // to integers to form the bottom-right client point.
                Point2d screenSize = (Point2d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");

                System.Windows.Point pTopLeft = new System.Windows.Point(0, 0);
                // Windows client coordinates start at the top-left, so screen (0,0) maps to the
                // world top-left corner and the full screen size maps to the bottom-right.
                System.Windows.Point pBottomRight = new System.Windows.Point((int)screenSize.X, (int)screenSize.Y);
                // PointToWorld with viewport number 0 maps a client pixel onto world coordinates.
                Point3d dTopLeft = editor.PointToWorld(pTopLeft, 0);
                Point3d dBottomRight = editor.PointToWorld(pBottomRight, 0);

                // The normalized view direction is compared with world Z. Its angle measures how
                // far the view is tilted away from plan.
                Vector3d vViewDir = editor.GetCurrentView().ViewDirection;
                vViewDir = vViewDir.GetNormal();

                Vector3d vWorldZ = Vector3d.ZAxis;
                // The shift is the sine of the tilt times half the screen height in pixels. A plan
                // view gives an angle of 0 and no shift. A horizontal view with a screen 800
                // pixels tall gives sin(90°)·400 = 400.
                double viewShift = (Math.Sin(vViewDir.GetAngleTo(vWorldZ)) * (screenSize.Y / 2));

                string lowerLeft = ""; string upperRight = "";
                // The result reads "minX, minY,maxX, maxY", each value rounded to 4 decimals, with
                // a decimal point in any culture. A plan view spanning X 100..200 and Y 50..110
                // gives "100, 50,200, 110". In 3D mode the Y range is widened by viewShift at both
                // ends.
                if (UserSettings.Is3D)
                { lowerLeft = FormattableString.Invariant($"{Math.Round(dTopLeft.X, 4)}, {Math.Round(dBottomRight.Y - viewShift, 4)}"); upperRight = FormattableString.Invariant($"{Math.Round(dBottomRight.X, 4)}, {Math.Round(dTopLeft.Y + viewShift, 4)}"); }
                else
                { lowerLeft = FormattableString.Invariant($"{Math.Round(dTopLeft.X, 4)}, {Math.Round(dBottomRight.Y, 4)}"); upperRight = FormattableString.Invariant($"{Math.Round(dBottomRight.X, 4)}, {Math.Round(dTopLeft.Y, 4)}"); }

                // The two halves are joined with a bare comma.
                return lowerLeft + "," + upperRight;
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "GetBoundingBox: " + ex.ToString()); return string.Empty;
            }
        }
        /// <summary>
        /// Builds a transform from the coordinate system described by the WKT to the dictionary
        /// entry "LL84" and applies it to the point's X, Y and Z. It takes the code from
        /// ConvertWktToCoordinateSystemCode, looks it up in the catalog dictionary, and returns the
        /// transformed MgCoordinate.
        /// </summary>
        private static MgCoordinate TransformCurrentToLL84(Point3d WorldPoint, string srswkt)
        {
            MgCoordinateSystemFactory factory = new MgCoordinateSystemFactory();
            string RuntimeCSCode = factory.ConvertWktToCoordinateSystemCode(srswkt);
            MgCoordinateSystemDictionary dictionary = factory.GetCatalog().GetCoordinateSystemDictionary();
            MgCoordinateSystem src = dictionary.GetCoordinateSystem(RuntimeCSCode);
            MgCoordinateSystem dest = dictionary.GetCoordinateSystem("LL84");
            MgTransform transform = factory.GetTransform(src, dest);
            return transform.Transform(WorldPoint.X, WorldPoint.Y, WorldPoint.Z);
        }

        #endregion


        #region event format
        /// <summary>
        /// Handles ViewChanged. As an async void event handler it catches everything itself,
        /// because an exception would otherwise escape to the host.
        /// </summary>
        private async void UpdateViewHandler(object sender, EventArgs e)
        {
            try
            {
                if (!CanAutoUpdate())
                    return;

                // The map host reports its own scale. Otherwise GetViewScale derives one from the
                // view width.
                double currentViewScale = AutoCADHelpers.IsMap3DOrCivil3D() ?
                     _currentMap.GetViewScale() : GetViewScale();

                // Reloads when the rounded scale differs from the last one, or when no mouse pan
                // is in progress. During a drag only a zoom triggers a load here, and the
                // button-up handler covers the pan itself.
                if (_viewScale != Math.Round(currentViewScale, 0) || !_panning)
                {
                    // Loads happen only below the configured scale limit. For example, with a
                    // limit of 2000, a scale of 1500 reloads and 2500 does nothing.
                    if (currentViewScale < UserSettings.RecordingsScale)
                    {
                        Logger.LogAction(Logger.LogLev.LogDebug, $"UpdateViewHandler: reloading recordings, scale={currentViewScale:F1}");
                        // The debounced load returns at once if another load is running. The scale
                        // and extent below are still recorded, as if that view had been loaded.
                        await LoadRecordingsWithDebounceAsync();
                        _viewScale = Math.Round(currentViewScale, 0);
                        _mapExtent = GetBoundingBox();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, $"Error in UpdateViewHandler: {ex.Message}");
            }
        }
        /// <summary>
        /// Handles CommandEnded. It catches changes made by commands that move the view without a
        /// change of scale, which the other handlers treat as zooms.
        /// </summary>
        private async void UpdateCommandHandlerAsync(object sender, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs e)
        {
            try
            {
                if (!CanAutoUpdate())
                    return;

                var currentViewScale = AutoCADHelpers.IsMap3DOrCivil3D() ?
                    _currentMap.GetViewScale() : GetViewScale();

                var boundingbox = GetBoundingBox();
                // Reloads only when the rounded scale is the same as at the last reload but the
                // extent string differs. A zoom command is therefore left to UpdateViewHandler.
                if (_viewScale == Math.Round(currentViewScale, 0) && _mapExtent != boundingbox)
                {
                    if (currentViewScale < UserSettings.RecordingsScale)
                    {
                        Logger.LogAction(Logger.LogLev.LogDebug, $"UpdateCommandHandlerAsync: reloading recordings, scale={currentViewScale:F1}");
                        // Waits 500 ms and then calls LoadRecordingsAsync directly, bypassing the
                        // _isLoading debounce.
                        await System.Threading.Tasks.Task.Delay(500);
                        await LoadRecordingsAsync();
                        _viewScale = Math.Round(currentViewScale, 0);
                        _mapExtent = boundingbox;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, $"Error in UpdateCommandHandlerAsync: {ex.Message}");
            }
        }
        /// <summary>
        /// Handles PreTranslateMessage for every window message of the application. This is why it
        /// filters down to four mouse messages before doing any work.
        /// </summary>
        private async void UpdateRecordingsHandler(object sender, Autodesk.AutoCAD.ApplicationServices.PreTranslateMessageEventArgs e)
        {
            bool acquiredUpdateLock = false;
            try
            {
                if (!CanAutoUpdate())
                    return;

                // Process only the viewport move/zoom completion events.
                if (e.Message.message != WM_LBUTTONUP &&
                    e.Message.message != WM_MBUTTONUP &&
                    e.Message.message != WM_LBUTTONDOWN &&
                    e.Message.message != WM_MBUTTONDOWN)
                    return;

                // Only the invocation that set _isUpdated clears it in finally. An invocation that
                // returned here leaves the flag to its owner.
                if (_isUpdated)
                    return;

                _isUpdated = true;
                acquiredUpdateLock = true;


                var currentViewScale = AutoCADHelpers.IsMap3DOrCivil3D() ?
                    _currentMap.GetViewScale() :
                    GetViewScale();
                var boundingbox = GetBoundingBox();

                // A button-up ends a pan or zoom. It reloads when the extent string changed and
                // the scale is below the limit, then records the new scale and extent.
                if (e.Message.message == WM_LBUTTONUP ||
                    e.Message.message == WM_MBUTTONUP)  // zoom & pan
                {
                    _panning = false;
                    if (_mapExtent != boundingbox &&
                        currentViewScale < UserSettings.RecordingsScale)
                    {
                        Logger.LogAction(Logger.LogLev.LogDebug, $"UpdateRecordingsHandler: reloading recordings, scale={currentViewScale:F1} bbox='{boundingbox}'");
                        await LoadRecordingsWithDebounceAsync();
                        _viewScale = Math.Round(currentViewScale, 0);
                        _mapExtent = boundingbox;
                    }
                }
                // A button-down only marks the drag start. It runs after the button-up branch,
                // which it cannot overlap because a message has only one id.
                if (e.Message.message == WM_MBUTTONDOWN ||
                    e.Message.message == WM_LBUTTONDOWN) //start zoom & pan
                    _panning = true;


            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, $"Error in UpdateRecordingsHandler: {ex.Message}");
            }
            finally
            {
                if (acquiredUpdateLock)
                    _isUpdated = false;
            }
        }
        /// <summary>
        /// Derives an EPSG code from the current map's WKT through the coordinate-system factory.
        /// It returns null when the factory throws or the code string is empty, and it also
        /// replaces _currentMap as a side effect.
        /// </summary>
        private string GetCurrentMapEPSGCode()
        {
            _currentMap = AcMapMap.GetCurrentMap();
            string mapWKT = _currentMap.GetMapSRS();
            MgCoordinateSystemFactory CoordSysFactory = new MgCoordinateSystemFactory();
            try
            {
                string epsgCode = CoordSysFactory.Create(mapWKT).EpsgCode.ToString();

                if (!string.IsNullOrEmpty(epsgCode))
                {
                    return epsgCode;
                }

                Logger.LogAction(Logger.LogLev.LogError, "No valid EPSG code found for the selected coordinate system.");
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, $"Error obtaining EPSG code: {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Checks the service's GetCapabilities document, requested as JSON, for "EPSG:" plus the
        /// code. It returns false when credentials are missing, the status is not a success,
        /// parsing fails or no entry matches.
        /// </summary>
        private async Task<bool> IsEpsgCodeSupportedByCyclomedia(string epsgCode)
        {
            try
            {
                // Build the request URL for GetCapabilities
                string getCapabilitiesUrl = "https://atlasapi.cyclomedia.com/api/featureserver/wfs?SERVICE=WFS&REQUEST=GetCapabilities&ACCEPTVERSIONS=2.0.0,1.1.0,1.0.0&Outputformat=application/json";

                AuthenticationHeaderValue authentication;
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

                    byte[] byteArray = Encoding.ASCII.GetBytes(username + ":" + password);
                    authentication = new AuthenticationHeaderValue(
                        "Basic", Convert.ToBase64String(byteArray));
                }
                else
                {
                    string bearerToken = UserSettings.CyclomediaAccessToken;
                    if (string.IsNullOrEmpty(bearerToken))
                    {
                        MessageBox.Show("Bearer token is missing. Please check the settings.",
                            "Authentication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                    authentication = new AuthenticationHeaderValue("Bearer", bearerToken);
                }


                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, getCapabilitiesUrl))
                {
                    request.Headers.Authorization = authentication;
                    // Without a completion option the whole response is buffered before SendAsync
                    // returns.
                    var response = await HttpClientProvider.Shared.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        response.EnsureSuccessStatusCode();


                        string responseContent = await response.Content.ReadAsStringAsync();
                        var responseJson = JObject.Parse(responseContent);
                        // Only the first feature type's OtherSRS list is consulted. If the path is
                        // missing, or is not an array, the result is false.
                        var srsList = responseJson.SelectToken("wfs:WFS_Capabilities.wfs:FeatureTypeList.wfs:FeatureType[0].wfs:OtherSRS");

                        // Check if the requested EPSG Code is in the list of Cyclomedia's supported SRS
                        if (srsList != null && srsList.Type == JTokenType.Array)
                        {
                            foreach (var srs in srsList)
                            {
                                // Matching ignores case and requires the whole string to be equal,
                                // so "3857" matches "EPSG:3857" or "epsg:3857" but not
                                // "EPSG:38570".
                                if (srs.ToString().Equals("EPSG:" + epsgCode, StringComparison.OrdinalIgnoreCase))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, $"Error checking Cyclomedia capabilities: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Drops the call if a load is already running. The flag is cleared in finally, so an
        /// exception in the load cannot leave loading blocked for good.
        /// </summary>
        private async System.Threading.Tasks.Task LoadRecordingsWithDebounceAsync()
        {
            if (_isLoading)
                return;

            try
            {
                _isLoading = true;
                await LoadRecordingsAsync();
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Auto-update needs a captured document. On a map host it also needs the current map,
        /// since the handlers call _currentMap.GetViewScale without a null check.
        /// </summary>
        private bool CanAutoUpdate()
        {
            if (_document == null)
                return false;

            return !AutoCADHelpers.IsMap3DOrCivil3D() || _currentMap != null;
        }

        /// <summary>
        /// Scale is the view width divided by the screen width in pixels and then by 0.00028. A
        /// view 100 units wide on 1000 pixels gives 100 / 1000 / 0.00028 ≈ 357.14.
        /// </summary>
        private double GetViewScale()
        {
            var ed = _document?.Editor;
            if (ed == null)
                return 1.0;

            var screenSize = (Point2d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
            // A missing editor or a zero or negative width returns 1.0 instead of dividing by
            // zero.
            if (screenSize.X <= 0)
                return 1.0;

            // The view record returned by GetCurrentView is disposed after its width is read.
            using (var view = ed.GetCurrentView())
                return view.Width / screenSize.X / 0.00028;
        }
        #endregion
        private void RaisePropertyChanged(string propertyName)
        {
            // Raises PropertyChanged only when there are subscribers. Both UpdateRecordings and
            // ReleaseRecordings use the same property name.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
