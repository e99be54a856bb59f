/*
 * Contract for a unit of work started asynchronously through RunAsync.
 */
using System.Threading.Tasks;

namespace spfs
{
    interface ITask
    {
        Task RunAsync();
    }
}
