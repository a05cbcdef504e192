/*
 * Notification source that can be locked asynchronously with cancellation, released, and queried
 * through IsLocked.
 */
using System.Threading;
using System.Threading.Tasks;

#nullable disable
namespace Ixdalin.DFA
{
  public interface ILockable : INotificationSource
  {
    bool IsLocked { get; }

    Task<bool> AddLock(CancellationToken cancelToken);

    void ReleaseLock();
  }
}
