/*
 * Holds one recording as data-contract serializable state: a list of recorded variable
 * descriptions, and a list of value records that refer to them by position. While recording or
 * replaying, records also carry live SimulationVariable objects.
 * BuildRecordedVariablesIndexFromValueRecords turns those objects into indexes before storage,
 * ResolveSimVariablesInValueRecords turns indexes back into variables for a given world, and
 * DisposeSimulationVariablesInValueRecords releases them. The serializer's known types are fetched
 * once from Connectivity.Core by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VisualComponents.Create3D;
using VisualComponents.Connectivity.Core;
using System.Runtime.Serialization;

namespace IORecordAndReplay
{
	[DataContract]
    [KnownType(nameof(GetKnownTypes))]
    internal class IORecording
    {

        /// <summary>
        /// This caches the result of GetKnownTypes; it is filled on the first call and reused
        /// afterwards.
        /// </summary>
        private static List<Type> KnownTypes { get; set; }

        // KnownTypes need to be queried from Connectivity.Core through reflection, because
        // GetKnownTypes() doesn't exist there as a public method and we need to find it via another way.
        public static List<Type> GetKnownTypes()
        {
            if (KnownTypes == null)
            {
                var connectivityCoreAssembly = typeof(IConnectivityCore).Assembly;
                var connectivityCoreClass = connectivityCoreAssembly.GetType("VisualComponents.Connectivity.Core.ConnectivityCore");
                // Both public and non-public static methods are searched, so the lookup succeeds
                // whatever the method's visibility is.
                MethodInfo getKnownTypeMethodInfo = connectivityCoreClass.GetMethod("GetKnownTypes", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                var knownTypes = (IEnumerable<Type>)getKnownTypeMethodInfo.Invoke(null, null);
                KnownTypes = new List<Type>(knownTypes);
            }

            return KnownTypes;
        }


        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public DateTime RecordingStartTime { get; set; }

        /// <summary>
        /// The duration is the last record's simulation time, which relies on records being
        /// appended in time order. For example, a last record at 12.5 gives 12.5 seconds, and an
        /// empty list gives zero.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                var lastSimTimeStamp = RecordedValues.Count > 0 ? RecordedValues[RecordedValues.Count - 1].SimulationTime : 0d;
                return TimeSpan.FromSeconds(lastSimTimeStamp);
            }
        }

        public bool IsEmpty => RecordedValues.Count == 0 && RecordedVariables.Count == 0;


        /// <summary>
        /// We serialize only recorded simulation signals and values. Resolved simulation variables are used
        /// throughout the recording and replaying process, but need to be converted into serializable form 
        /// before serialization and back to useful form after deserialization.
        /// </summary>
        public List<SimulationVariable> ResolveSimVariablesInValueRecords(ISimWorld simWorld, bool subscribeToValChangeEvents)
        {
            // This maps SimulationVariableIndex to one created variable, so records with the same
            // index share a single instance. For example, indexes 0, 1, 0 create two variables,
            // not three.
            var simulationVariables = new Dictionary<int, SimulationVariable>();
            for(var i=0; i< RecordedValues.Count; i++)
            {
                var valueRecord = RecordedValues[i];

                // de-allocate memory
                valueRecord.Variable?.Dispose();

                if (simulationVariables.TryGetValue(valueRecord.SimulationVariableIndex, out var variable))
                {
                    valueRecord.Variable = variable;
                }
                else
                {
                    // Each record's index must lie within RecordedVariables.
                    var variableInfo = RecordedVariables[valueRecord.SimulationVariableIndex];
                    valueRecord.Variable = SimulationVariable.Create(simWorld, variableInfo, subscribeToValChangeEvents);
                    simulationVariables.Add(valueRecord.SimulationVariableIndex, valueRecord.Variable);
                }
                // The updated record is stored back at its position so the change is kept in the
                // list.
                RecordedValues[i] = valueRecord;
            }
            // Each resolved variable is returned once; the replayer uses the list to size its
            // buffer and to report missing variables.
            return simulationVariables.Values.Where(v => v != null).ToList();
        }

        /// <summary>
        /// After this runs, every record keeps only its index until it is resolved again.
        /// </summary>
        public void DisposeSimulationVariablesInValueRecords()
        {
            for (var i = 0; i < RecordedValues.Count; i++)
            {
                var valueRecord = RecordedValues[i];
                valueRecord.Variable?.Dispose();
                valueRecord.Variable = null;
                RecordedValues[i] = valueRecord;
            }
        }

        public void BuildRecordedVariablesIndexFromValueRecords()
        {
            // reset
            RecordedVariables.Clear();

            // This maps each variable instance to its index so that repeated records reuse it. For
            // example, records for A, B, A give RecordedVariables [A, B] and indexes 0, 1, 0.
            var variablesMap = new Dictionary<SimulationVariable, int>();
            for (var i = 0; i < RecordedValues.Count; i++)
            {
                var valueRecord = RecordedValues[i];
                if(variablesMap.TryGetValue(valueRecord.Variable, out var index))
                {
                    valueRecord.SimulationVariableIndex = index;
                } else if(valueRecord.Variable != null)
                {
                    valueRecord.SimulationVariableIndex = RecordedVariables.Count;
                    RecordedVariables.Add(valueRecord.Variable.VariableInfo);
                    variablesMap.Add(valueRecord.Variable, valueRecord.SimulationVariableIndex);
                }

                RecordedValues[i] = valueRecord;
            }
        }


        #region Storage Read/Write Members

        [DataMember]
        public bool SaveInLayoutFile { get; set; } = true;

        /// <summary>
        /// Each recorded variable is described once here, and records point into this list by
        /// position.
        /// </summary>
        [DataMember]
        public List<SimulationVariableInfo> RecordedVariables { get; private set; } = new List<SimulationVariableInfo>();

        /// <summary>
        /// Order = 10 places the values after the unordered members in serialized output, so the
        /// variable descriptions come first.
        /// </summary>
        [DataMember(Order = 10)]
        public List<ValueRecord> RecordedValues { get; private set; } = new List<ValueRecord>();

        #endregion
    }
}
