// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Foundation part), with no real device.
// Every operation here is already finished when it is handed out: Status is Completed at once.

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3,
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        void Cancel();
        TResult GetResults();
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    // An operation that completed at once with the given result.
    internal sealed class DoneOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult result;
        internal DoneOperation(TResult result) { this.result = result; }
        public AsyncStatus Status { get { return AsyncStatus.Completed; } }
        public void Cancel() { }
        public TResult GetResults() { return result; }
    }
}
