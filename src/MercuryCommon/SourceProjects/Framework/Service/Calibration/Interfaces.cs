/*
 * Contracts of the calibration service. They cover a serializable calibration set, turning
 * calibration types into tests and queuing them, and keeping the default and user sets in step
 * with the instrument files. They also cover a per-calibration summary that carries the instrument
 * response and an applied flag.
 */
using System;
using System.Collections.Generic;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService.Enums;
using CalroVex.MercuryCommonTestService;

namespace CalroVex.MercuryCommonCalibrationService
{
    public interface ICalSet : IVeryFastSerializable
    {
        CalSetType Type { get; }
        string Name { get; set; }
        Dictionary<CalibrationTypes, Guid> Calibrations { get; }
    }

    public interface ICalibrationService
    {
        /// <summary>
        /// The tests expect the result to start with the tests reloaded from the last-used file,
        /// followed by one new test per given type.
        /// </summary>
        List<ITest> SelectCalibrationTypes(CalibrationTypes[] calibrationTypes);
        void QueueCalibrations(List<ITest> tests);
    }

    public interface ICalSetManagement
    {
        ICalSet DefaultCalibrationSet { get; set; }
        List<ICalSet> UserCalibrationSets { get; set; }
        List<ICalibrationSummaryBase> GetCalSummariesFromCalSet(ICalSet set);
        /// <summary>
        /// Reports whether a set was obtained; the tests expect a default load to fall back to the
        /// applied calibrations when no usable file exists, and a user load with no file to return
        /// false.
        /// </summary>
        bool LoadCalibrationSetFile(CalSetType type);
        void UpdateDefaultSet();
        void AddCalibrationSet(ICalSet set);
    }

    public interface ICalibrationSummaryBase
    {
        CalibrationResponse InstrumentResponse { get; }
        bool IsApplied { get; set; }
        /// <summary>
        /// Summaries of a set are handed out as clones that share the known summary's
        /// InstrumentResponse.
        /// </summary>
        ICalibrationSummaryBase Clone();
    }

    public interface ICalibrationServiceTriosPluginDelegate
    {
    }
}
