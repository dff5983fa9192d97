// Stand-in for the host application: its test, execution, scheduling, notification, application and units
// services, its calibration summaries, and the service locator it registers them in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using CalroVex.CommonComponents.General.FastSerialization;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonCalibrationService.Enums;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonSchedulingService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PrismUtility;
using CommonServiceLocator;

namespace CalroVex.Stubs
{
    public class StubHost
    {
        public StubHost()
        {
            var locator = new StubServiceLocator();
            locator.Register<IUnitsService>(new StubUnitsService());
            locator.Register<INotificationService>(Notifications);
            locator.Register<IApplicationService>(Application);
            locator.Register<ISchedulingService>(Scheduling);
            ServiceLocator.SetLocatorProvider(() => locator);
            CalibrationService = new StubCalibrationService(Instrument, TestService, Execution);
        }

        public StubInstrument Instrument { get; } = new StubInstrument();
        public StubTestService TestService { get; } = new StubTestService();
        public StubExecutionService Execution { get; } = new StubExecutionService();
        public StubSchedulingService Scheduling { get; } = new StubSchedulingService();
        public StubNotificationService Notifications { get; } = new StubNotificationService();
        public StubApplicationService Application { get; } = new StubApplicationService();
        public StubCalibrationService CalibrationService { get; }
    }

    public class StubServiceLocator : ServiceLocatorImplBase
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void Register<TService>(TService service) => _services[typeof(TService)] = service;

        /// <summary>
        /// The key is ignored, so a named request gets the one service registered for the type,
        /// where a container-backed locator would resolve the named registration. An unregistered
        /// type throws KeyNotFoundException here, which ServiceLocatorImplBase.GetInstance wraps in
        /// an ActivationException.
        /// </summary>
        protected override object DoGetInstance(Type serviceType, string key) => _services[serviceType];

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
            _services.Values.Where(serviceType.IsInstanceOfType);
    }

    public class StubTestService : StandIn<ITestService>, ITestService
    {
        public List<ITest> Tests { get; } = new List<ITest>();

        public ITest CreateTest(MercuryTestStatus status) => new StubTest { Status = status };

        public void Add(ITest test) => Tests.Add(test);

        public void ChangeSegmentSource() => RaisePropertyChanged("SegmentSource");
    }

    public class StubTest : ITest, IVeryFastSerializable
    {
        public CalibrationTypes CalibrationType { get; set; }
        public Guid AutoCalibrationGuid { get; set; }
        public MercuryTestStatus Status { get; set; }
        public bool IsSelected { get; set; }
        public MercuryProcedureType TestType => MercuryProcedureType.Cal_Auto_Single;
        public MercuryProcedure Procedure { get; private set; } = new MercuryProcedure();
        public int Validations { get; private set; }
        public bool UpdatedToCurrentParameters { get; private set; }

        public void ValidateTest() => Validations++;

        public MercuryProcedure ToInstrument() => Procedure;

        public void FromInstrument(MercuryProcedure procedure) => Procedure = procedure;

        public void UpdateTestToCurrentParameters() => UpdatedToCurrentParameters = true;

        public void FastWrite(BinaryWriter writer, object context)
        {
            writer.Write((int) CalibrationType);
            writer.Write(AutoCalibrationGuid.ToByteArray());
        }

        public void FastRead(BinaryReader reader, object context, object owner)
        {
            CalibrationType = (CalibrationTypes) reader.ReadInt32();
            AutoCalibrationGuid = new Guid(reader.ReadBytes(16));
        }
    }

    public class StubExecutionService : IExecutionService
    {
        public StubExecutionService()
        {
            Start = new StrongDelegateCommand<List<ITest>>(Started.AddRange);
        }

        public List<ITest> Started { get; } = new List<ITest>();
        public ICommand Start { get; }
    }

    public class StubSchedulingService : ISchedulingService
    {
        public List<ITest> Scheduled { get; private set; }

        public void PopUpAddNewSchedule(List<ITest> tests) => Scheduled = tests;
    }

    public class StubNotificationService : INotificationService
    {
        public List<string> Messages { get; } = new List<string>();

        public void LogInfoMessage(int messageId, string message) => LogDebugMessage(messageId + ": " + message);

        public void LogDebugMessage(string message)
        {
            Console.WriteLine(message);
            Messages.Add(message);
        }
    }

    public class StubApplicationService : IApplicationService
    {
        public string DefaultSavePath { get; set; } = Path.GetTempPath();
        public string ViewContext { get; private set; }

        public void SetTriosViewContext(string viewContext) => ViewContext = viewContext;
    }

    public class StubUnitsService : IUnitsService
    {
    }

    public class StubCalibrationSummary : ICalibrationSummaryBase
    {
        public StubCalibrationSummary(CalibrationResponse instrumentResponse)
        {
            InstrumentResponse = instrumentResponse;
        }

        public CalibrationResponse InstrumentResponse { get; }
        public bool IsApplied { get; set; }

        public ICalibrationSummaryBase Clone() => (ICalibrationSummaryBase) MemberwiseClone();
    }
}
