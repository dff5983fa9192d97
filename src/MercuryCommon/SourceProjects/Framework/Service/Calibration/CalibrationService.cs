/*
 * Abstract base for a calibration screen service. It turns the tests that subclasses gather into
 * queued, started or scheduled runs, and keeps a record of which known calibrations are currently
 * applied on the instrument. It also keeps one default calibration set and a list of user sets,
 * stored as binary files on the instrument. The run, queue and schedule commands all call the
 * abstract hooks in the same pattern: gather tests, save them as last used, check inputs, then
 * hand the tests on. Calibration sets are checked against AllCalibrations, and any entry naming a
 * calibration type and GUID not in that list causes the set to be rebuilt or dropped.
 * AllCalibrations must therefore be filled before sets are loaded or pruned.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonSchedulingService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PrismUtility;
using System.IO;
using CalroVex.Utils;
using CalroVex.MercuryCommonCalibrationService.Enums;
using System.Collections.Generic;
using CalroVex.ThermalResources.Properties;
using CalroVex.Utils.MainApp;


namespace CalroVex.MercuryCommonCalibrationService
{
    /// <summary>
    /// Implements both the calibration service and calibration set management. Cortex and
    /// instrument property changes keep the RunAll command's enabled state and the applied flags
    /// current.
    /// </summary>
    public abstract class CalibrationService : SelfService<ICalibrationService>, ICalibrationService, ICalSetManagement
    {
        /// <summary>
        /// Obtained through Resolve in the constructor rather than passed in, like the notification
        /// and application services below.
        /// </summary>
        protected readonly ISchedulingService SchedulingService;
        protected readonly IUnitsService UnitsService;
        protected readonly IExecutionService ExecutionService;
        protected INotificationService NotificationService;
        protected IApplicationService ApplicationService;

        private IMercuryInstrument _instrument;
        private List<ICalibrationSummaryBase> _allCalibrations;
        private SelectedCalibrationTab _selectedCalTab;
        private string _fileDirectory;
        private ITestService _testService;
        /// <summary>
        /// Cleared the first time a calibration set tab is selected, so last used tests are loaded
        /// at most once per instance.
        /// </summary>
        private bool _firstEntryCalSetup = true;
        public string LastUsedFilePath { get; set; }
        public ICalibrationServiceTriosPluginDelegate TriosPluginDelegate { get; set; }

        /// <summary>
        /// Subclass hooks. Every command handler calls GatherTests, SaveTestsToLastUsedFile and
        /// CheckForInputs in turn, and a false result from CheckForInputs stops the handler before
        /// any test is queued.
        /// </summary>
        public abstract void LoadLastUsedTests();
        public abstract List<ITest> GatherTests();
        public abstract void SaveTestsToLastUsedFile();
        protected abstract bool CheckForInputs();
        protected abstract void ValidateAllTests();
        public abstract void SelectCalibrationType(CalibrationTypes calibrationType);

        public ITestService TestService
        {
            get { return _testService; }
            set
            {
                _testService = value;
                RaisePropertyChanged("TestService");
            }
        }

        public IMercuryInstrument Instrument
        {
            get { return _instrument; }
            set
            {
                _instrument = value;
                RaisePropertyChanged("Instrument");
            }
        }

        public ICommand RunAll { get; set; }
        public ICommand QueueAll { get; set; }
        public ICommand SchedAll { get; set; }
        public ICommand ClearLastUsedCalFile { get; set; }

        /// <summary>
        /// Commands are created before the services are resolved. The event subscriptions come
        /// last, so handlers that use NotificationService or the abstract hooks only run once
        /// everything is assigned.
        /// </summary>
        public CalibrationService(IMercuryInstrument instrumentService, ITestService testService,
            IExecutionService executionService)
        {
            Instrument = instrumentService;
            TestService = testService;
            ExecutionService = executionService;
            RunAll = new StrongDelegateCommand<object>(OnRunAllCommand, CanRunAllCommand);
            SchedAll = new StrongDelegateCommand<object>(OnSchedAllCommand);
            QueueAll = new StrongDelegateCommand<object>(OnQueueAllCommand);
            ClearLastUsedCalFile = new StrongDelegateCommand<object>(OnClearLastUsed);
            UnitsService = Resolve<IUnitsService>();
            NotificationService = Resolve<INotificationService>();
            ApplicationService = Resolve<IApplicationService>();
            SchedulingService = Resolve<ISchedulingService>();

            TestService.PropertyChanged += (sender, args) =>
            {
                // A change of segment source can make existing tests invalid, so every test held
                // by the subclass is checked again.
                if (args.PropertyName == "SegmentSource")
                {
                    ValidateAllTests();
                }
            };

            Instrument.Cortex.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "InstrumentIsBusy")
                {
                    // Busy state feeds CanRunAllCommand, so RunAll must be asked to requery. Every
                    // Cortex property change, busy or not, is then passed to
                    // CortexPropertyChanged.
                    AssertCanExecuteChanges();
                }

                CortexPropertyChanged(sender, args);
            };

            Instrument.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "CanRun")
                {
                    AssertCanExecuteChanges();
                }
            };
        }

        /// <summary>
        /// A null list is ignored. Otherwise each test validates itself.
        /// </summary>
        protected void ValidateListTests(List<ITest> tests)
        {
            if (tests == null)
            {
                return;
            }

            foreach (var test in tests)
            {
                test.ValidateTest();
            }
        }

        /// <summary>
        /// Posts the requery to the current thread's dispatcher instead of raising it inline. Only
        /// RunAll is refreshed, because it is the only command built with a can-execute predicate.
        /// </summary>
        private void AssertCanExecuteChanges()
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var cmd = RunAll as StrongDelegateCommand<object>;
                cmd?.RaiseCanExecuteChanged();
            }));
        }

        /// <summary>
        /// Gives a single test its own new GUID.
        /// </summary>
        protected ITest ApplyGUID(ITest test)
        {
            test.AutoCalibrationGuid = Guid.NewGuid();
            return test;
        }

        /// <summary>
        /// Gives every test in the list the same new GUID, so they can be told apart from other
        /// batches as one group. For three tests, all three get the same value. An empty list is
        /// returned unchanged.
        /// </summary>
        protected List<ITest> ApplyGUID(List<ITest> tests)
        {
            var guid = Guid.NewGuid();
            int count = tests.Count;
            for (int i = 0; i < count; ++i)
            {
                tests[i].AutoCalibrationGuid = guid;
            }

            return tests;
        }

        /// <summary>
        /// GUIDs are only applied when the autosampler is available. Otherwise the tests come back
        /// untouched.
        /// </summary>
        protected List<ITest> ApplyGuidIfSequencing(List<ITest> tests)
        {
            if (!Instrument.AutoSampler.IsAvailable)
            {
                return tests;
            }

            return ApplyGUID(tests);
        }

        protected ITest ApplyGuidIfSequencing(ITest test)
        {
            if (!Instrument.AutoSampler.IsAvailable)
            {
                return test;
            }

            return ApplyGUID(test);
        }

        /// <summary>
        /// Writes the instrument form of the test first and its fast-serialized fields second.
        /// ReadTestFromStream reads them back in exactly this order.
        /// </summary>
        protected void AddTestToStream(BinaryWriter writer, ITest test)
        {
            MercuryInstrumentItemBinaryWriter.WriteToBinary(test.ToInstrument(), writer);
            ((IVeryFastSerializable) test).FastWrite(writer, null);
        }

        /// <summary>
        /// Fills a Cal_Auto_Single procedure from the stream and builds a new test from it. The
        /// test is marked Waiting, and its remaining fields are read from the same stream.
        /// </summary>
        protected ITest ReadTestFromStream(BinaryReader reader)
        {
            var procedure = Instrument.GetProcedureOfType(MercuryProcedureType.Cal_Auto_Single);
            MercuryInstrumentItemBinaryReader.ReadFromBinary(procedure, reader);
            var test = TestService.CreateTest(MercuryTestStatus.Unprepared);
            test.FromInstrument(procedure);
            test.Status = MercuryTestStatus.Waiting;
            ((IVeryFastSerializable) test).FastRead(reader, null, null);
            // Signals are rebuilt from the instrument's procedure for the test's own type as pairs
            // of signal id and display name, so they match the connected instrument rather than
            // the stream.
            test.Procedure.Signals =
                Instrument.GetProcedureOfType(test.TestType).SignalSection.Select(
                    signal => new KeyValuePair<int, string>(signal,
                        Instrument.SignalIdToName(signal))).ToArray();
            return test;
        }

        protected void SendToRunningQueue(List<ITest> tests)
        {
            foreach (var test in tests)
            {
                // Connected instruments get the tests as Paused and disconnected ones as
                // Unprepared. Parameters are refreshed before the test is added to the queue, and
                // each test is selected after it is added.
                test.Status = Instrument.IsConnected ? MercuryTestStatus.Paused : MercuryTestStatus.Unprepared;
                test.UpdateTestToCurrentParameters();
                TestService.Add(test);
                test.IsSelected = true;
            }

            // Logs a single info message with the number of tests sent.
            NotificationService.LogInfoMessage(2021,
                String.Format(Resources.ExperimentsSentToRunningQueue, tests.Count));
        }

        /// <summary>
        /// Only reacts to NodeInitialized, or to a property whose name matches a CalibrationTypes
        /// member. Nothing happens until the node is initialized and AllCalibrations has been set.
        /// </summary>
        protected virtual void CortexPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != "NodeInitialized" && !Enum.IsDefined(typeof(CalibrationTypes), args.PropertyName))
            {
                return;
            }

            if (!Instrument.Cortex.NodeInitialized)
            {
                return;
            }

            if (AllCalibrations == null)
            {
                return;
            }

            // Loops over a copy of the list. Since the copy holds the same summaries, the flags
            // set through AllCalibrations show in it too.
            var copy = new List<ICalibrationSummaryBase>(AllCalibrations);
            foreach (var cal in copy)
            {
                if (_instrument.Cortex.Calibrations.ContainsKey(cal.InstrumentResponse.CalibrationType))
                {
                    // Applied means the instrument's current calibration of this type has the same
                    // GUID. For example, if the instrument holds GUID A for a type, a summary with
                    // A is applied and one with B is not.
                    AllCalibrations[AllCalibrations.IndexOf(cal)].IsApplied =
                        _instrument.Cortex.Calibrations[cal.InstrumentResponse.CalibrationType].GUID ==
                        cal.InstrumentResponse.GUID;
                }
                else
                {
                    // Types with no calibration on the instrument are never applied.
                    AllCalibrations[AllCalibrations.IndexOf(cal)].IsApplied = false;
                }
            }

            // Assigning the list runs the setter, which raises the change notifications and prunes
            // the user sets against the updated list.
            AllCalibrations = copy;
        }

        /// <summary>
        /// Enabled only while the Cortex is not busy and the instrument reports it can run.
        /// </summary>
        private bool CanRunAllCommand(object arg)
        {
            return !Instrument.Cortex.InstrumentIsBusy && Instrument.CanRun;
        }

        /// <summary>
        /// Tests are saved as last used even when CheckForInputs then rejects them. On success they
        /// are queued, started, and the user is told the calibration has begun.
        /// </summary>
        protected virtual void OnRunAllCommand(object arg)
        {
            var tests = GatherTests();
            SaveTestsToLastUsedFile();
            if (!CheckForInputs())
            {
                return;
            }

            SendToRunningQueue(tests);
            ExecutionService.Start.Execute(tests);
            TAMessageBox.Show(App.MainForm, Resources.CalibrationStartTitle, Resources.CalitionStartedMessage,
                MessageBoxButtons.OK, MessageBoxIcon.Asterisk, "");
        }

        /// <summary>
        /// Saves before gathering, whereas run and queue gather first. Accepted tests go to the
        /// scheduling dialog instead of the queue.
        /// </summary>
        protected virtual void OnSchedAllCommand(object arg)
        {
            SaveTestsToLastUsedFile();
            var tests = GatherTests();
            if (!CheckForInputs())
            {
                return;
            }

            SchedulingService.PopUpAddNewSchedule(tests);
        }

        /// <summary>
        /// Queues the tests without starting them, then offers to switch to the experiments view.
        /// </summary>
        protected virtual void OnQueueAllCommand(object arg)
        {
            var tests = GatherTests();
            SaveTestsToLastUsedFile();
            if (!CheckForInputs())
            {
                return;
            }

            SendToRunningQueue(tests);
            var count = tests.Count;

            // The resource holds two formats separated by '|'. The first is used for exactly one
            // test and the second for any other count, so 1 uses format[0] and 3 uses format[1].
            var format = Resources.CalibrationSentToRunningQueueFormat.Split('|');
            var result = TAMessageBox.Show(App.MainForm, Resources.CalibrationGeneratedTitle,
                string.Format(count == 1 ? format[0] : format[1], count), MessageBoxButtons.YesNo,
                MessageBoxIcon.Asterisk, "");
            if (result != DialogResult.Yes)
            {
                return;
            }

            ApplicationService.SetTriosViewContext("Experiments");
        }

        /// <summary>
        /// Reloads last used tests, selects each requested type through the subclass, and returns
        /// whatever GatherTests then yields.
        /// </summary>
        public List<ITest> SelectCalibrationTypes(CalibrationTypes[] calibrationTypes)
        {
            LoadLastUsedTests();
            foreach (var t in calibrationTypes)
            {
                SelectCalibrationType(t);
            }

            return GatherTests();
        }

        public void QueueCalibrations(List<ITest> tests)
        {
            SendToRunningQueue(tests);
        }

        /// <summary>
        /// Overwrites the last selected calibration file on the instrument with a new, empty file,
        /// then raises ReInitialize so that listeners reload.
        /// </summary>
        private void OnClearLastUsed(object obj)
        {
            var emptyCalFile = new MercuryFile(MercuryKnownFileType.CalibratorLastSelected);
            Instrument.Cortex.WriteFile(emptyCalFile);
            RaisePropertyChanged("ReInitialize");
        }

        #region All Calibration Stuff

        /// <summary>
        /// There is no equality check, so every assignment raises notifications for AllCalibrations
        /// and DefaultCalibrations and prunes the user sets.
        /// </summary>
        public List<ICalibrationSummaryBase> AllCalibrations
        {
            get { return _allCalibrations; }
            set
            {
                _allCalibrations = value;
                RaisePropertyChanged("AllCalibrations");
                RaisePropertyChanged("DefaultCalibrations");
                UpdateUserSets();
                NotificationService.LogDebugMessage("All Calibrations List Changed");
            }
        }

        /// <summary>
        /// Drops every user set that names a calibration type and GUID pair missing from
        /// AllCalibrations. A set with several missing entries is removed by its first one, and the
        /// later Remove calls on it do nothing.
        /// </summary>
        private void UpdateUserSets()
        {
            var newCalSetList = new List<ICalSet>(UserCalibrationSets);
            foreach (var calset in UserCalibrationSets)
            {
                foreach (var missed in calset.Calibrations.Where(cal =>
                    !AllCalibrations.Any(x => x.InstrumentResponse.GUID == cal.Value && x.InstrumentResponse.CalibrationType == cal.Key)))
                {
                    newCalSetList.Remove(calset);
                }
            }

            // The filtered list is a new instance, so the UserCalibrationSets setter always sees a
            // change.
            UserCalibrationSets = newCalSetList;
        }

        #endregion All Calibration Stuff

        #region Selected Calibration Tab Stuff

        /// <summary>
        /// Only the four calibration set tabs start the first-time load. Any other tab just records
        /// the value and raises the change.
        /// </summary>
        public SelectedCalibrationTab SelectedCalTab
        {
            get { return _selectedCalTab; }
            set
            {
                if (_selectedCalTab == value)
                {
                    return;
                }

                _selectedCalTab = value;
                if (value != SelectedCalibrationTab.MolecularSpectroscopy &&
                    value != SelectedCalibrationTab.DmaMeasurement &&
                    value != SelectedCalibrationTab.ThermalMeasurement &&
                    value != SelectedCalibrationTab.ThermalComposite)
                {
                    RaisePropertyChanged("SelectedCalTab");
                    return;
                }
                else
                {
                    //the first time we switch to a cal set tab, the last used tests are loaded
                    if (_firstEntryCalSetup)
                    {
                        // The flag is cleared before the connection check, so a disconnected first
                        // entry gives up the load for good. In that case the method returns
                        // without raising SelectedCalTab.
                        _firstEntryCalSetup = false;
                        if (_instrument.IsConnected == false)
                        {
                            return;
                        }

                        try
                        {
                            LoadLastUsedTests();
                        }
                        catch (Exception systemException)
                        {
                            // A failed load is logged and the subclass keeps its current tests.
                            // Only the inner exception's text is appended, so an exception without
                            // one logs the prefix alone.
                            NotificationService.LogDebugMessage("Could not load last used calibration file due to exception, defaulting to new experiments: " +
                                                systemException.InnerException?.ToString());
                        }
                    }
                }

                RaisePropertyChanged("SelectedCalTab");
            }
        }
        #endregion Selected Calibration Tab Stuff

        #region Add Experiment Stuff

        /// <summary>
        /// Defaults lazily to the application's default save path on first read. Setting null
        /// brings that default back on the next read.
        /// </summary>
        public string FileDirectory
        {
            get
            {
                return _fileDirectory ?? (_fileDirectory = ApplicationService.DefaultSavePath);
            }

            set
            {
                _fileDirectory = value;
                RaisePropertyChanged("FileDirectory");
            }
        }
        #endregion Add Experiment Stuff

        #region Calibration Set Management

        /// <summary>
        /// Builds a default set from the applied calibrations, with one GUID per calibration type.
        /// If two applied summaries share a type, the first is kept and the second is only logged.
        /// </summary>
        protected virtual ICalSet CreateDefaultsFromApplied()
        {
            var set = new CalSet(CalSetType.DefaultSet, Resources.DefaultFileName);
            var appliedList = AllCalibrations.Where(x => x.IsApplied).ToList();
            foreach (var calibration in appliedList)
            {
                if (set.Calibrations.ContainsKey(calibration.InstrumentResponse.CalibrationType))
                {
                    NotificationService.LogDebugMessage("Found duplicate applied cal types when creating defaults from applied: " +
                                        calibration.InstrumentResponse.CalibrationType + ", " +
                                        calibration.InstrumentResponse.GUID);
                }
                else
                {
                    set.Calibrations.Add(calibration.InstrumentResponse.CalibrationType,
                        calibration.InstrumentResponse.GUID);
                }
            }

            return set;
        }

        private ICalSet _defaultCalibrationSet = new CalSet(CalSetType.DefaultSet, Resources.DefaultFileName);

        /// <summary>
        /// Reference comparison: assigning the same instance raises nothing. A new set also
        /// refreshes DefaultCalibrations and AvailableCalSets.
        /// </summary>
        public ICalSet DefaultCalibrationSet
        {
            get { return _defaultCalibrationSet; }
            set
            {
                if (_defaultCalibrationSet == value)
                {
                    return;
                }

                _defaultCalibrationSet = value;
                RaisePropertyChanged("DefaultCalibrationSet");
                RaisePropertyChanged("DefaultCalibrations");
                RaisePropertyChanged("AvailableCalSets");
            }
        }

        /// <summary>
        /// Returns clones of the summaries that match each type and GUID entry of the set, skipping
        /// entries with no match. A null set gives an empty list.
        /// </summary>
        public List<ICalibrationSummaryBase> GetCalSummariesFromCalSet(ICalSet set)
        {
            var calSummaries = new List<ICalibrationSummaryBase>();
            if (set == null)
            {
                return calSummaries;
            }

            foreach (var calGuidType in set.Calibrations)
            {
                if (AllCalibrations.Any(x => x.InstrumentResponse.GUID == calGuidType.Value &&
                                             x.InstrumentResponse.CalibrationType == calGuidType.Key))
                {
                    calSummaries.Add((AllCalibrations.FirstOrDefault(x => x.InstrumentResponse.GUID == calGuidType.Value && x.InstrumentResponse.CalibrationType == calGuidType.Key)).Clone());
                }
            }

            return calSummaries;
        }

        private List<ICalSet> _userSets = new List<ICalSet>();

        /// <summary>
        /// Reference comparison, so callers must assign a new list for listeners to be told.
        /// AddCalibrationSet and the pruning code do this.
        /// </summary>
        public List<ICalSet> UserCalibrationSets
        {
            get { return _userSets; }
            set
            {
                if (_userSets == value)
                {
                    return;
                }

                _userSets = value;
                RaisePropertyChanged("UserCalibrationSets");
                RaisePropertyChanged("AvailableCalSets");
            }
        }

        /// <summary>
        /// Reads the default or user set file from the instrument and parses it. If the read or the
        /// parse fails, the default set is rebuilt from applied calibrations and reported as loaded
        /// without being written. A user set failure returns false.
        /// </summary>
        public bool LoadCalibrationSetFile(CalSetType type)
        {
            var file = new MercuryFile(Instrument,
                type == CalSetType.DefaultSet
                    ? MercuryKnownFileType.CalibratorDefaultCalibrationSet
                    : MercuryKnownFileType.CalibratorUserCalibrationSets);
            if (Instrument.Cortex.ReadFile(file))
            {
                if (ReadCalSetFile(file))
                {
                    return true;
                }
            }

            if (file.FileType == MercuryKnownFileType.CalibratorDefaultCalibrationSet)
            {
                DefaultCalibrationSet = CreateDefaultsFromApplied();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the default set from whatever is applied now and writes it to the instrument.
        /// </summary>
        public void UpdateDefaultSet()
        {
            var set = CreateDefaultsFromApplied();
            AddCalibrationSet(set);
        }

        /// <summary>
        /// Writes the in-memory default set or the user list according to the file type. Any other
        /// file type writes nothing and returns false.
        /// </summary>
        private bool SaveCalibrationSet(MercuryKnownFileType fileType)
        {
            if (fileType == MercuryKnownFileType.CalibratorUserCalibrationSets)
            {
                return WriteCalSetsToInstrument(UserCalibrationSets);
            }
            else if (fileType == MercuryKnownFileType.CalibratorDefaultCalibrationSet)
            {
                return WriteCalSetsToInstrument(new List<ICalSet> { DefaultCalibrationSet });
            }

            return false;
        }

        /// <summary>
        /// A default set replaces the current one. A user set is appended to a new list, because
        /// the setter ignores the same instance, and then the whole user list is rewritten.
        /// </summary>
        public void AddCalibrationSet(ICalSet set)
        {
            if (set.Type == CalSetType.DefaultSet)
            {
                DefaultCalibrationSet = set;
                SaveCalibrationSet(MercuryKnownFileType.CalibratorDefaultCalibrationSet);
            }
            else
            {
                var newList = new List<ICalSet>(UserCalibrationSets) { set };
                UserCalibrationSets = newList;
                SaveCalibrationSet(MercuryKnownFileType.CalibratorUserCalibrationSets);
            }
        }

        /// <summary>
        /// Serializes the sets into one instrument file. Exceptions and failed writes both return
        /// false.
        /// </summary>
        private bool WriteCalSetsToInstrument(List<ICalSet> sets)
        {
            try
            {
                CalSetType type;
                using (var stream = new MemoryStream())
                {
                    var writer = new BinaryWriter(stream);
                    var dummyObject = new object();
                    // A single default set is written bare, without a count. Anything else,
                    // including a single user set, is written as an Int32 count followed by each
                    // set, for example a count of 2 then two sets.
                    if (sets.Count == 1 && sets[0].Type == CalSetType.DefaultSet)
                    {
                        type = CalSetType.DefaultSet;
                        sets[0].FastWrite(writer, dummyObject);
                    }
                    else
                    {
                        type = CalSetType.UserSet;
                        writer.Write(sets.Count);
                        foreach (var calSet in sets)
                        {
                            calSet.FastWrite(writer, dummyObject);
                        }
                    }

                    var file = new MercuryFile(type == CalSetType.UserSet
                        ? MercuryKnownFileType.CalibratorUserCalibrationSets
                        : MercuryKnownFileType.CalibratorDefaultCalibrationSet);
                    // The file type is taken from the layout chosen above, so ReadCalSetFile can
                    // pick the matching format.
                    file.Data.AddRange(stream.ToArray());
                    if (!Instrument.Cortex.WriteFile(file))
                    {
                        NotificationService.LogDebugMessage("Failed Writing the Cal Set file: " + type);
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses a calibration set file in the layout that WriteCalSetsToInstrument produces.
        /// Entries that no longer match AllCalibrations are repaired or dropped, and the result is
        /// saved back when anything changed.
        /// </summary>
        private bool ReadCalSetFile(IMercuryFile file)
        {
            MemoryStream stream = null;
            var needToWriteBack = false;
            try
            {
                stream = new MemoryStream(file.Data.ToArray());
                var reader = new BinaryReader(stream);
                // Fewer than four bytes cannot hold even the Int32 count of the user layout, so
                // the file is treated as unreadable.
                if (reader.BaseStream.Length < 4)
                {
                    return false;
                }

                if (file.FileType == MercuryKnownFileType.CalibratorDefaultCalibrationSet)
                {
                    var set = new CalSet(reader);
                    DefaultCalibrationSet = set;
                    // The stored name is replaced so the default set always shows the resource
                    // name.
                    DefaultCalibrationSet.Name = Resources.DefaultFileName;
                    // If any entry names a missing calibration, the whole default set is replaced
                    // by one built from applied calibrations. Several missing entries simply
                    // rebuild it again with the same result.
                    foreach (var missed in set.Calibrations.Where(cal =>
                        !AllCalibrations.Any(x => x.InstrumentResponse.GUID == cal.Value && x.InstrumentResponse.CalibrationType == cal.Key)))
                    {
                        DefaultCalibrationSet = CreateDefaultsFromApplied();
                        needToWriteBack = true;
                    }
                }
                else
                {
                    var count = reader.ReadInt32();
                    var sets = new List<ICalSet>();
                    for (var i = 0; i < count; i++)
                    {
                        var set = new CalSet(reader);
                        sets.Add(set);
                    }

                    var newSetList = new List<ICalSet>(sets);

                    foreach (var calSet in sets)
                    {
                        // A user set with any missing calibration is removed from the list, and
                        // the file is marked for rewriting.
                        foreach (var missed in calSet.Calibrations.Where(cal =>
                            !AllCalibrations.Any(x => x.InstrumentResponse.GUID == cal.Value && x.InstrumentResponse.CalibrationType == cal.Key)))
                        {
                            newSetList.Remove(calSet);
                            needToWriteBack = true;
                        }
                    }

                    UserCalibrationSets = newSetList;
                }
            }
            catch (Exception)
            {
                NotificationService.LogDebugMessage("Failed to deserialize cal set file: " + file.FileType);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early short-file return.
                stream?.Close();
            }

            //a full set was added with the get file, or a set was removed since that last file write
            if (needToWriteBack)
            {
                // The result of the write-back becomes the return value, so a failed save reports
                // the load as failed even though memory is already updated.
                return SaveCalibrationSet(file.FileType);
            }

            return true;
        }
        #endregion Calibration Set Management

        #region Selected Calibrations Dialog

        private List<ICalibrationSummaryBase> _selectedCalibrations = new List<ICalibrationSummaryBase>();

        public List<ICalibrationSummaryBase> SelectedCalibrations
        {
            get { return _selectedCalibrations; }
            set
            {
                _selectedCalibrations = value;
                RaisePropertyChanged("SelectedCalibrations");
            }
        }

        /// <summary>
        /// Built fresh on each read, with the default set first followed by the user sets.
        /// </summary>
        public List<ICalSet> AvailableCalSets
        {
            get
            {
                var available = new List<ICalSet> { DefaultCalibrationSet };
                available.AddRange(UserCalibrationSets);
                return available;
            }
        }

        /// <summary>
        /// Returns a new empty list on each read.
        /// </summary>
        public List<CalibrationTypes> SupportedCalibrationTypes => new List<CalibrationTypes>();

        #endregion Selected Calibrations Dialog
    }
}
