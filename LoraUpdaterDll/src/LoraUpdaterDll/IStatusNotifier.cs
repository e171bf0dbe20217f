/*
 * Receives progress events raised by RequestManager during firmware updates.
 */
namespace LoraUpdaterDll
{
    public interface IStatusNotifier
    {
        void NotifyEventStatus(LoraUpdaterEventArgs evtArgs);
    }
}
