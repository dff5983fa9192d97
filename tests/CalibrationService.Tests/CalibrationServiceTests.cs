/*
 * xUnit tests of the calibration service. Each runs on a fresh host, because xUnit builds a new
 * class instance per test, so the services, instrument files and global service locator start over
 * every time. Tests select calibration types or set calibrations and sets, and invoke the
 * service's commands and its load and save methods. They then inspect what reached the test,
 * execution, scheduling, notification and application services and the cortex's in-memory files. A
 * WinForms timer records and closes modal message boxes, and Pump drains the WPF dispatcher so
 * that queued reactions to property changes have run before asserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Threading;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService.Enums;
using CalroVex.MercuryDeviceSupport;
using CalroVex.Stubs;
using CalroVex.ThermalResources.Properties;
using Xunit;
using static CalroVex.MercuryCommonCalibrationService.Enums.CalibrationTypes;
using static CalroVex.MercuryCommonCalibrationService.Enums.CalSetType;

namespace CalroVex.MercuryCommonCalibrationService.Tests
{
    /// <summary>
    /// Dispose releases the timer that Answer starts, if there is one.
    /// </summary>
    public class CalibrationServiceTests : IDisposable
    {
        private readonly StubHost _host = new StubHost();
        /// <summary>
        /// Holds each closed dialog as "caption: text", in the order the timer closed them.
        /// </summary>
        private readonly List<string> _boxes = new List<string>();
        private Timer _timer;
        /// <summary>
        /// Read at every tick, so a test can change the answer between commands without starting
        /// another timer.
        /// </summary>
        private DialogResult _answer;

        private StubCalibrationService Service => _host.CalibrationService;
        private StubCortex Cortex => _host.Instrument.Cortex;

        public void Dispose() => _timer?.Dispose();

        /// <summary>
        /// Must be called before the command that shows a box, because the box is modal inside
        /// Execute. Its message loop still delivers this timer's Tick, so every 50 ms each open
        /// form is recorded and closed with the current answer.
        /// </summary>
        private void Answer(DialogResult answer)
        {
            _answer = answer;
            _timer = new Timer { Interval = 50 };
            _timer.Tick += (sender, args) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Found by reflection; a form without a private instance field of that name
                    // gives null, so its entry is only the caption and ": ".
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    _boxes.Add(form.Text + ": " + text?.GetValue(form));
                    // Setting DialogResult on a modal form closes it and makes its Show call
                    // return that value.
                    form.DialogResult = _answer;
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Posts a Background-priority callback that ends a nested frame, then runs that frame.
        /// Work already queued on this thread's dispatcher at that priority or higher runs first,
        /// so reactions the service posted there have finished when Pump returns.
        /// </summary>
        private static void Pump()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Each call gets a fresh GUID, so two summaries of one type count as different
        /// calibrations.
        /// </summary>
        private static StubCalibrationSummary Summary(CalibrationTypes type, bool applied = false) =>
            new StubCalibrationSummary(new CalibrationResponse(type, Guid.NewGuid())) { IsApplied = applied };

        private static List<ICalibrationSummaryBase> All(params ICalibrationSummaryBase[] summaries) => summaries.ToList();

        /// <summary>
        /// Maps each summary's type to its GUID; two summaries of one type would make
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        private static CalSet CalSetOf(CalSetType type, string name, params ICalibrationSummaryBase[] summaries)
        {
            var set = new CalSet(type, name);
            foreach (var summary in summaries)
            {
                set.Calibrations.Add(summary.InstrumentResponse.CalibrationType, summary.InstrumentResponse.GUID);
            }

            return set;
        }

        /// <summary>
        /// Leaves Temperature alone in the last-used file but Temperature and Baseline in the
        /// current list, so one gathered test means the file was reloaded and two mean it was not.
        /// </summary>
        private void SelectTwoSaveFirst()
        {
            Service.SelectCalibrationType(Temperature);
            Service.SaveTestsToLastUsedFile();
            Service.SelectCalibrationType(Baseline);
        }

        [Fact]
        public void RunAllQueuesStartsAndReportsTheSelectedTests()
        {
            _host.Instrument.IsConnected = true;
            Service.SelectCalibrationType(CellConstant);
            Service.SelectCalibrationType(Temperature);
            // The timer must already be running, because Execute blocks in the modal start
            // message.
            Answer(DialogResult.OK);
            Service.RunAll.Execute(null);

            var queued = _host.TestService.Tests.Cast<StubTest>().ToList();
            // The tests are queued in selection order, each Paused, refreshed to current
            // parameters and selected, and the very same list is what gets started.
            Assert.Equal(new List<CalibrationTypes> { CellConstant, Temperature }, queued.Select(test => test.CalibrationType));
            Assert.All(queued, test => Assert.True(test.Status == MercuryTestStatus.Paused &&
                                                    test.UpdatedToCurrentParameters && test.IsSelected));
            Assert.Equal(_host.TestService.Tests, _host.Execution.Started);
            // The notification service logs info as the id, ": " and the text, so this expects
            // LogInfoMessage with id 2021 and the queue format filled with 2.
            Assert.Contains("2021: 2 experiment(s) sent to the running queue.", _host.Notifications.Messages);
            // Exactly one box appears, the start confirmation.
            Assert.Equal(new[] { Resources.CalibrationStartTitle + ": " + Resources.CalitionStartedMessage }, _boxes);
            // Reloading shows that RunAll also saved both tests as last used.
            Service.LoadLastUsedTests();
            Assert.Equal(2, Service.GatherTests().Count);
        }

        [Fact]
        public void CommandsWithoutInputsQueueStartAndScheduleNothing()
        {
            // Yes would accept any prompt, so an empty _boxes means no prompt was shown at all.
            Answer(DialogResult.Yes);
            Service.RunAll.Execute(null);
            Service.QueueAll.Execute(null);
            Service.SchedAll.Execute(null);
            Assert.Empty(_host.TestService.Tests);
            Assert.Empty(_host.Execution.Started);
            // Stays null because PopUpAddNewSchedule was never called.
            Assert.Null(_host.Scheduling.Scheduled);
            Assert.Empty(_boxes);
        }

        [Fact]
        public void RunAllIsAvailableOnlyWhileTheInstrumentCanRunAndIsIdle()
        {
            var changes = 0;
            Service.RunAll.CanExecuteChanged += (sender, args) => changes++;
            // On a fresh host CanRun is false.
            Assert.False(Service.RunAll.CanExecute(null));
            _host.Instrument.CanRun = true;
            // Pump lets the queued reaction to CanRun run, and it raises CanExecuteChanged exactly
            // once.
            Pump();
            Assert.Equal(1, changes);
            Assert.True(Service.RunAll.CanExecute(null));
            // A busy cortex disables RunAll even though CanRun is still true, and it raises one
            // more change.
            Cortex.InstrumentIsBusy = true;
            Pump();
            Assert.Equal(2, changes);
            Assert.False(Service.RunAll.CanExecute(null));
        }

        [Fact]
        public void QueueAllAsksWithSingularOrPluralTextAndYesOpensTheExperiments()
        {
            Service.SelectCalibrationType(Temperature);
            Answer(DialogResult.No);
            // No declines opening the Experiments view, so no view context is set.
            Service.QueueAll.Execute(null);
            Assert.Null(_host.Application.ViewContext);
            Service.SelectCalibrationType(Baseline);
            _answer = DialogResult.Yes;
            // Temperature is still selected, so this second run queues 2 tests, and Yes switches
            // the view context to "Experiments".
            Service.QueueAll.Execute(null);
            Assert.Equal("Experiments", _host.Application.ViewContext);

            // Part 0 is the singular text for the first run's 1 test, and part 1 the plural for
            // the second run's 2.
            var format = Resources.CalibrationSentToRunningQueueFormat.Split('|');
            Assert.Equal(new[] { string.Format(format[0], 1), string.Format(format[1], 2) }
                .Select(text => Resources.CalibrationGeneratedTitle + ": " + text), _boxes);
            // 1 + 2 gives 3 queued tests, all still Unprepared, and QueueAll starts nothing.
            Assert.Equal(3, _host.TestService.Tests.Count);
            Assert.All(_host.TestService.Tests, test => Assert.Equal(MercuryTestStatus.Unprepared, test.Status));
            Assert.Empty(_host.Execution.Started);
        }

        [Fact]
        public void SchedAllHandsTheSavedTestsToANewSchedule()
        {
            Service.SelectCalibrationType(Temperature);
            Service.SchedAll.Execute(null);
            // The scheduled list holds the same test objects that GatherTests returns; nothing is
            // queued, and the reload shows the selection was saved as last used.
            Assert.Equal(Service.GatherTests(), _host.Scheduling.Scheduled);
            Assert.Empty(_host.TestService.Tests);
            Service.LoadLastUsedTests();
            Assert.Single(Service.GatherTests());
        }

        [Fact]
        public void ClearLastUsedEmptiesTheInstrumentFileAndReinitializes()
        {
            var raised = new List<string>();
            Service.PropertyChanged += (sender, args) => raised.Add(args.PropertyName);
            Service.SelectCalibrationType(Temperature);
            Service.SaveTestsToLastUsedFile();
            Service.ClearLastUsedCalFile.Execute(null);
            // The cleared file makes LoadLastUsedTests return with an empty list, as it does for a
            // missing or zero-length file.
            Service.LoadLastUsedTests();
            Assert.Empty(Service.GatherTests());
            // Clearing also raises a ReInitialize property change.
            Assert.Contains("ReInitialize", raised);
        }

        [Fact]
        public void SelectCalibrationTypesAddsToTheLastUsedTestsAndQueueCalibrationsQueuesThem()
        {
            SelectTwoSaveFirst();
            // The last-used file is reloaded first, so the saved Temperature comes ahead of the
            // two new types and the unsaved Baseline is gone.
            var tests = Service.SelectCalibrationTypes(new[] { CellConstant, HeatCapacity });
            Assert.Equal(new List<CalibrationTypes> { Temperature, CellConstant, HeatCapacity },
                tests.Cast<StubTest>().Select(test => test.CalibrationType));
            Service.QueueCalibrations(tests);
            // The tests are queued exactly as returned, in order.
            Assert.Equal(tests, _host.TestService.Tests);
        }

        [Fact]
        public void LastUsedTestsComeBackWithTheirProcedureAndTheInstrumentsSignalNames()
        {
            Service.SelectCalibrationType(Temperature);
            var saved = Service.GatherTests().Single();
            // Dropping signal 3 from the selected test's procedure shows that the saved procedure
            // itself comes back, not the instrument's template of 1, 2 and 3.
            saved.Procedure.SignalSection.Remove(3);
            Service.SaveTestsToLastUsedFile();
            Service.LoadLastUsedTests();

            var loaded = (StubTest) Service.GatherTests().Single();
            // Loading builds new test objects.
            Assert.NotSame(saved, loaded);
            Assert.Equal(Temperature, loaded.CalibrationType);
            Assert.Equal(new[] { 1, 2 }, loaded.Procedure.SignalSection);
            // Loaded tests come back Waiting, and their Signals hold names for all three of the
            // instrument's signal ids, not only the two left in the procedure.
            Assert.Equal(MercuryTestStatus.Waiting, loaded.Status);
            Assert.Equal(new[] { "Time", "Temperature", "Heat Flow" }, loaded.Procedure.Signals.Select(s => s.Value));
        }

        [Fact]
        public void GatheredTestsShareOneNewGuidOnlyWithTheAutoSampler()
        {
            Service.SelectCalibrationType(CellConstant);
            Service.SelectCalibrationType(Temperature);
            // Without an autosampler, each gathered test keeps Guid.Empty.
            Assert.All(Service.GatherTests(), test => Assert.Equal(Guid.Empty, test.AutoCalibrationGuid));
            _host.Instrument.AutoSampler.IsAvailable = true;
            var guids = Service.GatherTests().Select(test => test.AutoCalibrationGuid).Distinct();
            // With an autosampler available, Distinct collapses to a single non-empty GUID, so
            // every test in the batch shares it.
            Assert.NotEqual(Guid.Empty, Assert.Single(guids));
        }

        [Fact]
        public void ASegmentSourceChangeValidatesEveryTest()
        {
            Service.SelectCalibrationType(CellConstant);
            Service.SelectCalibrationType(Temperature);
            // The test service raises a SegmentSource change, and the service responds by
            // validating each current test once.
            _host.TestService.ChangeSegmentSource();
            Assert.All(Service.GatherTests().Cast<StubTest>(), test => Assert.Equal(1, test.Validations));
        }

        [Fact]
        public void FirstSwitchToASetTabLoadsTheLastUsedTestsOnceWhenConnected()
        {
            var raised = new List<string>();
            Service.PropertyChanged += (sender, args) => raised.Add(args.PropertyName);
            _host.Instrument.IsConnected = true;
            SelectTwoSaveFirst();
            // The first switch to a measurement tab while connected reloads the last-used file,
            // which leaves only Temperature.
            Service.SelectedCalTab = SelectedCalibrationTab.ThermalMeasurement;
            Assert.Single(Service.GatherTests());
            Service.SelectCalibrationType(Baseline);
            Service.SelectedCalTab = SelectedCalibrationTab.Overview;
            // Neither going back to Overview nor switching to another measurement tab reloads, so
            // the added Baseline survives and there are 2 tests.
            Service.SelectedCalTab = SelectedCalibrationTab.DmaMeasurement;
            Assert.Equal(2, Service.GatherTests().Count);
            // Each of the three assignments raises SelectedCalTab once.
            Assert.Equal(3, raised.Count(name => name == "SelectedCalTab"));
        }

        [Fact]
        public void FirstSwitchToASetTabWhileDisconnectedNeverLoads()
        {
            SelectTwoSaveFirst();
            // The first switch happens while disconnected, so nothing loads, and the switch after
            // connecting does not load either, so both selected tests remain.
            Service.SelectedCalTab = SelectedCalibrationTab.ThermalComposite;
            _host.Instrument.IsConnected = true;
            Service.SelectedCalTab = SelectedCalibrationTab.MolecularSpectroscopy;
            Assert.Equal(2, Service.GatherTests().Count);
        }

        [Fact]
        public void FileDirectoryIsTheApplicationSavePathUntilSet()
        {
            _host.Application.DefaultSavePath = "/data/calibration";
            // Read after the host built the service, so an unset FileDirectory follows the
            // application's current save path until a value is set.
            Assert.Equal("/data/calibration", Service.FileDirectory);
            Service.FileDirectory = "/data/mine";
            Assert.Equal("/data/mine", Service.FileDirectory);
        }

        [Fact]
        public void SettingAllCalibrationsDropsUserSetsNamingAMissingCalibration()
        {
            var kept = Summary(CellConstant);
            var keptSet = CalSetOf(UserSet, "kept", kept);
            // "gone" also names a Baseline calibration that is absent from the list set next, so
            // setting AllCalibrations removes that set and keeps only "kept".
            Service.UserCalibrationSets = new List<ICalSet> { keptSet, CalSetOf(UserSet, "gone", kept, Summary(Baseline)) };
            Service.AllCalibrations = All(kept);
            Assert.Equal(new ICalSet[] { keptSet }, Service.UserCalibrationSets);
        }

        [Fact]
        public void AppliedStateFollowsTheCortexCalibrations()
        {
            var cell = Summary(CellConstant);
            var temperature = Summary(Temperature, true);
            Service.AllCalibrations = All(cell, temperature);
            // Applied while the node is not initialized, so the summary stays unapplied.
            Cortex.Apply(cell.InstrumentResponse);
            Assert.False(cell.IsApplied);
            // Initializing the node updates the summaries from the cortex: cell becomes applied,
            // and temperature, created applied but absent on the cortex, is cleared.
            Cortex.NodeInitialized = true;
            Assert.True(cell.IsApplied);
            Assert.False(temperature.IsApplied);
            // A new CellConstant calibration with another GUID replaces the cortex entry, so the
            // old summary is no longer applied.
            Cortex.Apply(new CalibrationResponse(CellConstant, Guid.NewGuid()));
            Assert.False(cell.IsApplied);
        }

        [Fact]
        public void AddedSetsAreAvailableAndWrittenToTheInstrument()
        {
            var cell = Summary(CellConstant);
            var temperature = Summary(Temperature);
            Service.AllCalibrations = All(cell, temperature);
            var user = CalSetOf(UserSet, "mine", cell);
            var defaults = CalSetOf(DefaultSet, "defaults", temperature);
            Service.AddCalibrationSet(user);
            Service.AddCalibrationSet(defaults);
            // The default set comes first and then the user sets, whatever the order they were
            // added in.
            Assert.Equal(new[] { defaults, user }, Service.AvailableCalSets);

            Service.UserCalibrationSets = new List<ICalSet>();
            Service.DefaultCalibrationSet = null;
            // With memory emptied, both loads succeed from the files that AddCalibrationSet wrote.
            Assert.True(Service.LoadCalibrationSetFile(UserSet));
            Assert.True(Service.LoadCalibrationSetFile(DefaultSet));
            Assert.Equal("mine", Service.UserCalibrationSets.Single().Name);
            Assert.Equal(user.Calibrations, Service.UserCalibrationSets.Single().Calibrations);
            Assert.Equal(defaults.Calibrations, Service.DefaultCalibrationSet.Calibrations);
            // The loaded default set is named by the Default resource text, not "defaults".
            Assert.Equal(Resources.DefaultFileName, Service.DefaultCalibrationSet.Name);
        }

        [Fact]
        public void UpdateDefaultSetTakesTheAppliedCalibrationsOncePerType()
        {
            var first = Summary(Temperature, true);
            // Two applied Temperature summaries with different GUIDs, plus an unapplied
            // CellConstant.
            Service.AllCalibrations = All(first, Summary(Temperature, true), Summary(CellConstant));
            Service.UpdateDefaultSet();
            var expected = new Dictionary<CalibrationTypes, Guid> { { Temperature, first.InstrumentResponse.GUID } };
            // Only the first applied Temperature is kept, and CellConstant is left out.
            Assert.Equal(expected, Service.DefaultCalibrationSet.Calibrations);
            // The duplicate is logged with a message that starts "Found duplicate applied".
            Assert.Contains(_host.Notifications.Messages, message => message.StartsWith("Found duplicate applied"));

            // Unapplying and then reloading shows the set came from the file UpdateDefaultSet
            // wrote, not from the current applied state.
            first.IsApplied = false;
            Service.DefaultCalibrationSet = null;
            Service.LoadCalibrationSetFile(DefaultSet);
            Assert.Equal(expected, Service.DefaultCalibrationSet.Calibrations);
        }

        [Fact]
        public void MissingOrShortFilesFallBackToTheAppliedDefaultsAndFailForUserSets()
        {
            var applied = Summary(Temperature, true);
            Service.AllCalibrations = All(applied);
            // No user-set file exists yet, so the load fails.
            Assert.False(Service.LoadCalibrationSetFile(UserSet));
            var shortFile = new MercuryFile(MercuryKnownFileType.CalibratorDefaultCalibrationSet);
            // Two bytes cannot hold even the leading Int32 set type.
            shortFile.Data.AddRange(new byte[] { 1, 0 });
            // Pass one has no default file and pass two has the short one; both fall back to a
            // default set built from the applied Temperature.
            foreach (var write in new[] { false, true })
            {
                if (write)
                {
                    Cortex.WriteFile(shortFile);
                }

                Service.DefaultCalibrationSet = null;
                Assert.True(Service.LoadCalibrationSetFile(DefaultSet));
                Assert.Equal(applied.InstrumentResponse.GUID, Service.DefaultCalibrationSet.Calibrations[Temperature]);
            }
        }

        [Fact]
        public void LoadedSetsNamingAMissingCalibrationAreReplacedAndWrittenBack()
        {
            var kept = Summary(CellConstant, true);
            var gone = Summary(Temperature);
            Service.AllCalibrations = All(kept, gone);
            Service.AddCalibrationSet(CalSetOf(UserSet, "kept", kept));
            Service.AddCalibrationSet(CalSetOf(UserSet, "gone", gone));
            // The default set "old" names only the unapplied Temperature.
            Service.AddCalibrationSet(CalSetOf(DefaultSet, "old", gone));
            // Pass one drops Temperature from the known calibrations, so the "gone" set is removed
            // and the default is rebuilt from the applied CellConstant. Pass two restores
            // Temperature, and getting the same result shows that pass one wrote the replaced sets
            // back to the instrument.
            foreach (var calibrations in new[] { All(kept), All(kept, gone) })
            {
                Service.AllCalibrations = calibrations;
                Assert.True(Service.LoadCalibrationSetFile(UserSet));
                Assert.True(Service.LoadCalibrationSetFile(DefaultSet));
                Assert.Equal("kept", Service.UserCalibrationSets.Single().Name);
                Assert.Equal(kept.InstrumentResponse.GUID, Service.DefaultCalibrationSet.Calibrations.Single().Value);
            }
        }

        [Fact]
        public void SummariesOfASetAreClonesOfTheKnownCalibrations()
        {
            var known = Summary(Temperature);
            Service.AllCalibrations = All(known);
            // The CellConstant summary given to CalSetOf is not among AllCalibrations, so only
            // Temperature comes back.
            var summary = Service.GetCalSummariesFromCalSet(CalSetOf(UserSet, "mixed", known, Summary(CellConstant))).Single();
            Assert.NotSame(known, summary);
            // A separate summary object that shares the known response, as the memberwise Clone
            // produces.
            Assert.Same(known.InstrumentResponse, summary.InstrumentResponse);
            // A null set gives an empty list, not an exception.
            Assert.Empty(Service.GetCalSummariesFromCalSet(null));
        }
    }
}
