// A stand-in for Visual Components' UX shell, not the product: the panel base class and the output console
// that the IO Record and Replay plug-in uses.
using System;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;

namespace VisualComponents.UX.Shared
{
    public interface IDockableScreen
    {
    }

    public enum DesiredPaneLocation
    {
        TabsBottom
    }

    public class DockableScreen : IDockableScreen, INotifyPropertyChanged
    {
        public DesiredPaneLocation PaneLocation { get; set; }
        public Orientation PaneOrientation { get; set; }
        public string PanelId { get; set; }
        public bool IsPinned { get; set; }
        public string TabGroupId { get; set; }
        public int DesiredPanePosition { get; set; }
        public string ContextFilter { get; set; }
        public string DisplayName { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyOfPropertyChange(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public interface IConsoleViewModel
    {
        void AppendMessage(string message);
    }

    /// <summary>The output console: prints each message on standard output.</summary>
    public class ConsoleViewModel : IConsoleViewModel
    {
        public void AppendMessage(string message) => Console.WriteLine(message);
    }

    /// <summary>
    /// What the shell composes a plug-in's panels from: the plug-in's types that load. Mono has no WPF,
    /// so a view's type doesn't load here; its view model does.
    /// </summary>
    public static class PluginCatalog
    {
        public static TypeCatalog Create(Assembly plugin)
        {
            try
            {
                return new TypeCatalog(plugin.GetTypes());
            }
            catch (ReflectionTypeLoadException e)
            {
                return new TypeCatalog(e.Types.Where(t => t != null));
            }
        }
    }
}
