/*
 * Runs the calibration service once against the in-memory host and prints what comes back. It
 * registers three calibrations of distinct types and applies two of them on an initialized cortex.
 * It then builds the default set from the applied ones and adds a one-entry user set. Both sets
 * are then cleared from memory, so the printed sets are the ones reloaded from the instrument's
 * files. Last, it turns two calibration types into tests, queues them and prints each queued test
 * with the names of its procedure's signals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonCalibrationService.Enums;
using CalroVex.Stubs;

namespace CalroVex.CalibrationExample
{
    public static class Program
    {
        public static void Main()
        {
            var host = new StubHost();
            var service = host.CalibrationService;
            var cortex = host.Instrument.Cortex;
            // Each response gets a fresh GUID; indexes 0, 1 and 2 below pick CellConstant,
            // Temperature and Baseline.
            var calibrations = new[] { CalibrationTypes.CellConstant, CalibrationTypes.Temperature, CalibrationTypes.Baseline }
                .Select(type => new CalibrationResponse(type, Guid.NewGuid())).ToList();
            // The summaries hold these same response objects, which are the ones applied on the
            // cortex next.
            service.AllCalibrations = calibrations.Select(c => (ICalibrationSummaryBase) new StubCalibrationSummary(c)).ToList();
            host.Instrument.IsConnected = true;
            cortex.NodeInitialized = true;
            cortex.Apply(calibrations[0]);
            cortex.Apply(calibrations[1]);

            // Built from the applied calibrations, so it holds CellConstant and Temperature but
            // not the unapplied Baseline.
            service.UpdateDefaultSet();
            var userSet = new CalSet(CalSetType.UserSet, "Baseline only");
            userSet.Calibrations.Add(calibrations[2].CalibrationType, calibrations[2].GUID);
            service.AddCalibrationSet(userSet);

            // Emptying both sets in memory means the sets printed below come from the instrument
            // files that the two calls above wrote.
            service.DefaultCalibrationSet = null;
            service.UserCalibrationSets = new List<ICalSet>();
            Console.WriteLine("Read back: default " + service.LoadCalibrationSetFile(CalSetType.DefaultSet) +
                              ", user " + service.LoadCalibrationSetFile(CalSetType.UserSet));
            // The default set is listed ahead of the user sets, and each calibration prints as its
            // type and GUID.
            foreach (var set in service.AvailableCalSets)
            {
                Console.WriteLine($"{set.Type} '{set.Name}': " +
                                  string.Join(", ", set.Calibrations.Select(c => c.Key + " " + c.Value)));
            }

            // No last-used tests were saved, so this yields one test per listed type, which
            // QueueCalibrations hands to the test service.
            service.QueueCalibrations(service.SelectCalibrationTypes(
                new[] { CalibrationTypes.CellConstant, CalibrationTypes.Temperature }));
            foreach (var test in host.TestService.Tests.Cast<StubTest>())
            {
                Console.WriteLine($"Queued {test.CalibrationType}: {test.Status}, signals " +
                                  string.Join(", ", test.Procedure.SignalSection.Select(host.Instrument.SignalIdToName)));
            }
        }
    }
}
