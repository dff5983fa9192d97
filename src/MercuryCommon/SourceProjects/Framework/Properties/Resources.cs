/*
 * Fixed English UI strings returned by static properties; some are composite formats that take a
 * count as {0}.
 */
namespace CalroVex.ThermalResources.Properties
{
    public static class Resources
    {
        public static string ExperimentsSentToRunningQueue => "{0} experiment(s) sent to the running queue.";
        public static string CalibrationStartTitle => "Calibration Started";
        public static string CalitionStartedMessage => "The calibration experiments have been started.";
        /// <summary>
        /// Holds two formats joined by '|', singular first and plural second; callers split on '|'
        /// and format with the count, so 2 gives "2 calibration experiments were sent...".
        /// </summary>
        public static string CalibrationSentToRunningQueueFormat =>
            "{0} calibration experiment was sent to the running queue. Open the Experiments view?|" +
            "{0} calibration experiments were sent to the running queue. Open the Experiments view?";
        public static string CalibrationGeneratedTitle => "Calibration Generated";
        public static string DefaultFileName => "Default";
    }
}
