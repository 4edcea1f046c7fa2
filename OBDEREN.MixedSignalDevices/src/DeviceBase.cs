using OBDEREN.ComInterfaces;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;

namespace OBDEREN.MixedSignalDevices
{
    /// <summary>
    /// Base of the chip models: the interface the chip is reached through and the worker its
    /// queued operations run on (the testbench sets both).
    /// </summary>
    public abstract class DeviceBase : MessagePublisher
    {
        private QueuedBackgroundWorker _backgrWorker;

        public ComBase Com { get; set; }

        /// <summary>The testbench's worker; an own one when none is set.</summary>
        public QueuedBackgroundWorker BackgrWorker
        {
            get => _backgrWorker ?? (_backgrWorker = new QueuedBackgroundWorker());
            set => _backgrWorker = value;
        }
    }
}
