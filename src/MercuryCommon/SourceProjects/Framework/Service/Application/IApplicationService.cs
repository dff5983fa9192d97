/*
 * The host application's default save folder, and switching the shown view by a context name.
 */
namespace CalroVex.MercuryCommonApplicationService
{
    public interface IApplicationService
    {
        string DefaultSavePath { get; }
        void SetTriosViewContext(string viewContext);
    }
}
