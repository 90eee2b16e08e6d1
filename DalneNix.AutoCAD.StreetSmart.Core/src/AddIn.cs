using System;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;

using System.Security.Policy;
using System.Windows.Controls.Primitives;

namespace DalneNix.AutoCAD.StreetSmart
{
    /// <summary>
    /// AutoCAD .NET plugin to integrate with StreetSmart.
    /// </summary>
    /// <remarks>
    /// This plugin integrates the StreetSmart API v3 of CycloMedia in AutoCAD.
    /// Via a dockable panel (WebView framework), the user can visualize (oblique) panos and map to 
    ///     drag and or select a location. 
    /// - A right click on the map, open measurement dialog. User select two point (with snapping to line endings), result 
    ///     is a measurement in AutoCAD
    /// - A right click on the pano, open measurement dialog. User select two point (with snapping to 3D point), result 
    ///     is a measurement in AutoCAD
    /// - Location of user are shown in AutoCAD
    /// - Recorded panoramas are shown in AutoCAD (register look up in web service)
    /// - Elements ((non) 3D markups) from StreetSmart are shown in AutoCAD
    /// - Geometries from AutoCAD can be shown as overlay in StreetSmart and can be used to measure in StreetSmart.
    /// </remarks>
    public class AddIn : IExtensionApplication
    {
        /// <summary>
        /// Gets or sets the user settings.
        /// </summary>
        private UserSettings userSettings;

