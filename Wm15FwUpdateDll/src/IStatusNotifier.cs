/*
 * Lets callers receive update progress as Wm15FwUpdateEventArgs objects.
 */
namespace Wm15FwUpdateDll
{
    public interface IStatusNotifier
    {
        void NotifyEventStatus(Wm15FwUpdateEventArgs evtArgs);
    }
}
