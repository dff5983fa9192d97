// Stand-in for an instrument module's concrete calibration service, written only through CalibrationService's
// own helpers: the last used tests live in the instrument's CalibratorLastSelected file.
using System.Collections.Generic;
using System.IO;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonCalibrationService.Enums;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.Stubs
{
    public class StubCalibrationService : CalibrationService
    {
        private readonly List<ITest> _tests = new List<ITest>();

        public StubCalibrationService(IMercuryInstrument instrument, ITestService testService,
            IExecutionService executionService) : base(instrument, testService, executionService)
        {
        }

        public override void SelectCalibrationType(CalibrationTypes calibrationType)
        {
            var test = (StubTest) TestService.CreateTest(MercuryTestStatus.Unprepared);
            test.CalibrationType = calibrationType;
            test.FromInstrument(Instrument.GetProcedureOfType(MercuryProcedureType.Cal_Auto_Single));
            _tests.Add(test);
        }

        public override List<ITest> GatherTests() => ApplyGuidIfSequencing(new List<ITest>(_tests));

        protected override bool CheckForInputs() => _tests.Count > 0;

        protected override void ValidateAllTests() => ValidateListTests(_tests);

        public override void SaveTestsToLastUsedFile()
        {
            using (var stream = new MemoryStream())
            {
                var writer = new BinaryWriter(stream);
                writer.Write(_tests.Count);
                foreach (var test in _tests)
                {
                    AddTestToStream(writer, test);
                }

                var file = new MercuryFile(Instrument, MercuryKnownFileType.CalibratorLastSelected);
                file.Data.AddRange(stream.ToArray());
                Instrument.Cortex.WriteFile(file);
            }
        }

        public override void LoadLastUsedTests()
        {
            _tests.Clear();
            var file = new MercuryFile(Instrument, MercuryKnownFileType.CalibratorLastSelected);
            if (!Instrument.Cortex.ReadFile(file) || file.Data.Count == 0)
            {
                return;
            }

            var reader = new BinaryReader(new MemoryStream(file.Data.ToArray()));
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                _tests.Add(ReadTestFromStream(reader));
            }
        }
    }
}
