/*
 * Creates tests with an initial status and collects added tests. Each test carries a procedure
 * that is copied from or sent to the instrument, a shared auto-calibration GUID, and hooks that
 * validate it or refresh it to current parameters.
 */
using System;
using System.ComponentModel;
using CalroVex.MercuryDeviceSupport;

namespace CalroVex.MercuryCommonTestService
{
    public interface ITestService : INotifyPropertyChanged
    {
        ITest CreateTest(MercuryTestStatus status);
        void Add(ITest test);
    }

    public interface ITest
    {
        Guid AutoCalibrationGuid { get; set; }
        MercuryTestStatus Status { get; set; }
        bool IsSelected { get; set; }
        MercuryProcedureType TestType { get; }
        MercuryProcedure Procedure { get; }
        void ValidateTest();
        MercuryProcedure ToInstrument();
        void FromInstrument(MercuryProcedure procedure);
        void UpdateTestToCurrentParameters();
    }
}
