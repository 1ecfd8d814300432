// Replacement for the vendor's shared palette library (PluginResources): the palettes' ids, view models, view,
// command and resources. The view, message box and icons are WPF: they build, and do not run under Mono.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PluginResources.dataStructures;
using repoInterface;

namespace PluginResources
{
    public static class Constants
    {
        public static class PluginIds
        {
            public static readonly Guid issuesId = new Guid("6f0e1a52-4c1b-4f5e-9a4e-1d2c3b4a5f01");
            public static readonly Guid safetiBaseId = new Guid("6f0e1a52-4c1b-4f5e-9a4e-1d2c3b4a5f02");
            public static readonly Guid customTicketsId = new Guid("6f0e1a52-4c1b-4f5e-9a4e-1d2c3b4a5f03");
            public static readonly Guid exporterId = new Guid("6f0e1a52-4c1b-4f5e-9a4e-1d2c3b4a5f04");
            public static readonly Guid publisherId = new Guid("6f0e1a52-4c1b-4f5e-9a4e-1d2c3b4a5f05");
        }
    }
}

namespace PluginResources.helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        public RelayCommand(Action<object> execute) { this.execute = execute; }

        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => execute(parameter);
    }
}

namespace PluginResources.resources
{
    public static class Utility
    {
        // Loads an image shipped with the library; the ribbon icons are blank placeholders.
        public static T GetResource<T>(string name) where T : class
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = typeof(Utility).Assembly.GetManifestResourceStream("PluginResources.resources." + name + ".png");
            image.EndInit();
            return image as T;
        }

        public static void ShowError(string message, string title) => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}

namespace PluginResources.viewModels
{
    // What each palette shows is the vendor's and is not rebuilt: a view model keeps what the plug-in hands it.
    public abstract class PluginViewModelBase
    {
        protected PluginViewModelBase(IProgramInteractionManager programInteractionManager, RepoController.HostSoftware hostSoftware, string hostVersion, string pluginVersion)
        {
            ProgramInteractionManager = programInteractionManager;
            HostSoftware = hostSoftware;
            HostVersion = hostVersion;
            PluginVersion = pluginVersion;
        }

        public IProgramInteractionManager ProgramInteractionManager { get; }
        public RepoController.HostSoftware HostSoftware { get; }
        public string HostVersion { get; }
        public string PluginVersion { get; }
    }

    public class IssueViewerApplicationViewModel : PluginViewModelBase
    {
        public IssueViewerApplicationViewModel(IProgramInteractionManager pim, RepoController.HostSoftware host, string hostVersion, string pluginVersion) : base(pim, host, hostVersion, pluginVersion) { }
    }

    public class RiskViewerApplicationViewModel : PluginViewModelBase
    {
        public RiskViewerApplicationViewModel(IProgramInteractionManager pim, RepoController.HostSoftware host, string hostVersion, string pluginVersion) : base(pim, host, hostVersion, pluginVersion) { }
    }

    public class CustomTicketsApplicationViewModel : PluginViewModelBase
    {
        public CustomTicketsApplicationViewModel(IProgramInteractionManager pim, RepoController.HostSoftware host, string hostVersion, string pluginVersion) : base(pim, host, hostVersion, pluginVersion) { }
    }

    public class FileExporterApplicationViewModel : PluginViewModelBase
    {
        public FileExporterApplicationViewModel(IProgramInteractionManager pim, RepoController.HostSoftware host, string hostVersion, string pluginVersion) : base(pim, host, hostVersion, pluginVersion) { }
    }

    public class PublishModelApplicationViewModel : PluginViewModelBase
    {
        public PublishModelApplicationViewModel(IProgramInteractionManager pim, RepoController.HostSoftware host, string hostVersion, string pluginVersion) : base(pim, host, hostVersion, pluginVersion) { }
    }
}

namespace PluginResources.views
{
    // The palettes' view: it shows its DataContext, a view model.
    public class MainView : UserControl { }
}
