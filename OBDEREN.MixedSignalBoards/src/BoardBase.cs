using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalBoards
{
    /// <summary>
    /// Base of the boards a testbench drives besides the device. The testbench hands its worker
    /// over; a board used on its own gets a worker of its own.
    /// </summary>
    public abstract class BoardBase : MessagePublisher
    {
        private QueuedBackgroundWorker _backgrWorker;

        public QueuedBackgroundWorker BackgrWorker
        {
            get => _backgrWorker ?? (_backgrWorker = new QueuedBackgroundWorker());
            set => _backgrWorker = value;
        }
    }
}