        /// <summary>
        /// Gets the .exe folder at runtime.
        /// </summary>
        /// <value>
        /// The assembly folder.
        /// </value>
        public static string AssemblyFolder
        {
            get
            {
                // CodeBase gives a file URI. UriBuilder and UnescapeDataString turn it into a
                // local path, and GetDirectoryName strips the DLL name to leave its folder.
                return Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Path));
            }
        }

        /// <summary>
        /// Gets the StreetSmart folder at runtime.
        /// </summary>
        /// <value>
        /// The assembly folder.
        /// </value>
        public static string SupportFolder
        {
            get
            {
                // GetFullPath makes the folder path absolute. The folder itself is the same as
                // AssemblyFolder.
                return Path.GetFullPath(AddIn.AssemblyFolder);
            }
        }

        /// <summary>
        /// Gets or sets the messagehandler.
        /// </summary>
        /// <value>
        /// The messagehandler.
        /// </value>
        public MessageHandler Messagehandler
        {
            // The instance property reads and writes the static field, so setting it on any
            // instance replaces the handler used by every command handler.
            get { return messagehandler; }
            set { messagehandler = value; }
        }

        /// <summary>
        /// Internal reference to the message handler.
        /// </summary>
        private static MessageHandler messagehandler;

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <returns>The StreetSmart Add-In version in the form "Major.Minor". e.g. "2020.1"</returns>
        public static string GetVersion()
        {
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            // Only Major and Minor are used, so for example version 2020.1.3.0 gives "2020.1".
            return string.Format("{0}.{1}", ver.Major, ver.Minor);
        }

        #region Ribbon Constants

        /// <summary>
        /// Value of the Name property of the RibbonTab.
        /// </summary>
        private const string RibbonInternalName = "AMP_MENU_ID";

        /// <summary>
        /// Value of the Title property of the RibbonTab.
        /// </summary>
        private const string RibbonDisplayName = "StreetSmart";

        #region Properties of the RibbonPanel

        /// <summary>
        /// Value of the Name property of the RibbonPanel.
        /// </summary>
        public const string PanelInternalName = "AMP_PANEL_ID";

        /// <summary>
        /// Value of the Title property of the RibbonPanel.
        /// </summary>
        private const string PanelDisplayName = "StreetSmart tools";

        #endregion

        #region Properties RibbonButton Recordings

        /// <summary>
        /// Value of the Name property of the RibbonButton
        /// </summary>
        public const string ButtonInternalNameRecordings = "AMP_BUTTON_Recordings";

        /// <summary>
        /// Value of the Text property of the RibbonButton.
        /// </summary>
        private const string ButtonDisplayNameRecordings = "Recordings";

        /// <summary>
        /// Value of the ToolTip property of the RibbonButton.
        /// </summary>
        private const string ButtonTooltipRecordings = "Show dialog StreetSmartRecordings";

        /// <summary>
        /// Value of the Image property of the RibbonButton.
        /// </summary>
        private const string RibbonImageSmallRecordings = "location16";

        /// <summary>
        /// Value of the LargeImage property of the RibbonButton.
        /// </summary>
        private const string RibbonImageLargeRecordings = "location32";
        #endregion

        #region Properties RibbonButton Coordinate System

        /// <summary>
        /// Value of the Name property of the RibbonButton
        /// </summary>
        public const string ButtonInternalNameCoordSystem = "AMP_BUTTON_Coordinate System";

        /// <summary>
        /// Value of the Text property of the RibbonButton.
        /// </summary>
        private const string ButtonDisplayNameCoordSystem = "Coordinate \n System ";

        /// <summary>
        /// Value of the ToolTip property of the RibbonButton.
        /// </summary>
        private const string ButtonTooltipCoordSystem = "Show dialog Coordinate System";

        /// <summary>
        /// Value of the Image property of the RibbonButton.
        /// </summary>
        private const string RibbonImageSmallCoordSystem = "coordinates16";

        /// <summary>
        /// Value of the LargeImage property of the RibbonButton.
        /// </summary>
        private const string RibbonImageLargeCoordSystem = "coordinates32";
        #endregion

        #region Properties RibbonButton Settings

        /// <summary>
        /// Value of the Name property of the RibbonButton
        /// </summary>
        public const string ButtonInternalNameSettings = "AMP_BUTTON_Settings";

        /// <summary>
        /// Value of the Text property of the RibbonButton.
        /// </summary>
        private const string ButtonDisplayNameSettings = "Settings";

        /// <summary>
        /// Value of the ToolTip property of the RibbonButton.
        /// </summary>
        private const string ButtonTooltipSettings = "Show dialog StreetSmartSettings";

        /// <summary>
        /// Value of the Image property of the RibbonButton.
        /// </summary>
        private const string RibbonImageSmallSettings = "settings16";

        /// <summary>
        /// Value of the LargeImage property of the RibbonButton.
        /// </summary>
        private const string RibbonImageLargeSettings = "settings32";
        #endregion

        #region Properties RibbonButton StreetSmart

        /// <summary>
        /// Value of the Name property of the RibbonButton.
        /// </summary>
        public const string ButtonInternalNameStreetSmart = "AMP_BUTTON_StreetSmart";

        /// <summary>
        /// Value of the Text property of the RibbonButton.
        /// </summary>
        private const string ButtonDisplayNameStreetSmart = "Panorama";

        /// <summary>
        /// Value of the ToolTip property of the RibbonButton.
        /// </summary>
        private const string ButtonTooltipStreetSmart = "Show dialog StreetSmart";

        /// <summary>
        /// Value of the Image property of the RibbonButton.
        /// </summary>
        private const string RibbonImageSmallStreetSmart = "panorama16";

        /// <summary>
        /// Value of the LargeImage property of the RibbonButton.
        /// </summary>
        private const string RibbonImageLargeStreetSmart = "panorama32";
        #endregion

        #region Properties RibbonButton Measurement

        /// <summary>
        /// Value of the Name property of the RibbonButton
        /// </summary>
        public const string ButtonInternalNameMeasurement = "AMP_BUTTON_Measure";

        /// <summary>
        /// Value of the Text property of the RibbonButton.
        /// </summary>
        private const string ButtonDisplayNameMeasurement = "Measure";

        /// <summary>
        /// Value of the ToolTip property of the RibbonButton.
        /// </summary>
        private const string ButtonTooltipMeasurement = "Show dialog StreetSmart with Measurements";

        /// <summary>
        /// Value of the Image property of the RibbonButton.
        /// </summary>
        private const string RibbonImageSmallMeasurement = "measure16";

        /// <summary>
        /// Value of the LargeImage property of the RibbonButton.
        /// </summary>
        private const string RibbonImageLargeMeasurement = "measure32";
        #endregion

        #region Properties RibbonButton Overlay

        /// <summary>
        /// Value of the Name property of the RibbonButton.
        /// </summary>
        public const string ButtonInternalNameOverlay = "AMP_BUTTON_Overlay";

        /// <summary>
        /// Value of the Text property of the RibbonButton.
        /// </summary>
        private const string ButtonDisplayNameOverlay = "Overlay";

        /// <summary>
        /// Value of the ToolTip property of the RibbonButton.
        /// </summary>
        private const string ButtonTooltipOverlay = "Show dialog StreetSmart with Overlay";

        /// <summary>
        /// Value of the Image property of the RibbonButton.
        /// </summary>
        private const string RibbonImageSmallOverlay = "layers16";

        /// <summary>
        /// Value of the LargeImage property of the RibbonButton.
        /// </summary>
        private const string RibbonImageLargeOverlay = "layers32";
        #endregion

        #region Properties RibbonButton StreetSmart AI

        /// <summary>
        /// Value of the Name property of the RibbonButton.
        /// </summary>
        public const string ButtonInternalNameStreetSmartAI = "AMP_BUTTON_StreetSmartAI";

        /// <summary>
        /// Value of the Text property of the RibbonButton.
        /// </summary>
        private const string ButtonDisplayNameStreetSmartAI = "AI";

        /// <summary>
        /// Value of the ToolTip property of the RibbonButton.
        /// </summary>
        private const string ButtonTooltipStreetSmartAI = "Show dialog StreetSmart AI";

        /// <summary>
        /// Value of the Image property of the RibbonButton.
        /// </summary>
        private const string RibbonImageSmallStreetSmartAI = "AI32";

        /// <summary>
        /// Value of the LargeImage property of the RibbonButton.
        /// </summary>
        private const string RibbonImageLargeStreetSmartAI = "AI32";
        #endregion

        #region Properties RibbonButton StreetSmart Help

        /// <summary>
        /// Value of the Name property of the RibbonButton.
        /// </summary>
        public const string ButtonInternalNameStreetSmartHelp = "AMP_BUTTON_StreetSmartHelp";

        /// <summary>
        /// Value of the Text property of the RibbonButton.
        /// </summary>
        private const string ButtonDisplayNameStreetSmartHelp = "Help";

        /// <summary>
        /// Value of the ToolTip property of the RibbonButton.
        /// </summary>
        private const string ButtonTooltipStreetSmartHelp = "Show dialog StreetSmart Help";

        /// <summary>
        /// Value of the Image property of the RibbonButton.
        /// </summary>
        private const string RibbonImageSmallStreetSmartHelp = "help16";

        /// <summary>
        /// Value of the LargeImage property of the RibbonButton.
        /// </summary>
        private const string RibbonImageLargeStreetSmartHelp = "help32";
        #endregion

        #endregion

        /// <summary>
        /// Called when extension is initialized.
        /// </summary>
        public void Initialize()
        {
            // Configure log
            Logger.LogFolder = Path.GetTempPath();
            // The log file is written to the user's temp folder under this fixed name.
            Logger.LogFileName = "DalneNix.AutoCAD.StreetSmart.StreetSmart_2023_log.txt";

            // initialiseer globale exception handling voor AddIn-laag
            GlobalExceptionHandler.EnsureInitialized();

            // A failure to read the version is only logged, and loading continues.
            try
            {
                string version = AddIn.GetVersion();
                Logger.LogAction(Logger.LogLev.LogDebug, "Start loading Extension, version {0}", version);
            }
            catch (System.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Get version failed: " + ex.Message);
            }

            // Create messagehandler
            if (AddIn.messagehandler == null)
            {
                // At this point userSettings has not been assigned in Initialize.
                AddIn.messagehandler = new MessageHandler(userSettings);
                Logger.LogAction(Logger.LogLev.LogDebug, "MessageHandler initialized in Initialize()");
            }

            // If the Ribbon System is already initialized, create the ribbon now
            if (Autodesk.Windows.ComponentManager.Ribbon == null)
            {
                // Otherwise wait for the Ribbon System to be initialized
                Autodesk.Windows.ComponentManager.ItemInitialized += ComponentManager_ItemInitialized;
                // This records that ItemInitialized was subscribed, so CreateRibbon knows to
                // unsubscribe from it later.
                itemInitializedHandlerAttached = true;
                HookIdleHandler();
            }
            else
            {
                try
                {
                    CreateRibbon();
                }
                catch (System.Exception ex)
                {
                    Logger.LogAction(Logger.LogLev.LogError, "CreateRibbon failed during Initialize: " + ex.Message);
                }
            }

            // Watching WSCURRENT lets the tab be rebuilt after a workspace switch, which can
            // replace the ribbon contents.
            Application.SystemVariableChanged += OnSystemVariableChanged;

        }

        /// <summary>
        /// Called when extension is closed.
        /// </summary>
        /// <remarks>
        /// Create ribbon is done inside <see cref="Initialize"/> method.
        /// <see cref="CreateRibbon"/> is called when RibbonInit system is completed.
        /// </remarks>
        public void Terminate()
        {
            // The shared message handler is disposed when AutoCAD unloads the extension. The null
            // check covers the case where it was never created.
            AddIn.messagehandler?.Dispose();
        }

        private bool itemInitializedHandlerAttached = false;
        private bool idleHandlerAttached;
        private bool themeHandlerAttached;

        /// <summary>
        /// Create ribbon menu and panel when Ribbon is initialized.
        /// </summary>
        private void ComponentManager_ItemInitialized(object sender, RibbonItemEventArgs e)
        {
            // The settings are created here, before both the ribbon and the new message handler,
            // so that the handler receives them.
            this.userSettings = new UserSettings();
            this.CreateRibbon();

            // Messagehandler updates when settings changed; the one it replaces is disposed.
            this.Messagehandler?.Dispose();
            this.Messagehandler = new MessageHandler(this.userSettings);
        }

        /// <summary>
        /// handles event from Acad when system variable changed. Track the event named from static fields of the class
        /// </summary>
        /// <param name="sender">object send the event</param>
        /// <param name="e">arguments of the event</param>
        private void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            try
            {
                // WSCURRENT holds the name of the current workspace. The match ignores case
                // because system variable names may arrive in either case.
                if (e.Name.Equals("WSCURRENT", StringComparison.OrdinalIgnoreCase))
                {
                    // e.Name holds the variable name and not the new workspace value.
                    Logger.LogAction(Logger.LogLev.LogDebug, "Workspace changed to: {0}",e.Name);
                    // ensure ribbon recreated for new workspace
                    this.CreateRibbon();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Error handling system variable change: " + ex.Message);
            }
        }

        private void HookIdleHandler()
        {
            // The flag stops the handler from being attached twice, which would otherwise cause
            // CreateRibbon to run twice for one idle event.
            if (!idleHandlerAttached)
            {
                Application.Idle += OnApplicationIdle;
                idleHandlerAttached = true;
            }
        }

        private void UnhookIdleHandler()
        {
            // Detaching happens only when the handler is attached, so calling this repeatedly from
            // CreateRibbon is harmless.
            if (idleHandlerAttached)
            {
                Application.Idle -= OnApplicationIdle;
                idleHandlerAttached = false;
            }
        }

        private void OnApplicationIdle(object sender, EventArgs e)
        {
            try
            {
                // Only attempt when UI is ready and a drawing is open, as CreateRibbon needs one
                if (Autodesk.Windows.ComponentManager.Ribbon != null && Application.DocumentManager.MdiActiveDocument != null)
                {
                    this.CreateRibbon();
                    // Once created, stop listening for idle events
                    UnhookIdleHandler();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Idle ribbon creation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Enables the button.
        /// </summary>
        /// <param name="PanelInternalName">Name of the panel internal.</param>
        /// <param name="ButtonInternalName">Name of the button internal.</param>
        /// <param name="Enable">if set to <c>true</c> [enable].</param>
        public static void EnableButton(string PanelInternalName, string ButtonInternalName, bool Enable)
        {
            try
            {
                // A null ribbon, a missing panel or a missing button all lead to the early return
                // below, so callers can use this before the ribbon exists.
                RibbonPanel ribbonPanel = ComponentManager.Ribbon?.FindPanel(PanelInternalName, false);
                RibbonItem ribbonButton = ribbonPanel?.FindItem(ButtonInternalName, true);
                if (ribbonButton == null)
                {
                    return;
                }
                ribbonButton.IsEnabled = Enable;
            }
            catch (System.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "EnableButton : " + ex.Message);
            }
        }

        /// <summary>
        /// Change checked status of the toggle button.
        /// </summary>
        /// <param name="PanelInternalName">Name of the panel internal.</param>
        /// <param name="ButtonInternalName">Name of the button internal.</param>
        /// <param name="Toggle">if set to <c>true</c> [toggle].</param>
        public static bool ToggleButton(string PanelInternalName, string ButtonInternalName, bool Toggle)
        {
            var returnValue = false;
            try
            {
                RibbonPanel ribbonPanel = ComponentManager.Ribbon?.FindPanel(PanelInternalName, false);
                RibbonItem ribbonItem = ribbonPanel?.FindItem(ButtonInternalName, true);
                if (ribbonItem == null)
                {
                    return returnValue;
                }
                // The type is checked by its simple name and not by an is-test. A subclass of
                // RibbonToggleButton with a different name is therefore not toggled.
                if (ribbonItem.GetType().Name == "RibbonToggleButton")
                {
                    // The same item is looked up a second time and cast. This relies on FindItem
                    // returning the same toggle button as the lookup above.
                    RibbonToggleButton ribbonButton = (RibbonToggleButton)ribbonPanel.FindItem(ButtonInternalName, true);
                    // The value returned is true only when the checked state actually changed.
                    // Calling this again with the same state returns false and has no effect.
                    if (ribbonButton.IsChecked != Toggle)
                    {
                        ribbonButton.IsChecked = Toggle;
                        returnValue = true;
                    }
                }
                return returnValue;
            }
            catch (System.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ToggleButton : " + ex.Message);
                return returnValue;
            }
        }

        /// <summary>
        /// Sets the large image of the button for the current theme.
        /// </summary>
        /// <param name="PanelInternalName">Name of the panel internal.</param>
        /// <param name="ButtonInternalName">Name of the button internal.</param>
        public static void ThemeButton(string PanelInternalName, string ButtonInternalName, string RibbonImageLarge, string themeSuffix)
        {
            try
            {
                var ribbonPanel = ComponentManager.Ribbon?.FindPanel(PanelInternalName, false);
                RibbonItem ribbonButton = ribbonPanel?.FindItem(ButtonInternalName, true);

                if (ribbonButton != null)
                {
                    try
                    {
                        // The file name is the base image name plus the theme suffix plus ".png".
                        // For example, "measure32" with "_Dark" gives "measure32_Dark.png". Both
                        // the pack resource and the Images folder must hold a file with exactly
                        // that name.
                        string imageFileName = RibbonImageLarge + themeSuffix + ".png";
                        BitmapImage bitmap = null;
                        
                        // Try pack URI approach first
                        try
                        {
                            // The pack URI finds the image among the resources built into the
                            // DalneNix.AutoCAD.StreetSmart.Core assembly. If the assembly or
                            // resource name changes, this load fails and only the file fallback
                            // below is left.
                            bitmap = new BitmapImage(new Uri("pack://application:,,,/DalneNix.AutoCAD.StreetSmart.Core;component/Images/" + imageFileName));
                            // Freezing makes the bitmap read-only and lets other threads use it.
                            // It also means the bitmap cannot be changed after it is assigned to
                            // the button.
                            bitmap.Freeze();
                        }
                        catch (System.Exception packEx)
                        {
                            // This failure is expected when the image is not embedded, so it is
                            // logged as debug and not as an error.
                            Logger.LogAction(Logger.LogLev.LogDebug, "ThemeButton pack URI failed, trying file path: " + packEx.Message);

                            // Fallback: Try to load from file path
                            string assemblyPath = System.IO.Path.GetDirectoryName(System.Uri.UnescapeDataString(new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Path));
                            string imagePath = System.IO.Path.Combine(assemblyPath, "Images", imageFileName);
                            
                            if (System.IO.File.Exists(imagePath))
                            {
                                bitmap = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                                bitmap.Freeze();
                                Logger.LogAction(Logger.LogLev.LogDebug, "ThemeButton loaded from file: " + imagePath);
                            }
                            else
                            {
                                Logger.LogAction(Logger.LogLev.LogError, "ThemeButton: Image file not found at " + imagePath);
                            }
                        }
                        
                        // If the image cannot be found, bitmap stays null and the button keeps its
                        // current large image instead of being cleared.
                        if (bitmap != null)
                        {
                            ribbonButton.LargeImage = bitmap;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Logger.LogAction(Logger.LogLev.LogError, "ThemeButton: Failed to load image " + RibbonImageLarge + themeSuffix + ".png: " + ex.Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "ThemeButton : " + ex.Message);
            }
        }

        /// <summary>
        /// Get status of the toggle button (if any)
        /// </summary>
        /// <param name="PanelInternalName">Name of the panel internal.</param>
        /// <param name="ButtonInternalName">Name of the button internal.</param>
        public static bool IsChecked(string PanelInternalName, string ButtonInternalName)
        {
            var returnValue = false;
            try
            {
                RibbonPanel ribbonPanel = ComponentManager.Ribbon?.FindPanel(PanelInternalName, false);
                RibbonItem ribbonItem = ribbonPanel?.FindItem(ButtonInternalName, true);
                if (ribbonItem == null)
                {
                    return returnValue;
                }
                // Items that are not toggle buttons always report false. So do missing panels or
                // missing buttons.
                if (ribbonItem.GetType().Name == "RibbonToggleButton")
                {
                    returnValue = ((RibbonToggleButton)ribbonPanel.FindItem(ButtonInternalName, true)).IsChecked;
                }
                return returnValue;
            }
            catch (System.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "IsChecked : " + ex.Message);
                return returnValue;
            }
        }

        /// <summary>
        /// Create the StreetSmart Ribbon menu, panel and buttons.
        /// </summary>
        private void CreateRibbon()
        {
            try
            {
                // Ensure centrale exception-handler geactiveerd is (incl. DockPalettes)
                GlobalExceptionHandler.EnsureInitialized();

                // There is no ribbon work without an active drawing. The workspace and idle paths
                // try again later, so an early return here is not fatal.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                {
                    return;
                }

                // This is the same ribbon object that the Initialize and idle paths checked for
                // null before calling in here.
                Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;

                // Add ribbon tab
                RibbonTab tab = ribbon.FindTab(AddIn.RibbonInternalName);

                if (tab == null)
                {
                    tab = new Autodesk.Windows.RibbonTab();
                    tab.Title = AddIn.RibbonDisplayName;
                    tab.Id = AddIn.RibbonInternalName;

                    ribbon.Tabs.Add(tab);
                }

                Autodesk.Windows.RibbonPanelSource ribbonPanelSource = null;

                // The panel is searched across the whole ribbon by Id and not only inside this
                // tab. If another tab already holds the panel, nothing is added to this tab.
                Autodesk.Windows.RibbonPanel ribbonPanel = ribbon.FindPanel(AddIn.PanelInternalName, false);

                if (ribbonPanel == null)
                {
                    ribbonPanelSource = new Autodesk.Windows.RibbonPanelSource();
                    ribbonPanelSource.Title = AddIn.PanelDisplayName;
                    ribbonPanelSource.Id = AddIn.PanelInternalName;

                    ribbonPanel = new Autodesk.Windows.RibbonPanel();
                    ribbonPanel.Source = ribbonPanelSource;

                    tab.Panels.Add(ribbonPanel);
                }
                else
                {
                    // When the panel already exists, its own source is reused, so missing buttons
                    // are appended to it.
                    ribbonPanelSource = ribbonPanel.Source;
                }

                // Recordings button
                if (ribbonPanel.FindItem(AddIn.ButtonInternalNameRecordings, true) == null)
                {
                    BitmapImage smallIcon = this.GetBitmap("location16.png");
                    BitmapImage largeIcon = this.GetBitmap("location32.png");
                    RibbonToggleButton button = new Autodesk.Windows.RibbonToggleButton();
                    button.Id = AddIn.ButtonInternalNameRecordings;
                    button.Text = AddIn.ButtonDisplayNameRecordings;
                    button.ToolTip = AddIn.ButtonTooltipRecordings;
                    button.IsEnabled = true;
                    button.ShowText = true;
                    // The image is shown only when at least one of the two icons loaded. If both
                    // are missing, the button shows only its text.
                    button.ShowImage = (smallIcon != null || largeIcon != null);
                    button.Orientation = System.Windows.Controls.Orientation.Vertical;
                    button.Size = Autodesk.Windows.RibbonItemSize.Large;
                    // IsCheckable together with RibbonToggleButton keeps IsChecked, which the
                    // Recordings command handler passes on as the on/off state.
                    button.IsCheckable = true;
                    button.CommandHandler = new RibbonCommandHandlerStreetSmartRecordings();
                    if (smallIcon != null)
                    {
                        button.Image = smallIcon;
                    }
                    if (largeIcon != null)
                    {
                        button.LargeImage = largeIcon;
                    }
                    ribbonPanelSource.Items.Add(button);
                }
                // System Coordinate 
                if (ribbonPanel.FindItem(AddIn.ButtonInternalNameCoordSystem, true) == null)
                {
                    BitmapImage smallIcon = this.GetBitmap("coordinates16.png");
                    BitmapImage largeIcon = this.GetBitmap("coordinates32.png");
                    RibbonButton button = new Autodesk.Windows.RibbonButton();
                    button.Id = AddIn.ButtonInternalNameCoordSystem;
                    button.Text = AddIn.ButtonDisplayNameCoordSystem;
                    button.ToolTip = AddIn.ButtonTooltipCoordSystem;
                    button.IsEnabled = true;
                    button.ShowText = true;
                    button.ShowImage = (smallIcon != null || largeIcon != null);
                    button.Orientation = System.Windows.Controls.Orientation.Vertical;
                    button.Size = Autodesk.Windows.RibbonItemSize.Large;
                    button.IsCheckable = true;
                    button.CommandHandler = new RibbonCommandHandlerStreetSmartCoordSystem();
                    if (smallIcon != null)
                    {
                        button.Image = smallIcon;
                    }
                    if (largeIcon != null)
                    {
                        button.LargeImage = largeIcon;
                    }
                    ribbonPanelSource.Items.Add(button);
                }
                // Settings button
                if (ribbonPanel.FindItem(AddIn.ButtonInternalNameSettings, true) == null)
                {
                    BitmapImage smallIcon = this.GetBitmap("settings16.png");
                    BitmapImage largeIcon = this.GetBitmap("settings32.png");
                    RibbonButton button = new Autodesk.Windows.RibbonButton();
                    button.Id = AddIn.ButtonInternalNameSettings;
                    button.Text = AddIn.ButtonDisplayNameSettings;
                    button.ToolTip = AddIn.ButtonTooltipSettings;
                    button.IsEnabled = true;
                    button.ShowText = true;
                    button.ShowImage = (smallIcon != null || largeIcon != null);
                    button.Orientation = System.Windows.Controls.Orientation.Vertical;
                    button.Size = Autodesk.Windows.RibbonItemSize.Large;
                    button.CommandHandler = new RibbonCommandHandlerStreetSmartSetting();
                    if (smallIcon != null)
                    {
                        button.Image = smallIcon;
                    }
                    if (largeIcon != null)
                    {
                        button.LargeImage = largeIcon;
                    }
                    ribbonPanelSource.Items.Add(button);
                }

                // StreetSmart button
                if (ribbonPanel.FindItem(AddIn.ButtonInternalNameStreetSmart, true) == null)
                {
                    BitmapImage smallIcon = this.GetBitmap("panorama16.png");
                    BitmapImage largeIcon = this.GetBitmap("panorama32.png");
                    RibbonButton button = new Autodesk.Windows.RibbonButton();
                    button.Id = AddIn.ButtonInternalNameStreetSmart;
                    button.Text = AddIn.ButtonDisplayNameStreetSmart;
                    button.ToolTip = AddIn.ButtonTooltipStreetSmart;
                    button.IsEnabled = true;
                    button.ShowText = true;
                    button.ShowImage = (smallIcon != null || largeIcon != null);
                    button.Orientation = System.Windows.Controls.Orientation.Vertical;
                    button.Size = Autodesk.Windows.RibbonItemSize.Large;
                    button.CommandHandler = new RibbonCommandHandlerStreetSmart();
                    if (smallIcon != null)
                    {
                        button.Image = smallIcon;
                    }
                    if (largeIcon != null)
                    {
                        button.LargeImage = largeIcon;
                    }
                    ribbonPanelSource.Items.Add(button);
                }

                // Measurement button
                if (ribbonPanel.FindItem(AddIn.ButtonInternalNameMeasurement, true) == null)
                {
                    BitmapImage smallIcon = this.GetBitmap("measure16.png");
                    BitmapImage largeIcon = this.GetBitmap("measure32.png");
                    RibbonToggleButton button = new Autodesk.Windows.RibbonToggleButton();
                    button.Id = AddIn.ButtonInternalNameMeasurement;
                    button.Text = AddIn.ButtonDisplayNameMeasurement;
                    button.ToolTip = AddIn.ButtonTooltipMeasurement;
                    button.IsEnabled = true;
                    button.ShowText = true;
                    button.ShowImage = (smallIcon != null || largeIcon != null);
                    button.Orientation = System.Windows.Controls.Orientation.Vertical;
                    button.Size = Autodesk.Windows.RibbonItemSize.Large;
                    button.CommandHandler = new RibbonCommandHandlerMeasurement();
                    if (smallIcon != null)
                    {
                        button.Image = smallIcon;
                    }
                    if (largeIcon != null)
                    {
                        button.LargeImage = largeIcon;
                    }
                    ribbonPanelSource.Items.Add(button);
                }

                // Overlay button
                if (ribbonPanel.FindItem(AddIn.ButtonInternalNameOverlay, true) == null)
                {
                    BitmapImage smallIcon = this.GetBitmap("layers16.png");
                    BitmapImage largeIcon = this.GetBitmap("layers32.png");
                    RibbonToggleButton button = new Autodesk.Windows.RibbonToggleButton();
                    button.Id = AddIn.ButtonInternalNameOverlay;
                    button.Text = AddIn.ButtonDisplayNameOverlay;
                    button.ToolTip = AddIn.ButtonTooltipOverlay;
                    button.IsEnabled = true;
                    button.ShowText = true;
                    button.ShowImage = (smallIcon != null || largeIcon != null);
                    button.Orientation = System.Windows.Controls.Orientation.Vertical;
                    button.Size = Autodesk.Windows.RibbonItemSize.Large;
                    button.CommandHandler = new RibbonCommandHandlerOverlay();
                    if (smallIcon != null)
                    {
                        button.Image = smallIcon;
                    }
                    if (largeIcon != null)
                    {
                        button.LargeImage = largeIcon;
                    }
                    ribbonPanelSource.Items.Add(button);
                }

                // StreetSmart AI button
                if (ribbonPanel.FindItem(AddIn.ButtonInternalNameStreetSmartAI, true) == null)
                {
                    // The same 32-pixel file serves as both the small and the large icon for this
                    // button.
                    BitmapImage smallIcon = this.GetBitmap("AI32.png");
                    BitmapImage largeIcon = this.GetBitmap("AI32.png");
                    RibbonButton button = new Autodesk.Windows.RibbonButton();
                    button.Id = AddIn.ButtonInternalNameStreetSmartAI;
                    button.Text = AddIn.ButtonDisplayNameStreetSmartAI;
                    button.ToolTip = AddIn.ButtonTooltipStreetSmartAI;
                    button.IsEnabled = true;
                    button.ShowText = true;
                    button.ShowImage = (smallIcon != null || largeIcon != null);
                    button.Orientation = System.Windows.Controls.Orientation.Vertical;
                    button.Size = Autodesk.Windows.RibbonItemSize.Large;
                    // This button uses the Help handler, so pressing it runs the same command as
                    // Help.
                    button.CommandHandler = new RibbonCommandHandlerStreetSmartHelp();
                    if (smallIcon != null)
                    {
                        button.Image = smallIcon;
                    }
                    if (largeIcon != null)
                    {
                        button.LargeImage = largeIcon;
                    }
                    ribbonPanelSource.Items.Add(button);
                }

                // StreetSmart Help button
                if (ribbonPanel.FindItem(AddIn.ButtonInternalNameStreetSmartHelp, true) == null)
                {
                    BitmapImage smallIcon = this.GetBitmap("help16.png");
                    BitmapImage largeIcon = this.GetBitmap("help32.png");
                    RibbonButton button = new Autodesk.Windows.RibbonButton();
                    button.Id = AddIn.ButtonInternalNameStreetSmartHelp;
                    button.Text = AddIn.ButtonDisplayNameStreetSmartHelp;
                    button.ToolTip = AddIn.ButtonTooltipStreetSmartHelp;
                    button.IsEnabled = true;
                    button.ShowText = true;
                    button.ShowImage = (smallIcon != null || largeIcon != null);
                    button.Orientation = System.Windows.Controls.Orientation.Vertical;
                    button.Size = Autodesk.Windows.RibbonItemSize.Large;
                    button.CommandHandler = new RibbonCommandHandlerStreetSmartHelp();
                    if (smallIcon != null)
                    {
                        button.Image = smallIcon;
                    }
                    if (largeIcon != null)
                    {
                        button.LargeImage = largeIcon;
                    }
                    ribbonPanelSource.Items.Add(button);
                }


                // Determine the appropriate icon suffix based on the current theme
                CheckTheme();

                // Listen to COLORTHEME changes (light/dark mode), once for all later calls
                if (!themeHandlerAttached)
                {
                    themeHandlerAttached = true;
                    Application.SystemVariableChanged += (s, e) => {
                        if (e.Name == "COLORTHEME" && e.Changed == true)
                        {
                            CheckTheme();
                        }
                    };
                }

                // De-subscribe from the ItemInitialized event if we used it
                if (itemInitializedHandlerAttached == true)
                {
                    Autodesk.Windows.ComponentManager.ItemInitialized -= ComponentManager_ItemInitialized;
                }

                // Ensure we are no longer listening for idle events
                UnhookIdleHandler();

                // log
                Logger.LogAction(Logger.LogLev.LogDebug, "Create Ribbon success ");
            }
            catch (System.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "Create Ribbon failed: " + ex.Message);
            }

        }

        public void CheckTheme()
        {
            var themeSuffix = "";
            // COLORTHEME 0 is AutoCAD's dark theme, so it gives the "_Dark" suffix; any other
            // value leaves the suffix empty and the light icon is used. For example, "settings32"
            // with 0 becomes "settings32_Dark.png", and with 1 it becomes "settings32.png".
            if (Convert.ToInt16(Application.GetSystemVariable("COLORTHEME")) == 0)
            {
                themeSuffix = "_Dark";
            }
            // Apply theme to all buttons
            ThemeButton(PanelInternalName, ButtonInternalNameRecordings, RibbonImageLargeRecordings, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameCoordSystem, RibbonImageLargeCoordSystem, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameSettings, RibbonImageLargeSettings, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameStreetSmart, RibbonImageLargeStreetSmart, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameMeasurement, RibbonImageLargeMeasurement, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameOverlay, RibbonImageLargeOverlay, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameStreetSmartHelp, RibbonImageLargeStreetSmartHelp, themeSuffix);
        }
        /// <summary>
        /// Helper for loading StreetSmart bitmap files from the Images folder.
        /// </summary>
        /// <param name="fileName">Name of the embedded image.</param>
        private System.Windows.Media.Imaging.BitmapImage GetBitmap(string fileName)
        {
            try
            {
                // Load from the Images subfolder (flat structure)
                string imageFileName = Path.GetFileName(fileName);

                // Try pack URI approach first
                try
                {
                    var bi = new BitmapImage(new Uri("pack://application:,,,/DalneNix.AutoCAD.StreetSmart.Core;component/Images/" + imageFileName));
                    bi.Freeze();
                    Logger.LogAction(Logger.LogLev.LogDebug, "GetBitmap loaded from pack URI: " + imageFileName);
                    return bi;
                }
                catch (System.Exception packEx)
                {
                    // Missing embedded resources are normal here, so this is logged as debug
                    // before the file path is tried.
                    Logger.LogAction(Logger.LogLev.LogDebug, "Pack URI failed, trying file path: " + packEx.Message);
                }
                
                // Fallback: Load from file path relative to assembly
                string imagePath = Path.Combine(AddIn.AssemblyFolder, "Images", imageFileName);
                if (File.Exists(imagePath))
                {
                    var bi = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
                    bi.Freeze();
                    Logger.LogAction(Logger.LogLev.LogDebug, "GetBitmap loaded from file: " + imagePath);
                    return bi;
                }
                
                Logger.LogAction(Logger.LogLev.LogError, "GetBitmap: Image file not found at " + imagePath);
                // A null return means the image is absent. Callers then hide images or keep the
                // current ones instead of failing.
                return null;
            }
            catch (System.Exception ex)
            {
                Logger.LogAction(Logger.LogLev.LogError, "GetBitmap failed for " + fileName + ": " + ex.Message);
                // Any failure while loading an image returns null, so a bad file never stops the
                // ribbon from being built.
                return null;
            }
        }

        # region Commands and Methods
        /// <summary>
        /// Private class used by ribbon buttons for AddInStreetSmartSetting method, through a command handler.
        /// </summary>
        private class RibbonCommandHandlerStreetSmartSetting : System.Windows.Input.ICommand
        {
            // Defining the Execute method which must be implemented
            public void Execute(object parameter)
            {
                // The command runs only when the parameter is a RibbonButton, which is the button
                // that was pressed.
                if (parameter is Autodesk.Windows.RibbonButton)
                {
                    AddInCommands.StreetSmartSettings();
                }
            }

            // Defining the CanExecute method which must be implemented
            public bool CanExecute(object parameter)
            {
                return true;
            }

            // Defining the CanExecuteChanged event which must be defined
            public event EventHandler CanExecuteChanged
            {
                // CanExecute is always true, so the event never needs subscribers and add and
                // remove do nothing.
                add { }
                remove { }
            }
        }

    /// <summary>
    /// Private class used by ribbon buttons for AddInStreetSmartRecordings method, through a command handler.
    /// </summary>
    private class RibbonCommandHandlerStreetSmartRecordings : System.Windows.Input.ICommand
        {
            // Defining the Execute method which must be implemented
            public void Execute(object parameter)
            {
                // The parameter is the toggle button itself. Its IsChecked has already flipped
                // when the command runs, so it is the new on/off state.
                if (parameter is Autodesk.Windows.RibbonToggleButton)
                {
                    var ribbonButton = parameter as Autodesk.Windows.RibbonToggleButton;
                    AddInCommands.StreetSmartRecordings(ribbonButton.IsChecked);
                }
            }

            // Defining the CanExecute method which must be implemented
            public bool CanExecute(object parameter)
            {
                return true;
            }

            // Defining the CanExecuteChanged event which must be defined
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }
        }

    /// <summary>
    /// Private class used by ribbon buttons for AddInStreetSmartCoordSystem method, through a command handler.
    /// </summary>
    private class RibbonCommandHandlerStreetSmartCoordSystem : System.Windows.Input.ICommand
    {
        // Defining the Execute method which must be implemented
        public void Execute(object parameter)
        {
            // This runs with no check on the parameter, unlike the other handlers.
            AddInCommands.StreetSmartCoordSystem();
        }

        // Defining the CanExecute method which must be implemented
        public bool CanExecute(object parameter)
        {
            return true;
        }

        // Defining the CanExecuteChanged event which must be defined
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }

    /// <summary>
    /// Private class used by ribbon buttons for AddInStreetSmart method, through a command handler.
    /// </summary>
    private class RibbonCommandHandlerStreetSmart : System.Windows.Input.ICommand
        {
            // Defining the Execute method which must be implemented
            public void Execute(object parameter)
            {
                if (parameter is Autodesk.Windows.RibbonButton)
                {
                    // It passes the static handler, which may have been replaced by
                    // ComponentManager_ItemInitialized.
                    AddInCommands.StreetSmartLong(AddIn.messagehandler);
                }
            }

            // Defining the CanExecute method which must be implemented
            public bool CanExecute(object parameter)
            {
                return true;
            }

            // Defining the CanExecuteChanged event which must be defined
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }
        }

    /// <summary>
    /// Private class used by ribbon buttons for AddInStreetSmartMeasurement method, through a command handler.
    /// </summary>
    private class RibbonCommandHandlerMeasurement : System.Windows.Input.ICommand
        {
            // Defining the Execute method which must be implemented
            public void Execute(object parameter)
            {
                if (parameter is Autodesk.Windows.RibbonToggleButton)
                {
                    // The toggle's new checked state turns measuring on or off.
                    AddInCommands.StreetSmartMeasurement((parameter as Autodesk.Windows.RibbonToggleButton).IsChecked, AddIn.messagehandler);
                }
            }

            // Defining the CanExecute method which must be implemented
            public bool CanExecute(object parameter)
            {
                return true;
            }

            // Defining the CanExecuteChanged event which must be defined
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }
        }

        /// <summary>
        /// This runs the overlay command for the Overlay toggle button, passing the button's new
        /// checked state and the shared message handler.
        /// </summary>
        private class RibbonCommandHandlerOverlay : System.Windows.Input.ICommand
        {
            // Defining the Execute method which must be implemented
            public void Execute(object parameter)
            {
                if (parameter is RibbonToggleButton)
                {
                    // The checked state after the click switches the overlay on or off.
                    AddInCommands.StreetSmartOverlay((parameter as RibbonToggleButton).IsChecked, messagehandler);
                }
            }

            // Defining the CanExecute method which must be implemented
            public bool CanExecute(object parameter)
            {
                return true;
            }

            // Defining the CanExecuteChanged event which must be defined
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }
        }

    /// <summary>
    /// Private class used by ribbon buttons for AddInStreetSmartAI and AddInStreetSmartHelp methods, through a command handler.
    /// </summary>
    private class RibbonCommandHandlerStreetSmartHelp : System.Windows.Input.ICommand
        {
            // Defining the Execute method which must be implemented
            public void Execute(object parameter)
            {
                // This handler serves both the AI button and the Help button.
                if (parameter is Autodesk.Windows.RibbonButton)
                {
                    AddInCommands.StreetSmartHelp();
                }
            }

            // Defining the CanExecute method which must be implemented
            public bool CanExecute(object parameter)
            {
                return true;
            }

            // Defining the CanExecuteChanged event which must be defined
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }
        }
        #endregion

    }

}
