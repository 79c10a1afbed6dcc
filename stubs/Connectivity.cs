// A stand-in for Visual Components' Connectivity core, not the product: the members that the IO Record and
// Replay plug-in calls, with plug-ins, servers, variable groups and items that the host fills in.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using VisualComponents.Connectivity.Shared;
using VisualComponents.Create3D;

namespace VisualComponents.Connectivity.Shared
{
    public enum VariableGroupDataDirection
    {
        SimulationInput,
        SimulationOutput
    }
}

namespace VisualComponents.Connectivity.Core
{
    public interface IConnectivityCore
    {
        List<ConnectionPlugin> ConnectionPlugins { get; }
    }

    public class ConnectivityCore : IConnectivityCore
    {
        public List<ConnectionPlugin> ConnectionPlugins { get; } = new List<ConnectionPlugin>();

        // The types beside the primitives that variable values may have, for the serializers of recorded values.
        internal static IEnumerable<Type> GetKnownTypes() => new[] { typeof(bool[]), typeof(int[]), typeof(double[]), typeof(string[]) };
    }

    public class ConnectionPlugin
    {
        public List<Server> Servers { get; } = new List<Server>();
    }

    public class Server
    {
        public bool Connected { get; set; }
        public List<VariableGroup> VariableGroups { get; } = new List<VariableGroup>();
    }

    public class VariableGroup
    {
        public bool Enabled { get; set; }
        public VariableGroupDataDirection DataFlowDirection { get; set; }
        public List<VariableGroupItem> GroupItems { get; } = new List<VariableGroupItem>();
    }

    public class VariableGroupItem
    {
        public SimulationVariable SimulationVariable { get; set; }
    }

    /// <summary>Names one variable of the simulation world.</summary>
    [DataContract]
    public class SimulationVariableInfo
    {
        [DataMember]
        public string Name { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// One variable of a world. Subscribed, it keeps CachedValue and raises ValueChanged on each value set in the world.
    /// </summary>
    public class SimulationVariable : IDisposable
    {
        SimWorld _world;

        protected SimulationVariable(SimulationVariableInfo variableInfo)
        {
            VariableInfo = variableInfo;
        }

        public SimulationVariableInfo VariableInfo { get; }
        public bool IsValid => _world != null && _world.HasVariable(VariableInfo.Name);
        public object CachedValue { get; private set; }
        public event Action<SimulationVariable> ValueChanged;

        public static SimulationVariable Create(ISimWorld world, SimulationVariableInfo variableInfo, bool subscribeToValChangeEvents)
        {
            var simWorld = (SimWorld)world;
            if (!simWorld.HasVariable(variableInfo.Name))
            {
                return new InvalidSimulationVariable(variableInfo);
            }
            var variable = new SimulationVariable(variableInfo) { _world = simWorld, CachedValue = simWorld.GetValue(variableInfo.Name) };
            if (subscribeToValChangeEvents)
            {
                simWorld.ValueChanged += variable.World_ValueChanged;
            }
            return variable;
        }

        void World_ValueChanged(string name, object value)
        {
            if (name != VariableInfo.Name) { return; }
            CachedValue = value;
            ValueChanged?.Invoke(this);
        }

        public void SetValue(object value, bool onlyIfChanged)
        {
            if (!onlyIfChanged || !Equals(_world.GetValue(VariableInfo.Name), value))
            {
                _world.SetValue(VariableInfo.Name, value);
            }
        }

        public void Dispose()
        {
            if (_world != null)
            {
                _world.ValueChanged -= World_ValueChanged;
            }
        }
    }

    /// <summary>What Create gives for a variable that the world doesn't have.</summary>
    public class InvalidSimulationVariable : SimulationVariable
    {
        internal InvalidSimulationVariable(SimulationVariableInfo variableInfo) : base(variableInfo) { }
    }
}
