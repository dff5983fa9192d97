/*
 * The units service contract, which declares no members.
 */
namespace CalroVex.MercuryCommonUnitsService
{
    public interface IUnitsService
    {
    }
}
