// Stand-in for the instrument, a device that is not here: its Cortex keeps written files in memory by type,
// its state is settable and raises PropertyChanged, and it names signals from a small table.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService.Enums;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PrismUtility;

namespace CalroVex.Stubs
{
    public abstract class StandIn<T> : SelfService<T>
    {
        protected void Set<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            RaisePropertyChanged(propertyName);
        }
    }

    public class StubInstrument : StandIn<IMercuryInstrument>, IMercuryInstrument
    {
        private static readonly Dictionary<int, string> SignalNames = new Dictionary<int, string>
        {
            { 1, "Time" }, { 2, "Temperature" }, { 3, "Heat Flow" }
        };

        private static readonly Dictionary<MercuryProcedureType, int[]> ProcedureSignals =
            new Dictionary<MercuryProcedureType, int[]> { { MercuryProcedureType.Cal_Auto_Single, new[] { 1, 2, 3 } } };

        private bool _isConnected;
        private bool _canRun;

        public StubCortex Cortex { get; } = new StubCortex();
        public StubAutoSampler AutoSampler { get; } = new StubAutoSampler();
        ICortex IMercuryInstrument.Cortex => Cortex;
        IAutoSampler IMercuryInstrument.AutoSampler => AutoSampler;
        public bool IsConnected { get => _isConnected; set => Set(ref _isConnected, value); }
        public bool CanRun { get => _canRun; set => Set(ref _canRun, value); }

        public MercuryProcedure GetProcedureOfType(MercuryProcedureType type)
        {
            var procedure = new MercuryProcedure();
            procedure.SignalSection.AddRange(ProcedureSignals[type]);
            return procedure;
        }

        public string SignalIdToName(int signalId) => SignalNames[signalId];
    }

    public class StubCortex : StandIn<ICortex>, ICortex
    {
        private readonly Dictionary<MercuryKnownFileType, byte[]> _files = new Dictionary<MercuryKnownFileType, byte[]>();
        private readonly Dictionary<CalibrationTypes, CalibrationResponse> _calibrations =
            new Dictionary<CalibrationTypes, CalibrationResponse>();

        private bool _instrumentIsBusy;
        private bool _nodeInitialized;

        public bool InstrumentIsBusy { get => _instrumentIsBusy; set => Set(ref _instrumentIsBusy, value); }
        public bool NodeInitialized { get => _nodeInitialized; set => Set(ref _nodeInitialized, value); }
        public IReadOnlyDictionary<CalibrationTypes, CalibrationResponse> Calibrations => _calibrations;

        public void Apply(CalibrationResponse calibration)
        {
            _calibrations[calibration.CalibrationType] = calibration;
            RaisePropertyChanged(calibration.CalibrationType.ToString());
        }

        public bool ReadFile(IMercuryFile file)
        {
            if (!_files.TryGetValue(file.FileType, out var data))
            {
                return false;
            }

            file.Data.Clear();
            file.Data.AddRange(data);
            return true;
        }

        public bool WriteFile(IMercuryFile file)
        {
            _files[file.FileType] = file.Data.ToArray();
            return true;
        }
    }

    public class StubAutoSampler : StandIn<IAutoSampler>, IAutoSampler
    {
        private bool _isAvailable;

        public bool IsAvailable { get => _isAvailable; set => Set(ref _isAvailable, value); }
    }
}
