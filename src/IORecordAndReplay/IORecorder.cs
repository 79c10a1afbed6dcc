/*
 * Records changes of simulation input variables into an IORecording. InitVariablesFromConnectivity
 * collects the variables fed by Connectivity and makes owned instances of them. StartRecording
 * clears the target and subscribes to their value changes, and Variable_ValueChanged appends one
 * time-stamped record per change. StopRecording unsubscribes, turns the variables into indexes and
 * disposes them. Because StopRecording empties the variable list, the init call must run again
 * before each StartRecording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualComponents.Create3D;
using VisualComponents.Connectivity.Core;

namespace IORecordAndReplay
{
	internal class IORecorder
    {
        private readonly IApplication _application;
        private readonly IConnectivityCore _connectivityCore;
        private readonly ISimulation _simulation;

        private bool _isRecording;
        private IORecording _targetRecording;
        /// <summary>
        /// The setter throws while recording, because changing the target then would send later
        /// events to another recording than the one StopRecording indexes.
        /// </summary>
        internal IORecording TargetRecording 
        {
            get => _targetRecording;
            set
            {
                if (_isRecording) { throw new InvalidOperationException("Can't change recording while recording is ongoing."); }
                _targetRecording = value;
            }
        }

        /// <summary>
        /// These variables are created and owned by this recorder; StopRecording disposes them and
        /// empties the list.
        /// </summary>
        private List<SimulationVariable> _recordingVariables;

        public event Action<string> OnOutputMessage;


        public IORecorder(IApplication application, IConnectivityCore connectivityCore)
        {
            _application = application;
            _simulation = application.Simulation;
            _connectivityCore = connectivityCore;
        }

        internal void InitVariablesFromConnectivity()
        {
            // 1. Stop potential other recording
            StopRecording();

            // 2. Initializing variables from Connectivity. LINQ is a scary spell, but very effective.
            var allVariables = from plugin in _connectivityCore.ConnectionPlugins
                               from server in plugin.Servers
                               where server.Connected
                               from varGroup in server.VariableGroups
                               where varGroup.Enabled && varGroup.DataFlowDirection is VisualComponents.Connectivity.Shared.VariableGroupDataDirection.SimulationInput
                               let simVariables = from varGroupItem in varGroup.GroupItems
                                                  select varGroupItem.SimulationVariable
                               from simVariable in simVariables
                               select simVariable;

            // The same variable can appear in several groups, so Distinct keeps one and each
            // change is recorded once.
            var uniqueVars = allVariables.Distinct();
            // New instances that raise ValueChanged are built from each VariableInfo, so the
            // recorder disposes its own objects and not the Connectivity ones.
            _recordingVariables = uniqueVars.Where(v => v != null && v.IsValid)
                                            .Select(v => SimulationVariable.Create(_application.World, v.VariableInfo, subscribeToValChangeEvents: true))
                                            .ToList();

            SendOutputMessage("Loaded simulation input variables to record from all enabled Connectivity 'Server to Simulation' variable groups.");
        }

        /// <summary>
        /// This needs _recordingVariables filled by InitVariablesFromConnectivity first; without a
        /// target it returns early and _isRecording stays false.
        /// </summary>
        internal void StartRecording()
        {
            // Can't record unless having a target recording.
            if (_targetRecording == null) { return; }
            _isRecording = true;
            // Variables still held by old records are disposed before the lists are cleared, so
            // the target's earlier contents are replaced rather than extended.
            _targetRecording.DisposeSimulationVariablesInValueRecords();
            _targetRecording.RecordedVariables.Clear();
            _targetRecording.RecordedValues.Clear();
            _targetRecording.RecordingStartTime = DateTime.Now;

            foreach (var simVar in _recordingVariables)
            {
                simVar.ValueChanged += Variable_ValueChanged;
            }

            SendOutputMessage($"Starting to record values from {_recordingVariables.Count} variables to '{_targetRecording.DisplayName}'.");

            foreach (var v in _recordingVariables)
            {
                // Invalid variables stay subscribed; the user only gets a warning.
                if (!v.IsValid)
                {
                    SendOutputMessage($"Warning: Configured simulation variable '{v.VariableInfo}' doesn't exist anymore.");
                }
            }
        }

        internal void StopRecording()
        {
            if (!_isRecording) { return; }
            _isRecording = false;
            // The layout is marked as changed so the new recording can be saved with it.
            _application.SetLayoutModified();
            // This must run while records still hold live variables, because the index is built
            // from each record's Variable.VariableInfo.
            _targetRecording.BuildRecordedVariablesIndexFromValueRecords();

            foreach (var simVar in _recordingVariables)
            {
                simVar.ValueChanged -= Variable_ValueChanged;
                simVar.Dispose();
            }
            _recordingVariables.Clear();
            // Clears each record's Variable reference so that only its SimulationVariableIndex
            // remains for storage.
            _targetRecording.DisposeSimulationVariablesInValueRecords();

            SendOutputMessage($"Recorded {_targetRecording.RecordedValues.Count} values with duration {_targetRecording.Duration:g} to '{_targetRecording.DisplayName}'.");
        }

        /// <summary>
        /// Appends one record per change, stamped with the current simulation time, so records keep
        /// the order in which change events arrive.
        /// </summary>
        private void Variable_ValueChanged(SimulationVariable simVariable)
        {
            var valueRec = new ValueRecord
            {
                SimulationTime = _simulation.Elapsed,
                Variable = simVariable,
                Value = simVariable.CachedValue
            };
            _targetRecording.RecordedValues.Add(valueRec);
        }

        void SendOutputMessage(string message)
        {
            OnOutputMessage?.Invoke(message);
        }
    }
}
