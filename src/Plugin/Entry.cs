/*
 * Integrates the plugin with the AutoCAD/Civil 3D host: it loads and resolves the plugin's local
 * dependency DLLs, builds a ribbon tab whose buttons open palette sets, and keeps those palettes
 * and the unit settings in step with host events. Initialize first fills the assembly lookup table
 * and hooks the resolver, then builds the ribbon either at once or when the ribbon becomes
 * available. When the workspace changes, the system-variable handlers save each palette's
 * visibility beforehand and restore it afterwards. The palette list is shared state that ribbon
 * commands look up by palette name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Plugin.dataStructures;
using PluginResources;
using PluginResources.dataStructures;
using PluginResources.helpers;
using PluginResources.resources;
using PluginResources.viewModels;
using PluginResources.views;
using repoInterface;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Window = Autodesk.AutoCAD.Windows.Window;
using System.Windows.Input;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;

using Autodesk.Windows;
using System.Windows.Media.Imaging;

namespace Plugin
{
    /// <summary>
    /// Loaded by the host as an extension application, which calls Initialize on load and Terminate
    /// on shutdown.
    /// </summary>
    public class Civil3DPlugin : IExtensionApplication
    {
        /// <summary>
        /// Every palette set created by InitialisePalette, in creation order; ShowDockPane and the
        /// workspace handlers find palettes here by name.
        /// </summary>
        private List<AutoHidePaletteSet> paletteSets = new List<AutoHidePaletteSet>();
        private Civil3DInteractionManager cim;
        /// <summary>
        /// Maps an assembly's simple name to the full path of the matching DLL in the plugin's own
        /// folder; filled once by InitKnownAssemblies and read by LoadKnownDependencies.
        /// </summary>
        private Dictionary<string, string> referencedAssemblies = new Dictionary<string, string>();
        /// <summary>
        /// Name of the host system variable that holds the current workspace; comparing against it
        /// tells the change handlers that a workspace switch is happening.
        /// </summary>
        private readonly string currentWorkspaceVariableKey = "WSCURRENT";

        internal static string VERSION = "5.10.1";

        /// <summary>
        /// The order matters: the dependency table and resolver are set up before the interaction
        /// manager and any view models are built, so dependencies requested from then on can be
        /// served from the plugin folder.
        /// </summary>
        public void Initialize()
        {
            InitKnownAssemblies();
            // The handler is only consulted for assemblies the runtime cannot find by itself.
            AppDomain.CurrentDomain.AssemblyResolve += LoadKnownDependencies;
            cim = new Civil3DInteractionManager();

            Application.DocumentManager.DocumentActivated += OnDocumentActivated;

            // When the ribbon does not exist yet, building the tab is deferred to
            // RibbonLoadedHandler; otherwise it happens at once.
            if (ComponentManager.Ribbon == null)
            {
                ComponentManager.ItemInitialized += RibbonLoadedHandler;
            } else
            {
                InitializeRibbonMenu();
                SetSystemVariableEventHandlers();
            }
        }

        /// <summary>
        /// Unsubscribes itself first, so the ribbon tab and the system-variable handlers are set up
        /// only once, however many items are initialised later.
        /// </summary>
        private void RibbonLoadedHandler(object sender, RibbonItemEventArgs e)
        {
            ComponentManager.ItemInitialized -= RibbonLoadedHandler;
            InitializeRibbonMenu();
            SetSystemVariableEventHandlers();
        }

        /// <summary>
        /// Removing each handler before adding it keeps a single subscription even when this method
        /// runs more than once.
        /// </summary>
        private void SetSystemVariableEventHandlers()
        {
            Application.SystemVariableChanged -= OnApplicationSystemVariableChanged;
            Application.SystemVariableChanged += OnApplicationSystemVariableChanged;

            Application.SystemVariableChanging -= OnApplicationSystemVariableChanging;
            Application.SystemVariableChanging += OnApplicationSystemVariableChanging;
        }

        /// <summary>
        /// Asks the interaction manager to re-check units only while a document is active, so
        /// closing the last drawing triggers no check.
        /// </summary>
        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            if (AcAp.DocumentManager.MdiActiveDocument != null)
            {
                cim.CheckIfUnitsUpdated();
            }
        }

        /// <summary>
        /// Runs before the workspace variable changes, saving each palette's visibility so that
        /// OnApplicationSystemVariableChanged can restore it afterwards.
        /// </summary>
        private void OnApplicationSystemVariableChanging(object sender, SystemVariableChangingEventArgs e)
        {
            if (e.Name == currentWorkspaceVariableKey)
            {
                foreach (var paletteSet in paletteSets)
                {
                    paletteSet.WasVisibleInLastWorkspace = paletteSet.Visible;
                }
            }
        }

        /// <summary>
        /// Handles the variable after it has changed: a workspace switch rebuilds the ribbon tab
        /// and restores palettes, while a change to INSUNITS (the drawing's insertion units)
        /// triggers a unit check.
        /// </summary>
        private void OnApplicationSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            if (e.Name == currentWorkspaceVariableKey)
            {
                // Re-initialise the Ribbon after a workspace switch
                InitializeRibbonMenu();

                foreach (var paletteSet in paletteSets)
                {
                    // Only palettes that were shown before the switch and are now hidden get
                    // reopened; palettes the user had closed stay closed.
                    if (paletteSet.WasVisibleInLastWorkspace && !paletteSet.Visible)
                    {
                        paletteSet.Visible = true;
                    }
                }
            }
            else if (e.Name == "INSUNITS")
            {
                cim.CheckIfUnitsUpdated();
            }
        }

        /// <summary>
        /// Detaches the document-activation and assembly-resolve handlers added in Initialize.
        /// </summary>
        public void Terminate()
        {
            Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
            // Manage assemblies
            AppDomain.CurrentDomain.AssemblyResolve -= LoadKnownDependencies;
        }

        /// <summary>
        /// Builds the plugin's ribbon tab with three panels and six buttons, and creates one
        /// palette per viewer button. Calling it again is harmless: it returns early when the tab
        /// exists, and InitialisePalette skips names it already knows.
        /// </summary>
        private void InitializeRibbonMenu()
        {
            var newTab = new RibbonTab
            {
                Title = "alsaTor",
                Id = "alsatorTabId",
                Name = "alsaTor"
            };

            // A tab counts as present only when both Id and Name match.
            if (ComponentManager.Ribbon.Tabs.Any(t => (t.Id == newTab.Id && t.Name == newTab.Name)))
            {
                // Skip if already loaded
                return;
            }

            var connectPanelSource = new RibbonPanelSource { Title = "Collaboration" };
            var modelSharingPanelSource = new RibbonPanelSource { Title = "Model Sharing" };
            var otherPanelSource = new RibbonPanelSource { Title = "General" };

            newTab.Panels.Add(new RibbonPanel { Source = connectPanelSource });
            newTab.Panels.Add(new RibbonPanel { Source = modelSharingPanelSource });
            newTab.Panels.Add(new RibbonPanel { Source = otherPanelSource });

            var hostSoftware = RepoController.HostSoftware.C3D;
            // Made from the host's major and minor version numbers, e.g. Major 24 and Minor 3 give
            // "24.3".
            var hostSoftwareVersion = $"{Application.Version.Major}.{Application.Version.Minor}";

            // The name passed to ShowDockPane must match the name given to InitialisePalette below
            // exactly, otherwise the button does nothing.
            ICommand issuesViewerShowCommand = new RelayCommand(x => { ShowDockPane("alsaTor Issues Viewer"); });
            var issuesButton = GenerateRibbonButton("Issues", "Collaborate with your team members through alsaTor. This AddIn allows you to view, edit, comment or create issues and send them to alsaTor.", "View issues from alsaTor", issuesViewerShowCommand, "IssuesIcon");
            connectPanelSource.Items.Add(issuesButton);
            var issueViewerApplVM = new IssueViewerApplicationViewModel(cim, hostSoftware, hostSoftwareVersion, VERSION);
            InitialisePalette("alsaTor Issues Viewer", Constants.PluginIds.issuesId, issueViewerApplVM);

            ICommand safetiBaseViewerShowCommand = new RelayCommand(x => { ShowDockPane("alsaTor SafetiBase Viewer"); });
            var safetiBaseButton = GenerateRibbonButton("SafetiBase", "Collaborate with your team members through alsaTor. This AddIn allows you to view, edit, comment or create risks and send them to alsaTor.", "SafetiBase from alsaTor", safetiBaseViewerShowCommand, "SafetiBaseIcon");
            connectPanelSource.Items.Add(safetiBaseButton);
            var safetiBaseViewerApplVM = new RiskViewerApplicationViewModel(cim, hostSoftware, hostSoftwareVersion, VERSION);
            InitialisePalette("alsaTor SafetiBase Viewer", Constants.PluginIds.safetiBaseId, safetiBaseViewerApplVM);

            ICommand customTicketViewerShowCommand = new RelayCommand(x => { ShowDockPane("alsaTor Custom Ticket Viewer"); });
            var customTicketButton = GenerateRibbonButton("Tickets", "Collaborate with your team members through alsaTor. This AddIn allows you to view, edit, comment or create cutom tickets and send them to alsaTor.", "View custom tickets from alsaTor", customTicketViewerShowCommand, "CustomTicketsIcon");
            connectPanelSource.Items.Add(customTicketButton);
            var customTicketsViewerApplVM = new CustomTicketsApplicationViewModel(cim, hostSoftware, hostSoftwareVersion, VERSION);
            InitialisePalette("alsaTor Custom Ticket Viewer", Constants.PluginIds.customTicketsId, customTicketsViewerApplVM);

            ICommand fileExporterShowCommand = new RelayCommand(x => { ShowDockPane("alsaTor .BIM File Exporter"); });
            var exportButton = GenerateRibbonButton("Export", "This AddIn allows you to export a model to .bim file.", "Export a .bim file", fileExporterShowCommand, "ExportIcon");
            modelSharingPanelSource.Items.Add(exportButton);
            var fileExporterApplVM = new FileExporterApplicationViewModel(cim, hostSoftware, hostSoftwareVersion, VERSION);
            InitialisePalette("alsaTor .BIM File Exporter", Constants.PluginIds.exporterId, fileExporterApplVM);

            ICommand publishShowCommand = new RelayCommand(x => { ShowDockPane("alsaTor Model Uploader"); });
            var publishButton = GenerateRibbonButton("Publish", "This AddIn allows you to upload your model to alsaTor.", "Upload your model to alsaTor", publishShowCommand, "PublishIcon");
            modelSharingPanelSource.Items.Add(publishButton);
            var publishModelApplVM = new PublishModelApplicationViewModel(cim, hostSoftware, hostSoftwareVersion, VERSION);
            InitialisePalette("alsaTor Model Uploader", Constants.PluginIds.publisherId, publishModelApplVM);

            ICommand launchSupportCommand = new RelayCommand(x => { LaunchSupportWebPage(); });
            // Support opens a web page rather than a palette, so no view model or palette is
            // created for it.
            var supportButton = GenerateRibbonButton("Support", string.Empty, "Launch alsaTor support webpage", launchSupportCommand, "SupportIcon");
            otherPanelSource.Items.Add(supportButton);

            ComponentManager.Ribbon.Tabs.Add(newTab);
        }

        /// <summary>
        /// Every button is large, vertical and shows both text and image; imageName is a key into
        /// the plugin's resources for the large icon.
        /// </summary>
        private RibbonButton GenerateRibbonButton(string text, string description, string tooltip, ICommand command, string imageName)
        {
            var button = new RibbonButton()
            {
                Size = RibbonItemSize.Large,
                ShowText = true,
                ShowImage = true,
                IsToolTipEnabled = true,
                Orientation = Orientation.Vertical,
                HelpSource = new Uri("https://help.vendor.example/en/collections/plugins"),
                Text = text,
                Description = description,
                ToolTip = tooltip,
                CommandHandler = command,
                LargeImage = Utility.GetResource<BitmapImage>(imageName),
            };
            return button;
        }

        /// <summary>
        /// Creates a palette set only for a name not yet in paletteSets, hosting a MainView bound
        /// to the supplied view model; the Guid identifies the palette to the host.
        /// </summary>
        private void InitialisePalette(string paletteName, Guid appId, PluginViewModelBase avm)
        {
            if (paletteSets.Any(palette => palette.Name == paletteName))
            {
                // Skip if already initialised
                return;
            }

            var window = new MainView { DataContext = avm };
            var paletteSet = new AutoHidePaletteSet(paletteName, appId)
            {
                // Set the properties
                Style = PaletteSetStyles.ShowCloseButton,
                TitleBarLocation = PaletteSetTitleBarLocation.Right
            };

            // The palette is shown once, then set to the visibility stored for it from the
            // previous session.
            paletteSet.Visible = true;
            paletteSet.Visible = paletteSet.WasVisibleBeforeSoftwareClose;

            // The palette is registered before its content is added, so it already takes part in
            // name lookups and workspace handling.
            paletteSets.Add(paletteSet);
            // Add user control to the palette
            paletteSet.AddVisual("Content", window);
        }

        /// <summary>
        /// Looks the palette up by exact name; an unknown name is ignored, and a palette that is
        /// already visible is left as it is.
        /// </summary>
        private void ShowDockPane(string paletteName)
        {
            var paletteSet = paletteSets.FirstOrDefault(p => p.Name == paletteName);
            if (paletteSet != null)
            {
                if (!paletteSet.Visible)
                {
                    paletteSet.Visible = true;
                }
            }
        }

        /// <summary>
        /// Any exception from starting the browser is reported to the user in an error dialog
        /// rather than passed to the host.
        /// </summary>
        private void LaunchSupportWebPage()
        {
            try
            {
                Process.Start("https://www.vendor.example/support/");
            }
            catch (Exception ex)
            {
                Utility.ShowError("Failed to launch the web page: " + ex.Message, "Unexpected Error");
            }
        }

        // Manage Assembly locations to work around assembly conflicts for .NETPlugin
        private Assembly LoadKnownDependencies(object sender, ResolveEventArgs args)
        {
            // Takes the simple name only, e.g. "Foo, Culture=neutral, PublicKeyToken=null" becomes
            // "Foo", so the lookup ignores version and culture.
            var assemblyName = new AssemblyName(args.Name).Name;

            if (referencedAssemblies.TryGetValue(assemblyName, out string foundAssemblyPath))
            {
                return Assembly.LoadFrom(foundAssemblyPath);
            }

            // Returning null lets the runtime continue with its own resolution.
            return null;
        }

        /// <summary>
        /// Walks the plugin's references breadth-first: each referenced assembly whose DLL sits
        /// next to the plugin is recorded, loaded, and its own references are queued in turn.
        /// References with no local DLL are dropped, and those dependencies are not followed
        /// further.
        /// </summary>
        private void InitKnownAssemblies()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string localDirectory = Path.GetDirectoryName(currentAssembly.Location);
            List<AssemblyName> queue = currentAssembly.GetReferencedAssemblies().OfType<AssemblyName>().ToList();

            // Load each depedency explicitly and recursively into the AppDomain
            while (queue.Count > 0)
            {
                AssemblyName assemblyName = queue[0];
                queue.RemoveAt(0); // Pop this one

                // A dependency counts as local only when a file named after its simple name plus
                // ".dll" exists in the plugin folder.
                string localAssemblyLocation = Path.Combine(localDirectory, assemblyName.Name + ".dll");

                // The ContainsKey check loads each name once and ends the walk when assemblies
                // reference each other in a cycle.
                if (File.Exists(localAssemblyLocation) && !referencedAssemblies.ContainsKey(assemblyName.Name))
                {
                    referencedAssemblies.Add(assemblyName.Name, localAssemblyLocation);
                    Assembly result = Assembly.LoadFrom(localAssemblyLocation);

                    // Add it's references to the queue to load
                    queue.AddRange(result.GetReferencedAssemblies());
                }
            }
        }
    }
}
