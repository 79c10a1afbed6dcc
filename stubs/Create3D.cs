// A stand-in for Visual Components' Create3D API, not the product: the members that the IO Record and
// Replay plug-in calls, and the plain application, simulation and world that the host itself would create.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualComponents.Create3D
{
    public interface IApplication
    {
        ISimulation Simulation { get; }
        ISimWorld World { get; }
        void SetLayoutModified();
        event EventHandler<LayoutLoadedEventArgs> LayoutLoaded;
        event EventHandler<LayoutSavingEventArgs> LayoutSaving;
        event EventHandler<LayoutSavedEventArgs> LayoutSaved;
        event EventHandler<LayoutClosedEventArgs> LayoutClosed;
    }

    public class LayoutLoadedEventArgs : EventArgs { }
    public class LayoutSavingEventArgs : EventArgs { }
    public class LayoutSavedEventArgs : EventArgs { }
    public class LayoutClosedEventArgs : EventArgs { }

    public delegate void SimulationTimeCallback(double currentSimTime);

    public enum SimEventSchedulingOrder
    {
        EarliestFirst
    }

    public interface ISimulation
    {
        /// <summary>Simulation time in seconds.</summary>
        double Elapsed { get; }
        void ScheduleCallback(double delay, SimEventSchedulingOrder order, SimulationTimeCallback callback);
        event EventHandler SimulationStarted;
        event EventHandler SimulationReset;
    }

    public interface ISimWorld
    {
        IEnumerable<ILayoutItem> LayoutItems { get; }
        T CreateLayoutItem<T>(string name) where T : ILayoutItem;
        void DeleteLayoutItem(ILayoutItem item);
    }

    public interface ILayoutItem
    {
        string Name { get; }
        bool IsPersistent { get; set; }
        bool IsValid { get; }
        IProperty GetProperty(string name);
    }

    public interface ILayoutPropertyList : ILayoutItem
    {
        IProperty CreateProperty(Type type, PropertyConstraintType constraint, string name);
    }

    public interface IProperty
    {
        object Value { get; set; }
    }

    public enum PropertyConstraintType
    {
        None
    }

    public class Property : IProperty
    {
        public object Value { get; set; }
    }

    public class LayoutPropertyList : ILayoutPropertyList
    {
        readonly Dictionary<string, IProperty> _properties = new Dictionary<string, IProperty>();

        public LayoutPropertyList(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsPersistent { get; set; }
        public bool IsValid { get; internal set; } = true;

        public IProperty GetProperty(string name) => _properties.TryGetValue(name, out var property) ? property : null;

        public IProperty CreateProperty(Type type, PropertyConstraintType constraint, string name) => _properties[name] = new Property();

        internal LayoutPropertyList Copy()
        {
            var copy = new LayoutPropertyList(Name) { IsPersistent = IsPersistent };
            foreach (var property in _properties)
            {
                copy._properties[property.Key] = new Property { Value = property.Value.Value };
            }
            return copy;
        }
    }

    /// <summary>
    /// Keeps the simulation time; Run raises SimulationStarted and runs each due callback at its own time.
    /// </summary>
    public class Simulation : ISimulation
    {
        readonly List<KeyValuePair<double, SimulationTimeCallback>> _scheduled = new List<KeyValuePair<double, SimulationTimeCallback>>();

        public double Elapsed { get; private set; }
        public event EventHandler SimulationStarted;
        public event EventHandler SimulationReset;

        public void ScheduleCallback(double delay, SimEventSchedulingOrder order, SimulationTimeCallback callback)
        {
            _scheduled.Add(new KeyValuePair<double, SimulationTimeCallback>(Elapsed + delay, callback));
        }

        public void Run(double seconds)
        {
            var end = Elapsed + seconds;
            SimulationStarted?.Invoke(this, EventArgs.Empty);
            while (_scheduled.Any(s => s.Key <= end))
            {
                // OrderBy is stable: at equal times, callbacks run in the order they were scheduled.
                var next = _scheduled.OrderBy(s => s.Key).First();
                _scheduled.Remove(next);
                Elapsed = next.Key;
                next.Value(Elapsed);
            }
            Elapsed = end;
        }

        public void Reset()
        {
            _scheduled.Clear();
            Elapsed = 0;
            SimulationReset?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Holds the layout items and the named variable values of the simulation.
    /// </summary>
    public class SimWorld : ISimWorld
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly List<ILayoutItem> _layoutItems = new List<ILayoutItem>();

        internal event Action<string, object> ValueChanged;

        public IEnumerable<ILayoutItem> LayoutItems => _layoutItems;

        public bool HasVariable(string name) => _values.ContainsKey(name);

        public object GetValue(string name) => _values[name];

        public void SetValue(string name, object value)
        {
            _values[name] = value;
            ValueChanged?.Invoke(name, value);
        }

        public void RemoveVariable(string name) => _values.Remove(name);

        public T CreateLayoutItem<T>(string name) where T : ILayoutItem
        {
            var item = new LayoutPropertyList(name);
            _layoutItems.Add(item);
            return (T)(ILayoutItem)item;
        }

        public void DeleteLayoutItem(ILayoutItem item)
        {
            _layoutItems.Remove(item);
            ((LayoutPropertyList)item).IsValid = false;
        }

        internal void AddLayoutItem(LayoutPropertyList item) => _layoutItems.Add(item);
    }

    /// <summary>
    /// Holds the simulation and the world, and saves, closes and loads the layout's persistent items.
    /// </summary>
    public class Application : IApplication
    {
        readonly SimWorld _world;

        public Application(Simulation simulation, SimWorld world)
        {
            Simulation = simulation;
            _world = world;
        }

        public ISimulation Simulation { get; }
        public ISimWorld World => _world;
        public bool IsLayoutModified { get; private set; }

        public event EventHandler<LayoutLoadedEventArgs> LayoutLoaded;
        public event EventHandler<LayoutSavingEventArgs> LayoutSaving;
        public event EventHandler<LayoutSavedEventArgs> LayoutSaved;
        public event EventHandler<LayoutClosedEventArgs> LayoutClosed;

        public void SetLayoutModified() => IsLayoutModified = true;

        /// <summary>Returns the saved layout: its persistent items with their property values.</summary>
        public List<LayoutPropertyList> SaveLayout()
        {
            LayoutSaving?.Invoke(this, new LayoutSavingEventArgs());
            var savedLayout = _world.LayoutItems.Where(i => i.IsPersistent).Cast<LayoutPropertyList>().Select(i => i.Copy()).ToList();
            IsLayoutModified = false;
            LayoutSaved?.Invoke(this, new LayoutSavedEventArgs());
            return savedLayout;
        }

        public void CloseLayout()
        {
            foreach (var item in _world.LayoutItems.ToList())
            {
                _world.DeleteLayoutItem(item);
            }
            LayoutClosed?.Invoke(this, new LayoutClosedEventArgs());
        }

        public void LoadLayout(IEnumerable<LayoutPropertyList> savedLayout)
        {
            foreach (var item in savedLayout)
            {
                _world.AddLayoutItem(item.Copy());
            }
            LayoutLoaded?.Invoke(this, new LayoutLoadedEventArgs());
        }
    }
}
