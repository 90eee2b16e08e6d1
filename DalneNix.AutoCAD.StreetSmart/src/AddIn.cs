/*
 * Registers the add-in with AutoCAD and builds a ribbon tab that holds one panel of eight buttons,
 * each wired to a private ICommand class that forwards clicks to AddInCommands. Initialize either
 * builds the ribbon at once or, when the ribbon does not exist yet, waits for the ItemInitialized
 * event, which calls CreateRibbon again on each event until a build gets through and unsubscribes.
 * A MessageHandler built from UserSettings is kept in a static field so that the nested command
 * classes, which hold no reference to an AddIn instance, can pass it on when a button is clicked.
 * Static helpers let other code enable, toggle, query and re-image buttons by panel and button id.
 * CheckTheme swaps large button images between plain and dark variants, at build time and whenever
 * COLORTHEME changes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Newtonsoft.Json;
using static DalneNix.AutoCAD.StreetSmart.Utils.Logger;
using DalneNix.AutoCAD.StreetSmart.Settings;
using DalneNix.AutoCAD.StreetSmart.Utils;

namespace DalneNix.AutoCAD.StreetSmart
{
    /// <summary>
    /// Because it implements IExtensionApplication, AutoCAD calls Initialize when the assembly is
    /// loaded and Terminate when it is unloaded.
    /// </summary>
    public class AddIn : IExtensionApplication
    {
        /// <summary>
        /// A fresh instance is created on each path that builds a MessageHandler, and it is used
        /// here only to feed that constructor.
        /// </summary>
        private UserSettings userSettings;
        /// <summary>
        /// Static so the nested ICommand classes can read it directly. It is read at click time, so
        /// the handler assigned most recently is the one passed on.
        /// </summary>
        static MessageHandler messagehandler;
        public static string AssemblyFolder //folder where the StreetSmartAddIn is located
        {
            get
            {
                // CodeBase is a file URI, and UriBuilder.Path still holds percent escapes, so the
                // path is unescaped before the directory is taken; for example, a space stored as
                // %20 comes back as a space.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }
        public static string SupportFolder
        {
            get
            {
                // GetFullPath only normalises the same folder, so this is the assembly folder in
                // absolute form.
                return Path.GetFullPath(AssemblyFolder);
            }
        }

        /// <summary>
        /// An instance property over the static field, so setting it on any AddIn changes what
        /// every command handler passes on.
        /// </summary>
        public MessageHandler Messagehandler
        {
            get
            {
                return messagehandler;
            }

            set
            {
                messagehandler = value;
            }
        }

        public static string GetVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{version.Major}.{version.Minor}";
        }

        /// <summary>
        /// The internal names are the Id values that CreateRibbon assigns and that FindTab,
        /// FindPanel and FindItem search for, so changing one here changes both sides together.
        /// Display names are only shown to the user.
        /// </summary>
        private const string RibbonInternalName = "AMP_MENU_ID";
        private const string RibbonDisplayName = "StreetSmart";
        /// <summary>
        /// The panel id and button ids are public so other code can pass them to EnableButton,
        /// ToggleButton, ThemeButton and IsChecked.
        /// </summary>
        public const string PanelInternalName = "AMP_PANEL_ID";
        const string PanelDisplayName = "StreetSmart tools";


        public const string ButtonInternalNameRecordings = "AMP_BUTTON_Recordings";
        const string ButtonDisplayNameRecordings = "Recordings";
        const string ButtonTooltipRecordings = "Show dialog StreetSmartRecordings";
        /// <summary>
        /// Image names carry no extension. CreateRibbon appends ".png", and ThemeButton inserts the
        /// theme suffix before ".png" for the large image.
        /// </summary>
        const string RibbonImageSmallRecordings = "location16";
        const string RibbonImageLargeRecordings = "location32";

        public const string ButtonInternalNameCoordSystem = "AMP_BUTTON_Coordinate System";
        const string ButtonDisplayNameCoordSystem = "Coordinate \n System ";
        const string ButtonTooltipCoordSystem = "Show dialog Coordinate System";
        const string RibbonImageSmallCoordSystem = "coordinates16";
        const string RibbonImageLargeCoordSystem = "coordinates32";

        public const string ButtonInternalNameSettings = "AMP_BUTTON_Settings";
        const string ButtonDisplayNameSettings = "Settings";
        const string ButtonTooltipSettings = "Show dialog StreetSmartSettings";
        const string RibbonImageSmallSettings = "settings16";
        const string RibbonImageLargeSettings = "settings32";

        public const string ButtonInternalNameStreetSmart = "AMP_BUTTON_StreetSmart";
        const string ButtonDisplayNameStreetSmart = "Panorama";
        const string ButtonTooltipStreetSmart = "Show dialog StreetSmart";
        const string RibbonImageSmallStreetSmart = "panorama16";
        const string RibbonImageLargeStreetSmart = "panorama32";

        public const string ButtonInternalNameMeasurement = "AMP_BUTTON_Measure";
        const string ButtonDisplayNameMeasurement = "Measure";
        const string ButtonTooltipMeasurement = "Show dialog StreetSmart with Measurements";
        const string RibbonImageSmallMeasurement = "measure16";
        const string RibbonImageLargeMeasurement = "measure32";

        public const string ButtonInternalNameOverlay = "AMP_BUTTON_Overlay";
        const string ButtonDisplayNameOverlay = "Overlay";
        const string ButtonTooltipOverlay = "Show dialog StreetSmart with Overlay";
        const string RibbonImageSmallOverlay = "layers16";
        const string RibbonImageLargeOverlay = "layers32";

        public const string ButtonInternalNameStreetSmartAI = "AMP_BUTTON_StreetSmartAI";
        const string ButtonDisplayNameStreetSmartAI = "AI";
        const string ButtonTooltipStreetSmartAI = "Show dialog StreetSmart AI";
        /// <summary>
        /// Both sizes of this button load the same image name.
        /// </summary>
        const string RibbonImageSmallStreetSmartAI = "AI32";
        const string RibbonImageLargeStreetSmartAI = "AI32";

        public const string ButtonInternalNameStreetSmartHelp = "AMP_BUTTON_StreetSmartHelp";
        const string ButtonDisplayNameStreetSmartHelp = "Help";
        const string ButtonTooltipStreetSmartHelp = "Show dialog StreetSmart Help";
        const string RibbonImageSmallStreetSmartHelp = "help16";
        const string RibbonImageLargeStreetSmartHelp = "help32";
        public void Initialize()
        {
            // Logging is configured first, so the version message and any later failure in this
            // method are written to the temp folder.
            Logger.LogFolder = Path.GetTempPath();
            Logger.LogFileName = $"DalneNix.AutoCAD.StreetSmart.StreetSmart_2023_log.txt";
            // A failure while reading the version is logged and does not stop ribbon creation.
            try
            {
                string version = GetVersion();
                Logger.LogAction(LogLev.LogDebug, "Start loading Extension, version {0}", version);
            }
            catch (Exception e)
            {
                Logger.LogAction(LogLev.LogError, "Get version failed: " + e.Message);
            }
            // The ribbon may not exist yet when the add-in loads. In that case the build is
            // deferred to the ItemInitialized event.
            if (ComponentManager.Ribbon == null)
            {
                // Create Ribbon on ItemInitialized Event
                ComponentManager.ItemInitialized += ComponentManager_ItemInitialized;
                // CreateRibbon reads this flag to decide whether there is an event subscription to
                // remove.
                itemInitializedHandlerAttached = true;
            }
            else
            {
                // Create Ribbon Directly
                userSettings = new UserSettings();
                Messagehandler = new MessageHandler(userSettings);
                // If no document is active at this point, CreateRibbon returns without building
                // anything. No event is subscribed on this path, so nothing retries it.
                CreateRibbon();
            }
        }
        /// <summary>
        /// Stays false on the direct path in Initialize, so CreateRibbon only tries to unsubscribe
        /// when the deferred path subscribed.
        /// </summary>
        bool itemInitializedHandlerAttached = false;

        /// <summary>
        /// The ribbon tab, the theme subscription and the MessageHandler are all left as they are
        /// when the add-in unloads.
        /// </summary>
        public void Terminate()
        {
            //nothing special
        }
        /// <summary>
        /// This can fire once per ribbon item being initialised. It keeps firing until CreateRibbon
        /// reaches its unsubscribe step. If no document is active, CreateRibbon returns early and
        /// the handler stays attached for the next event. A new UserSettings and MessageHandler are
        /// built on each such call; the previous MessageHandler is disposed.
        /// </summary>
        void ComponentManager_ItemInitialized(object sender, RibbonItemEventArgs e)
        {
            {
                // CreateRibbon runs before the MessageHandler is replaced. The command handlers
                // only read the static field when clicked, so existing buttons pick up the new
                // handler without being rebuilt.
                userSettings = new UserSettings();
                CreateRibbon();
                // On the first event the field is still null, and the null-conditional call skips
                // disposal.
                Messagehandler?.Dispose();
                Messagehandler = new MessageHandler(userSettings);
            }
        }

        /// <summary>
        /// The parameter names shadow the class constants of the same names, and callers normally
        /// pass those constants. The lookup runs from ribbon to panel to item, and only AutoCAD
        /// runtime exceptions are caught and logged.
        /// </summary>
        public static void EnableButton(string PanelInternalName, string ButtonInternalName, bool Enable)
        {
            try
            {
                RibbonControl RibCont = ComponentManager.Ribbon;
                RibbonPanel RibPanel = RibCont.FindPanel(PanelInternalName, false);
                RibbonItem item = RibPanel.FindItem(ButtonInternalName, true);
                // The item stays in the panel, but while disabled it cannot be clicked.
                item.IsEnabled = Enable;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Logger.LogAction(LogLev.LogError, "ToggleButton : " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when the item is a toggle button whose state had to change. For
        /// example, with IsChecked false and Toggle true the state is set and the method returns
        /// true; if IsChecked is already true it returns false. Items that are not toggle buttons
        /// are left alone and give false.
        /// </summary>
        public static bool ToggleButton(string PanelInternalName, string ButtonInternalName, bool Toggle)
        {
            bool ret = false;

            try
            {
                RibbonControl RibCont = ComponentManager.Ribbon;
                RibbonPanel RibPanel = RibCont.FindPanel(PanelInternalName, false);
                RibbonItem item = RibPanel.FindItem(ButtonInternalName, true);


                // The check compares the exact runtime type name, so a type derived from
                // RibbonToggleButton would not match and would be treated like a plain item.
                if (item.GetType().Name == "RibbonToggleButton")
                {
                    // The item is looked up a second time and cast. The type-name check above
                    // guarantees that the cast succeeds.
                    RibbonToggleButton RibBtnToggle = (RibbonToggleButton)RibPanel.FindItem(ButtonInternalName, true);
                    if (RibBtnToggle.IsChecked != Toggle)
                    {
                        RibBtnToggle.IsChecked = Toggle;
                        ret = true;
                    }
                }

                // ret is also the result when the catch runs, so a caught AutoCAD exception gives
                // false.
                return ret;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Logger.LogAction(LogLev.LogError, "ToggleButton : " + e.Message);
                return ret;
            }
        }

        /// <summary>
        /// themeSuffix is appended to the image name before ".png". Pass "" for the plain image or
        /// "_Dark" for the dark one.
        /// </summary>
        public static void ThemeButton(string PanelInternalName, string ButtonInternalName, string RibbonImageLarge, string themeSuffix)
        {
            try
            {
                RibbonControl RibCont = ComponentManager.Ribbon;
                RibbonPanel RibPanel = RibCont.FindPanel(PanelInternalName, false);
                RibbonItem item = RibPanel.FindItem(ButtonInternalName, true);

                // For "settings32" with "_Dark" the URI ends in "Images/settings32_Dark.png". Only
                // LargeImage is replaced; the small Image keeps what CreateRibbon set.
                item.LargeImage = new BitmapImage(new Uri("pack://application:,,,/DalneNix.AutoCAD.StreetSmart;component/Images/" + RibbonImageLarge + themeSuffix + ".png"));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Logger.LogAction(LogLev.LogError, "ThemeButton : " + e.Message);
            }
        }

        /// <summary>
        /// Gives false for items that are not toggle buttons and when an AutoCAD exception is
        /// caught, so false alone does not prove that the button exists and is unchecked.
        /// </summary>
        public static bool IsChecked(string PanelInternalName, string ButtonInternalName)
        {
            bool res = false;
            try
            {
                RibbonControl RibCont = ComponentManager.Ribbon;
                RibbonPanel RibPanel = RibCont.FindPanel(PanelInternalName, false);
                RibbonItem item = RibPanel.FindItem(ButtonInternalName, true);

                if (item.GetType().Name == "RibbonToggleButton")
                {
                    RibbonToggleButton RibBtnToggle = (RibbonToggleButton)RibPanel.FindItem(ButtonInternalName, true);
                    res = RibBtnToggle.IsChecked;
                }

                return res;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Logger.LogAction(LogLev.LogError, "ToggleButton : " + e.Message);
                return res;
            }
        }
        /// <summary>
        /// Can run more than once. The tab, the panel and each button are looked up by id and
        /// created only when missing, so a repeat call adds only what is absent.
        /// </summary>
        private void CreateRibbon()
        {
            try
            {
                Document Doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Without an active document nothing is built. The ItemInitialized subscription,
                // if there is one, is kept so a later event can try again.
                if (Doc == null)
                {
                    return;
                }


                RibbonControl RibCont = ComponentManager.Ribbon;

                // Reuses a tab with the same id, such as one created by an earlier call.
                RibbonTab RibTab = RibCont.FindTab(AddIn.RibbonInternalName);
                if (RibTab == null)
                {
                    RibTab = new RibbonTab();
                    RibTab.Title = AddIn.RibbonDisplayName;
                    RibTab.Id = AddIn.RibbonInternalName;
                    RibCont.Tabs.Add(RibTab);
                }

                // Buttons are added to the panel source rather than to the panel, so for an
                // existing panel its Source is reused and missing buttons join the same item list.
                RibbonPanelSource pnlSrcPrimary = null;
                RibbonPanel RibPanel = RibCont.FindPanel(AddIn.PanelInternalName, false);
                if (RibPanel == null)
                {
                    pnlSrcPrimary = new RibbonPanelSource();
                    pnlSrcPrimary.Title = AddIn.PanelDisplayName;
                    pnlSrcPrimary.Id = AddIn.PanelInternalName;

                    RibPanel = new RibbonPanel();
                    RibPanel.Source = pnlSrcPrimary;
                    // The new panel goes on whichever tab was found or created above.
                    RibTab.Panels.Add(RibPanel);
                }
                else
                {
                    pnlSrcPrimary = RibPanel.Source;
                }

                // The order of these blocks is the left-to-right order of the buttons in a freshly
                // built panel.
                if (RibPanel.FindItem(AddIn.ButtonInternalNameRecordings, true) == null)
                {
                    // A toggle button: its handler forwards IsChecked to AddInCommands as the
                    // on/off request.
                    RibbonToggleButton RibBtnStreetSmartRecordings = new RibbonToggleButton();
                    RibBtnStreetSmartRecordings.Id = AddIn.ButtonInternalNameRecordings;
                    RibBtnStreetSmartRecordings.Text = AddIn.ButtonDisplayNameRecordings;
                    RibBtnStreetSmartRecordings.ToolTip = AddIn.ButtonTooltipRecordings;
                    RibBtnStreetSmartRecordings.IsEnabled = true;
                    RibBtnStreetSmartRecordings.ShowText = true;
                    RibBtnStreetSmartRecordings.ShowImage = true;
                    RibBtnStreetSmartRecordings.Image = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageSmallRecordings));
                    RibBtnStreetSmartRecordings.LargeImage = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageLargeRecordings));
                    RibBtnStreetSmartRecordings.Orientation = System.Windows.Controls.Orientation.Vertical;
                    RibBtnStreetSmartRecordings.Size = RibbonItemSize.Large;
                    RibBtnStreetSmartRecordings.IsCheckable = true;
                    RibBtnStreetSmartRecordings.CommandHandler = new RibbonCommandHandlerStreetSmartRecordings();


                    pnlSrcPrimary.Items.Add(RibBtnStreetSmartRecordings);
                }

                if (RibPanel.FindItem(AddIn.ButtonInternalNameCoordSystem, true) == null)
                {
                    // A plain RibbonButton with IsCheckable set. Its handler runs the command
                    // without looking at the parameter.
                    RibbonButton RibBtnStreetSmartCoordSystem = new RibbonButton();
                    RibBtnStreetSmartCoordSystem.Id = AddIn.ButtonInternalNameCoordSystem;
                    RibBtnStreetSmartCoordSystem.Text = AddIn.ButtonDisplayNameCoordSystem;
                    RibBtnStreetSmartCoordSystem.ToolTip = AddIn.ButtonTooltipCoordSystem;
                    RibBtnStreetSmartCoordSystem.IsEnabled = true;
                    RibBtnStreetSmartCoordSystem.ShowText = true;
                    RibBtnStreetSmartCoordSystem.ShowImage = true;
                    RibBtnStreetSmartCoordSystem.Image = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageSmallCoordSystem));
                    RibBtnStreetSmartCoordSystem.LargeImage = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageLargeCoordSystem));
                    RibBtnStreetSmartCoordSystem.Orientation = System.Windows.Controls.Orientation.Vertical;
                    RibBtnStreetSmartCoordSystem.Size = RibbonItemSize.Large;
                    RibBtnStreetSmartCoordSystem.IsCheckable = true;
                    RibBtnStreetSmartCoordSystem.CommandHandler = new RibbonCommandHandlerStreetSmartCoordSystem();


                    pnlSrcPrimary.Items.Add(RibBtnStreetSmartCoordSystem);
                }

                if (RibPanel.FindItem(AddIn.ButtonInternalNameSettings, true) == null)
                {
                    // The handler for this button acts only when the click parameter is a
                    // RibbonButton.
                    RibbonButton RibBtnStreetSmartSetting = new RibbonButton();
                    RibBtnStreetSmartSetting.Id = AddIn.ButtonInternalNameSettings;
                    RibBtnStreetSmartSetting.Text = AddIn.ButtonDisplayNameSettings;
                    RibBtnStreetSmartSetting.ToolTip = AddIn.ButtonTooltipSettings;
                    RibBtnStreetSmartSetting.IsEnabled = true;
                    RibBtnStreetSmartSetting.ShowText = true;
                    RibBtnStreetSmartSetting.ShowImage = true;
                    RibBtnStreetSmartSetting.Image = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageSmallSettings));
                    RibBtnStreetSmartSetting.LargeImage = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageLargeSettings));
                    RibBtnStreetSmartSetting.Orientation = System.Windows.Controls.Orientation.Vertical;
                    RibBtnStreetSmartSetting.Size = RibbonItemSize.Large;
                    RibBtnStreetSmartSetting.CommandHandler = new RibbonCommandHandlerStreetSmartSetting();
                    pnlSrcPrimary.Items.Add(RibBtnStreetSmartSetting);
                }

                if (RibPanel.FindItem(AddIn.ButtonInternalNameStreetSmart, true) == null)
                {
                    // The handler for this button passes the shared static MessageHandler to
                    // AddInCommands.StreetSmartLong.
                    RibbonButton RibBtnStreetSmart = new RibbonButton();
                    RibBtnStreetSmart.Id = AddIn.ButtonInternalNameStreetSmart;
                    RibBtnStreetSmart.Text = AddIn.ButtonDisplayNameStreetSmart;
                    RibBtnStreetSmart.ToolTip = AddIn.ButtonTooltipStreetSmart;
                    RibBtnStreetSmart.IsEnabled = true;
                    RibBtnStreetSmart.ShowText = true;
                    RibBtnStreetSmart.ShowImage = true;
                    RibBtnStreetSmart.Image = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageSmallStreetSmart));
                    RibBtnStreetSmart.LargeImage = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageLargeStreetSmart));
                    RibBtnStreetSmart.Orientation = System.Windows.Controls.Orientation.Vertical;
                    RibBtnStreetSmart.Size = RibbonItemSize.Large;
                    RibBtnStreetSmart.CommandHandler = new RibbonCommandHandlerStreetSmart();
                    pnlSrcPrimary.Items.Add(RibBtnStreetSmart);
                }

                if (RibPanel.FindItem(AddIn.ButtonInternalNameMeasurement, true) == null)
                {
                    // A toggle button whose handler passes both its checked state and the shared
                    // MessageHandler.
                    RibbonToggleButton RibBtnStreetSmartMeasurement = new RibbonToggleButton();
                    RibBtnStreetSmartMeasurement.Id = AddIn.ButtonInternalNameMeasurement;
                    RibBtnStreetSmartMeasurement.Text = AddIn.ButtonDisplayNameMeasurement;
                    RibBtnStreetSmartMeasurement.ToolTip = AddIn.ButtonTooltipMeasurement;
                    RibBtnStreetSmartMeasurement.IsEnabled = true;
                    RibBtnStreetSmartMeasurement.ShowText = true;
                    RibBtnStreetSmartMeasurement.ShowImage = true;
                    RibBtnStreetSmartMeasurement.Image = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageSmallMeasurement));
                    RibBtnStreetSmartMeasurement.LargeImage = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageLargeMeasurement));
                    RibBtnStreetSmartMeasurement.Orientation = System.Windows.Controls.Orientation.Vertical;
                    RibBtnStreetSmartMeasurement.Size = RibbonItemSize.Large;
                    RibBtnStreetSmartMeasurement.CommandHandler = new RibbonCommandHandlerMeasurement();
                    pnlSrcPrimary.Items.Add(RibBtnStreetSmartMeasurement);
                }

                if (RibPanel.FindItem(AddIn.ButtonInternalNameOverlay, true) == null)
                {
                    // A toggle button wired like Measurement: its handler passes the checked state
                    // and the shared MessageHandler.
                    RibbonToggleButton RibBtnStreetSmartOverlay = new RibbonToggleButton();
                    RibBtnStreetSmartOverlay.Id = AddIn.ButtonInternalNameOverlay;
                    RibBtnStreetSmartOverlay.Text = AddIn.ButtonDisplayNameOverlay;
                    RibBtnStreetSmartOverlay.ToolTip = AddIn.ButtonTooltipOverlay;
                    RibBtnStreetSmartOverlay.IsEnabled = true;
                    RibBtnStreetSmartOverlay.ShowText = true;
                    RibBtnStreetSmartOverlay.ShowImage = true;
                    RibBtnStreetSmartOverlay.Image = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageSmallOverlay));
                    RibBtnStreetSmartOverlay.LargeImage = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageLargeOverlay));
                    RibBtnStreetSmartOverlay.Orientation = System.Windows.Controls.Orientation.Vertical;
                    RibBtnStreetSmartOverlay.Size = RibbonItemSize.Large;
                    RibBtnStreetSmartOverlay.CommandHandler = new RibbonCommandHandlerOverlay();
                    pnlSrcPrimary.Items.Add(RibBtnStreetSmartOverlay);
                }

                if (RibPanel.FindItem(AddIn.ButtonInternalNameStreetSmartAI, true) == null)
                {
                    // Clicks on this button run RibbonCommandHandlerStreetSmartHelp, the same
                    // handler class as the Help button.
                    RibbonButton RibBtnStreetSmartAI = new RibbonButton();
                    RibBtnStreetSmartAI.Id = AddIn.ButtonInternalNameStreetSmartAI;
                    RibBtnStreetSmartAI.Text = AddIn.ButtonDisplayNameStreetSmartAI;
                    RibBtnStreetSmartAI.ToolTip = AddIn.ButtonTooltipStreetSmartAI;
                    RibBtnStreetSmartAI.IsEnabled = true;
                    RibBtnStreetSmartAI.ShowText = true;
                    RibBtnStreetSmartAI.ShowImage = true;
                    RibBtnStreetSmartAI.Image = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageSmallStreetSmartAI));
                    RibBtnStreetSmartAI.LargeImage = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageLargeStreetSmartAI));
                    RibBtnStreetSmartAI.Orientation = System.Windows.Controls.Orientation.Vertical;
                    RibBtnStreetSmartAI.Size = RibbonItemSize.Large;
                    RibBtnStreetSmartAI.CommandHandler = new RibbonCommandHandlerStreetSmartHelp();
                    pnlSrcPrimary.Items.Add(RibBtnStreetSmartAI);
                }

                if (RibPanel.FindItem(AddIn.ButtonInternalNameStreetSmartHelp, true) == null)
                {
                    RibbonButton RibBtnStreetSmartHelp = new RibbonButton();
                    RibBtnStreetSmartHelp.Id = AddIn.ButtonInternalNameStreetSmartHelp;
                    RibBtnStreetSmartHelp.Text = AddIn.ButtonDisplayNameStreetSmartHelp;
                    RibBtnStreetSmartHelp.ToolTip = AddIn.ButtonTooltipStreetSmartHelp;
                    RibBtnStreetSmartHelp.IsEnabled = true;
                    RibBtnStreetSmartHelp.ShowText = true;
                    RibBtnStreetSmartHelp.ShowImage = true;
                    RibBtnStreetSmartHelp.Image = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageSmallStreetSmartHelp));
                    RibBtnStreetSmartHelp.LargeImage = GetBitmap(String.Format("{0}.png", AddIn.RibbonImageLargeStreetSmartHelp));
                    RibBtnStreetSmartHelp.Orientation = System.Windows.Controls.Orientation.Vertical;
                    RibBtnStreetSmartHelp.Size = RibbonItemSize.Large;
                    RibBtnStreetSmartHelp.CommandHandler = new RibbonCommandHandlerStreetSmartHelp();
                    pnlSrcPrimary.Items.Add(RibBtnStreetSmartHelp);
                }

                // Check CurrentTheme
                CheckTheme();

                // Subscribe to Theme changed
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += (s, e) =>
                {

                    // Only COLORTHEME changes re-image the buttons; changes to other system
                    // variables are ignored.
                    if (e.Name == "COLORTHEME")
                    {
                        if (e.Changed)
                        {
                            CheckTheme();
                        }
                    }
                };




                // Unsubscribe from Event
                if (itemInitializedHandlerAttached)
                {
                    // The handler is removed only after a build reaches this point, so events that
                    // arrive while no document is active keep retrying.
                    ComponentManager.ItemInitialized -= ComponentManager_ItemInitialized;
                }
                Logger.LogAction(LogLev.LogDebug, "Create Ribbon success ");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                // Only AutoCAD runtime exceptions are caught. When one occurs the unsubscribe step
                // is skipped, so a deferred build stays subscribed.
                Logger.LogAction(LogLev.LogError, "Create Ribbon failed: " + e.Message);
            }
        }
        // Sets all Buttons Images
        public void CheckTheme()
        {
            string themeSuffix = "";
            // GetSystemVariable returns an object, and the unboxing cast requires it to hold a
            // short. A value of 0 selects the "_Dark" images; any other value selects the plain
            // ones.
            short ColorTheme = (short)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME");
            if (ColorTheme == 0) { themeSuffix = "_Dark"; }

            // The AI button is not in this list, so its large image stays as CreateRibbon set it.
            ThemeButton(PanelInternalName, ButtonInternalNameRecordings, RibbonImageLargeRecordings, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameCoordSystem, RibbonImageLargeCoordSystem, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameSettings, RibbonImageLargeSettings, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameStreetSmart, RibbonImageLargeStreetSmart, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameMeasurement, RibbonImageLargeMeasurement, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameOverlay, RibbonImageLargeOverlay, themeSuffix);
            ThemeButton(PanelInternalName, ButtonInternalNameStreetSmartHelp, RibbonImageLargeStreetSmartHelp, themeSuffix);
        }

        /// <summary>
        /// Returns null when building the image fails, and the failure is logged. The button is
        /// then left without that image.
        /// </summary>
        BitmapImage GetBitmap(string fileName)
        {
            try
            {
                // GetFileName keeps only the file part, so "sub/location16.png" becomes
                // "location16.png" and the image is looked up directly under Images.
                var name = Path.GetFileName(fileName);
                var _bit = new BitmapImage(new Uri("pack://application:,,,/DalneNix.AutoCAD.StreetSmart;component/Images/" + name));
                Logger.LogAction(LogLev.LogDebug, "GetBitmap what is name: " + name + _bit?.ToString());
                return _bit;
            }
            catch (Exception e)
            {
                Logger.LogAction(LogLev.LogError, "GetBitmap failed: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Each command class follows the same pattern: CanExecute is always true and
        /// CanExecuteChanged has empty accessors, because the availability these classes report
        /// never changes.
        /// </summary>
        private class RibbonCommandHandlerStreetSmartSetting : ICommand
        {
            #region ICommand Members


            event EventHandler ICommand.CanExecuteChanged //must be included, otherwise ICommand complains
            {
                add
                {
                }

                remove
                {
                }
            }

            bool ICommand.CanExecute(object parameter)
            {
                return true;
            }

            void ICommand.Execute(object parameter)
            {
                // Runs only when the parameter is a RibbonButton; any other parameter does
                // nothing.
                if (parameter is RibbonButton)
                {
                    AddInCommands.StreetSmartSettings();
                }
            }
            #endregion
        }

        private class RibbonCommandHandlerStreetSmartRecordings : ICommand
        {
            #region ICommand Members


            event EventHandler ICommand.CanExecuteChanged //must be included, otherwise ICommand complains
            {
                add
                {
                }

                remove
                {
                }
            }

            bool ICommand.CanExecute(object parameter)
            {
                return true;
            }

            void ICommand.Execute(object parameter)
            {
                // The checked state is read from the button object passed in and forwarded as the
                // on/off request.
                if (parameter is RibbonToggleButton)
                {
                    RibbonToggleButton toggleButton = parameter as RibbonToggleButton;
                    AddInCommands.StreetSmartRecordings(toggleButton.IsChecked);

                }
            }
            #endregion
        }

        private class RibbonCommandHandlerStreetSmartCoordSystem : ICommand
        {
            #region ICommand Members


            event EventHandler ICommand.CanExecuteChanged //must be included, otherwise ICommand complains
            {
                add
                {
                }

                remove
                {
                }
            }

            bool ICommand.CanExecute(object parameter)
            {
                return true;
            }

            /// <summary>
            /// Unlike the other handlers, this one does not check the parameter and runs on every
            /// execute.
            /// </summary>
            void ICommand.Execute(object parameter)
            {

                AddInCommands.StreetSmartCoordSystem();

            }
            #endregion
        }

        private class RibbonCommandHandlerStreetSmart : ICommand
        {
            #region ICommand Members


            event EventHandler ICommand.CanExecuteChanged //must be included, otherwise ICommand complains
            {
                add
                {
                }

                remove
                {
                }
            }

            bool ICommand.CanExecute(object parameter)
            {
                return true;
            }

            void ICommand.Execute(object parameter)
            {
                if (parameter is RibbonButton)
                {
                    // messagehandler is read when the click happens, so it is whichever handler
                    // was assigned last, in Initialize or in ComponentManager_ItemInitialized.
                    AddInCommands.StreetSmartLong(messagehandler);  //'short' is against any guideline
                }
            }
            #endregion
        }

        private class RibbonCommandHandlerMeasurement : ICommand
        {
            #region ICommand Members


            event EventHandler ICommand.CanExecuteChanged //must be included, otherwise ICommand complains
            {
                add
                {
                }

                remove
                {
                }
            }

            bool ICommand.CanExecute(object parameter)
            {
                return true;
            }

            void ICommand.Execute(object parameter)
            {
                if (parameter is RibbonToggleButton)
                {
                    RibbonToggleButton toggleButton = parameter as RibbonToggleButton;
                    // Passes the toggle's checked state together with the shared handler read at
                    // click time.
                    AddInCommands.StreetSmartMeasurement(toggleButton.IsChecked, messagehandler);
                }
            }
            #endregion
        }

        private class RibbonCommandHandlerOverlay : ICommand
        {
            #region ICommand Members


            event EventHandler ICommand.CanExecuteChanged //must be included, otherwise ICommand complains
            {
                add
                {
                }

                remove
                {
                }
            }

            bool ICommand.CanExecute(object parameter)
            {
                return true;
            }

            void ICommand.Execute(object parameter)
            {
                if (parameter is RibbonToggleButton)
                {
                    RibbonToggleButton toggleButton = parameter as RibbonToggleButton;
                    // Passes the toggle's checked state together with the shared handler read at
                    // click time, as the Measurement handler does.
                    AddInCommands.StreetSmartOverlay(toggleButton.IsChecked, messagehandler);
                }
            }
            #endregion
        }
        /// <summary>
        /// Used by both the Help button and the AI button.
        /// </summary>
        private class RibbonCommandHandlerStreetSmartHelp : ICommand
        {
            #region ICommand Members


            event EventHandler ICommand.CanExecuteChanged //must be included, otherwise ICommand complains
            {
                add
                {
                }

                remove
                {
                }
            }

            bool ICommand.CanExecute(object parameter)
            {
                return true;
            }

            void ICommand.Execute(object parameter)
            {
                // Runs only when the parameter is a RibbonButton, for either button that uses this
                // class.
                if (parameter is RibbonButton)
                {
                    AddInCommands.StreetSmartHelp();
                }
            }
            #endregion
        }
    }
}
