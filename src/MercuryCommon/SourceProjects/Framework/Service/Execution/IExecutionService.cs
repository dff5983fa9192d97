/*
 * Exposes the command that starts experiments.
 */
using System.Windows.Input;

namespace CalroVex.MercuryCommonExecutionService
{
    public interface IExecutionService
    {
        ICommand Start { get; }
    }
}
