/*
 * Describes the instrument as the calibration code sees it: connection and run state, a cortex
 * holding applied calibrations by type and reading or writing files, an autosampler, procedure
 * templates by type, and signal-name lookup. CalibrationResponse pairs a calibration type with the
 * GUID of one calibration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CalroVex.MercuryCommonCalibrationService.Enums;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.InstrumentSupport
{
    public interface IMercuryInstrument : INotifyPropertyChanged
    {
        ICortex Cortex { get; }
        IAutoSampler AutoSampler { get; }
        bool IsConnected { get; }
        bool CanRun { get; }
        MercuryProcedure GetProcedureOfType(MercuryProcedureType type);
        string SignalIdToName(int signalId);
    }

    public interface ICortex : INotifyPropertyChanged
    {
        bool InstrumentIsBusy { get; }
        bool NodeInitialized { get; }
        IReadOnlyDictionary<CalibrationTypes, CalibrationResponse> Calibrations { get; }
        bool ReadFile(IMercuryFile file);
        bool WriteFile(IMercuryFile file);
    }

    public interface IAutoSampler
    {
        bool IsAvailable { get; }
    }

    /// <summary>
    /// Immutable once built, so only the GUID tells two calibrations of the same type apart; the
    /// tests expect a new CellConstant GUID on the cortex to unapply the old summary.
    /// </summary>
    public class CalibrationResponse
    {
        public CalibrationResponse(CalibrationTypes calibrationType, Guid guid)
        {
            CalibrationType = calibrationType;
            GUID = guid;
        }

        public CalibrationTypes CalibrationType { get; }
        public Guid GUID { get; }
    }
}
