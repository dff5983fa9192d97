/*
 * Hands a list of tests over to a new schedule.
 */
using System.Collections.Generic;
using CalroVex.MercuryCommonTestService;

namespace CalroVex.MercuryCommonSchedulingService
{
    public interface ISchedulingService
    {
        void PopUpAddNewSchedule(List<ITest> tests);
    }
}
