/*
 * Queues a protective order rule asynchronously, with optional cancellation supported.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Caldelia.Core.Runtime
{
    public interface IProtectiveOrderRuleSink
    {
        Task EnqueueAsync(ProtectiveOrderRule rule, CancellationToken ct = default);
    }
}
