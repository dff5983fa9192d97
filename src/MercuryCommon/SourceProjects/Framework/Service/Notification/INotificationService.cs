/*
 * A log sink for informational messages with a numeric id and for debug text.
 */
namespace CalroVex.MercuryCommonNotificationService
{
    public interface INotificationService
    {
        void LogInfoMessage(int messageId, string message);
        void LogDebugMessage(string message);
    }
}
