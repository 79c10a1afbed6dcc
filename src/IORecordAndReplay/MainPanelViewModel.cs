/*
 * Runs a docked panel that keeps a list of IO recordings, a current recording and a mode. On each
 * simulation start it either records into the current recording through IORecorder or replays it
 * through IOReplayer, and it stops both on reset. The mode and the recording are chosen through
 * the public action methods. A running flag, set on start and cleared on reset, means only the
 * first start of each run counts. Recordings travel with the layout in one persistent layout
 * property list, which is written as Base64 binary while saving, deleted once saving is done, and
 * on load read back (falling back to XML) and deleted again; closing a layout empties the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Controls;
using VisualComponents.Connectivity.Core;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace IORecordAndReplay
{
    /// <summary>
    /// Shared creation means one container gives every importer the same panel, so its event
    /// subscriptions are made only once.
    /// </summary>
    [Export(typeof(IDockableScreen))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class MainPanelViewModel : DockableScreen
    {
        public const string PanelID = "IORecordAndReplayMainPanel";
        /// <summary>
        /// The load, saving and saved handlers all find the configuration item by this name
        /// together with IsPersistent, so they always work on the same item.
        /// </summary>
        const string LayoutItemName = "IORecordAndReplayConfiguration";
        const string ConfigurationPropertyName = "Configuration";

        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MainPanelViewModel));

        readonly IApplication _application;
        readonly IConsoleViewModel _console;

        readonly IORecorder _ioRecorder;
        readonly IOReplayer _ioReplayer;

        /// <summary>
        /// Left at its default, which is Disabled because it is the first member of OperationMode,
        /// so nothing is recorded or replayed until a mode is chosen.
        /// </summary>
        OperationMode _selectedOperationMode;
        OperationMode SelectedOperationMode
        {
            get { return _selectedOperationMode; }
            // The three mode flags are computed from this field, so each change must also announce
            // them, or bound views would show the old mode.
            set
            {
                _selectedOperationMode = value;
                NotifyOfPropertyChange(nameof(SelectedOperationMode));
                NotifyOfPropertyChange(nameof(DisabledModeSelected));
                NotifyOfPropertyChange(nameof(RecordModeSelected));
                NotifyOfPropertyChange(nameof(ReplayModeSelected));
            }
        }

        bool _isSimulationRunning;
        /// <summary>
        /// Set by the start handler and cleared only by the reset handler; the setter also
        /// announces the inverse property that is computed from it.
        /// </summary>
        public bool IsSimulationRunning
        {
            get { return _isSimulationRunning; }
            private set
            {
                _isSimulationRunning = value;
                NotifyOfPropertyChange(nameof(IsSimulationRunning));
                NotifyOfPropertyChange(nameof(IsSimulationNotRunning));
            }
        }

        /// <summary>
        /// On by default; when off, WriteOutputMessage drops every message from the recorder and
        /// the replayer.
        /// </summary>
        bool _outputMessagesEnabled = true;
        public bool OutputMessagesEnabled
        {
            get { return _outputMessagesEnabled; }
            set
            {
                _outputMessagesEnabled = value;
                NotifyOfPropertyChange(nameof(OutputMessagesEnabled));
            }
        }

        public bool DisabledModeSelected { get => SelectedOperationMode == OperationMode.Disabled; }
        public bool RecordModeSelected { get => SelectedOperationMode == OperationMode.Record; }
        public bool ReplayModeSelected { get => SelectedOperationMode == OperationMode.Replay; }

        public bool IsSimulationNotRunning { get => !IsSimulationRunning; }

        public ObservableCollection<IORecording> Recordings { get; } = new ObservableCollection<IORecording>();
        IORecording _currentRecording;
        public IORecording CurrentRecording
        {
            get { return _currentRecording; }
            set
            {
                _currentRecording = value;
                NotifyOfPropertyChange(nameof(CurrentRecording));
            }
        }

        /// <summary>
        /// MEF calls this with the application, console and connectivity exports, so all three must
        /// be in the container before the panel is requested.
        /// </summary>
        [ImportingConstructor]
        public MainPanelViewModel(IApplication application, IConsoleViewModel console, VisualComponents.Connectivity.Core.IConnectivityCore connectivityCore)
        {
            PaneLocation = DesiredPaneLocation.TabsBottom;
            PaneOrientation = Orientation.Vertical;
            PanelId = PanelID;
            IsPinned = true;
            TabGroupId = "Vc_R_TabGroup";
            DesiredPanePosition = 20;
            // Joining a one-element array gives just "Connections".
            ContextFilter = string.Join(",", new string[] { "Connections" });
            DisplayName = "IO Record and Replay";

            _application = application;
            _console = console;

            // The recorder gets the connectivity core and the replayer does not, so only recording
            // draws its variables from the connected servers.
            _ioRecorder = new IORecorder(_application, connectivityCore);
            _ioReplayer = new IOReplayer(_application);

            // Messages from both engines go through the same gate and prefix.
            _ioRecorder.OnOutputMessage += WriteOutputMessage;
            _ioReplayer.OnOutputMessage += WriteOutputMessage;

            _application.Simulation.SimulationStarted += Simulation_SimulationStarted;
            _application.Simulation.SimulationReset += Simulation_SimulationReset;

            application.LayoutLoaded += Application_LayoutLoadedEventHandler;
            application.LayoutSaving += Application_LayoutSavingEventHandler;
            application.LayoutSaved += Application_LayoutSavedEventHandler;
            application.LayoutClosed += Application_LayoutClosedEventHandler;
        }

        #region Button actions

        public void SetDisabledMode()
        {
            SelectedOperationMode = OperationMode.Disabled;
        }

        public void SetRecordMode()
        {
            SelectedOperationMode = OperationMode.Record;
        }

        public void SetReplayMode()
        {
            SelectedOperationMode = OperationMode.Replay;
        }

        /// <summary>
        /// The name takes the lowest free number. Example: with "Recording #1" and "Recording #3"
        /// present, the new one is "Recording #2". The new recording also becomes current, so the
        /// next start uses it.
        /// </summary>
        public void CreateNewRecording()
        {
            var newRec = new IORecording()
            {
                DisplayName = UniqueNameHelper.GenerateUniqueName(Recordings.Select(r => r.DisplayName), "Recording #")
            };
            Recordings.Add(newRec);
            CurrentRecording = newRec;
        }

        public void DeleteSelectedRecording()
        {
            // Select an item to show after deleting. Try to select the next item.
            var newSelectedItem = Recordings.SkipWhile(r => r != CurrentRecording).Skip(1).FirstOrDefault();
            Recordings.Remove(CurrentRecording);
            CurrentRecording = newSelectedItem;
            // Clears the recorder's target so it no longer holds a recording that may just have
            // left the list.
            _ioRecorder.TargetRecording = null;
        }

        #endregion

        #region Event handlers

        void Simulation_SimulationStarted(object sender, EventArgs e)
        {
            // A start raised while the flag is still set is ignored, so the recorder or replayer
            // is set up at most once between two resets.
            if (IsSimulationRunning)
                return;

            IsSimulationRunning = true;

            // With no current recording the flag is still set, but nothing starts until the next
            // reset and start.
            if (CurrentRecording != null)
            {
                switch (SelectedOperationMode)
                {
                    case OperationMode.Disabled:
                        break;
                    case OperationMode.Record:
                        // Order matters: the target is set, then the variables are taken from
                        // connectivity, and only then does recording begin.
                        _ioRecorder.TargetRecording = CurrentRecording;
                        _ioRecorder.InitVariablesFromConnectivity();
                        _ioRecorder.StartRecording();
                        break;
                    case OperationMode.Replay:
                        _ioReplayer.StartReplay(CurrentRecording);
                        break;
                }
            }
        }

        /// <summary>
        /// Stops both engines whatever the mode, so switching modes between runs leaves neither
        /// running.
        /// </summary>
        private void Simulation_SimulationReset(object sender, EventArgs e)
        {
            IsSimulationRunning = false;
            _ioRecorder.StopRecording();
            _ioReplayer.StopReplay();
            NotifyOfPropertyChange(nameof(CurrentRecording)); // in case Input signals changed
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Nothing is loaded unless there is a persistent item with this name, the item has the
        /// property, and the property holds a non-null value.
        /// </summary>
        private void Application_LayoutLoadedEventHandler(object sender, LayoutLoadedEventArgs e)
        {
            // Find the layout item containing the plugin configuration
            var layoutItem = _application.World.LayoutItems.FirstOrDefault(i => i.IsPersistent && i.Name == LayoutItemName);
            var property = layoutItem?.GetProperty(ConfigurationPropertyName);
            var config = property?.Value?.ToString();
            if (config == null)
                return;

            bool loaded;
            try
            {
                // Binary configurations are stored as Base64 text. Text that is not Base64, such
                // as XML, makes Convert throw FormatException, and bad binary data can throw
                // SerializationException; either one leads to the XML attempt below. Exceptions of
                // any other kind, or from the XML attempt, reach the caller.
                loaded = LoadRecordings(config, isSerializedAsBinary: true);
            }
            catch (Exception ex) when (ex is FormatException || ex is SerializationException)
            {
                loaded = LoadRecordings(config, isSerializedAsBinary: false);
            }

            if (loaded)
            {
                log.Debug("Loaded IO recorder configuration from newly loaded layout");
                if (layoutItem != null)
                {
                    // The item is removed once read, so the world does not keep it; the next save
                    // creates it again.
                    _application.World.DeleteLayoutItem(layoutItem);
                }

                // Enable just loaded recordings by disabling the plugin
                SelectedOperationMode = OperationMode.Disabled;
            }
            else
            {
                // Reached only when a deserializer returned null.
                WriteOutputMessage("Error: Layout contained IO recorder configuration but loading it failed.");
            }
        }

        private void Application_LayoutSavingEventHandler(object sender, LayoutSavingEventArgs e)
        {
            // The item and its property are found or created first. If nothing qualifies for
            // saving, the item is deleted again below, even one created just now.
            var layoutItem = _application.World.LayoutItems.OfType<ILayoutPropertyList>().FirstOrDefault(i => i.IsPersistent && i.Name == LayoutItemName);
            if (layoutItem == null)
            {
                layoutItem = _application.World.CreateLayoutItem<ILayoutPropertyList>(LayoutItemName);
                layoutItem.IsPersistent = true;
            }
            var property = layoutItem.GetProperty(ConfigurationPropertyName);
            if (property == null)
            {
                property = layoutItem.CreateProperty(typeof(string), PropertyConstraintType.None, ConfigurationPropertyName);
            }

            // One recording with SaveInLayoutFile set that is not empty is enough.
            // SerializeConfiguration then writes every recording with SaveInLayoutFile set, empty
            // ones included.
            var hasRecordingsToSave = Recordings.Any(r => r.SaveInLayoutFile && !r.IsEmpty);
            if (!hasRecordingsToSave)
            {
                // Remove the item if there's no data to save
                if (layoutItem != null && layoutItem.IsValid)
                {
                    _application.World.DeleteLayoutItem(layoutItem);
                }
            }
            else
            {
                // Always binary here, so the load handler's first attempt matches what this panel
                // saves.
                property.Value = SerializeConfiguration(true);
                log.Debug("Saved IO recorder configuration with the layout.");
            }
        }

        /// <summary>
        /// Appends the loaded recordings to those already listed without removing any. The current
        /// recording changes only when there was none. Returns false only for null data;
        /// deserializer exceptions pass to the caller.
        /// </summary>
        private bool LoadRecordings(string config, bool isSerializedAsBinary)
        {
            SerializedConfiguration data;
            if (isSerializedAsBinary)
            {
                data = SerializedConfiguration.DeserializeFromBinary(Convert.FromBase64String(config));
            }
            else
            {
                // For backwards compatibility, try loading from XML (from earlier versions of this plugin)
                data = SerializedConfiguration.DeserializeFromXML(config);
            }

            if (data == null)
                return false;

            foreach (var item in data.Recordings)
            {
                Recordings.Add(item);
            }

            if (CurrentRecording == null)
            {
                CurrentRecording = Recordings.FirstOrDefault();
            }

            return true;
        }

        private string SerializeConfiguration(bool serializeAsBinary)
        {
            var data = new SerializedConfiguration();
            // The capacity is only an upper bound, since recordings without SaveInLayoutFile are
            // skipped.
            data.Recordings = new List<IORecording>(Recordings.Count);
            foreach (var item in Recordings.Where(r => r.SaveInLayoutFile))
            {
                if (item.RecordedVariables.Count == 0)
                {
                    // If SerializeConfiguration is called for serialization, this rebuilds the variables
                    // those are not serialized to XML and thus will be empty after deserialization.
                    item.BuildRecordedVariablesIndexFromValueRecords();
                }
                // The recording objects themselves are added, not copies, so a rebuilt index stays
                // on the recordings in the list.
                data.Recordings.Add(item);
            }
            if (serializeAsBinary)
            {
                var binaryData = SerializedConfiguration.SerializeToBinary(data);
                return Convert.ToBase64String(binaryData);
            }
            else
            {
                // For debugging purposes XML serialization can be used
                return SerializedConfiguration.SerializeToXml(data);
            }
        }

        /// <summary>
        /// Runs after the layout has been written, so the configuration is kept in the saved layout
        /// but the world does not keep the item between saves.
        /// </summary>
        private void Application_LayoutSavedEventHandler(object sender, LayoutSavedEventArgs e)
        {
            // After the events are done, delete the persistent layout items we're using
            var layoutItem = _application.World.LayoutItems.OfType<ILayoutPropertyList>().FirstOrDefault(i => i.IsPersistent && i.Name == LayoutItemName);
            if (layoutItem != null && layoutItem.IsValid)
            {
                _application.World.DeleteLayoutItem(layoutItem);
            }
        }

        /// <summary>
        /// Both the current recording and the list are cleared, so a later load starts from an
        /// empty list and its first recording becomes current.
        /// </summary>
        private void Application_LayoutClosedEventHandler(object sender, LayoutClosedEventArgs e)
        {
            CurrentRecording = null;
            Recordings.Clear();
        }

        #endregion

        private void WriteOutputMessage(string message)
        {
            if (OutputMessagesEnabled)
            {
                _console.AppendMessage("IO recorder: " + message);
            }
        }
    }

    enum OperationMode
    {
        Disabled,
        Record,
        Replay
    }

    /// <summary>
    /// A struct with a data contract: only the fields marked DataMember are written.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    [System.Diagnostics.DebuggerDisplay("t: {SimulationTime} {Variable.VariableInfo.ToString()} val: {Value}")]
    internal struct ValueRecord
    {
        [System.Runtime.Serialization.DataMember]
        public double SimulationTime;
        [System.Runtime.Serialization.DataMember]
        public int SimulationVariableIndex;
        /// <summary>
        /// Has no DataMember, so it is left null after deserialization and only
        /// SimulationVariableIndex survives a save.
        /// </summary>
        public SimulationVariable Variable;
        [System.Runtime.Serialization.DataMember]
        public object Value; // only primitive and string types are guaranteed to work for serialization
    }
}
