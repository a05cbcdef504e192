using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace SelveVio.Telemetry
{
    /// <summary>
    /// Common part of the FM40 data sources: the analyzer the received bytes go to, its events and the rates.
    /// </summary>
    public abstract class DataSourceImpl<T> : TraceableObject, IDataSource where T : DataSourceImpl<T>, new()
    {
        private protected IDataSourceOwner Car { get; private set; }
        private protected IStreamAnalyzer analyzer;
        private protected IStreamAnalyzer Analyzer => analyzer;
        private protected int BytesReceived;
        private int PacketsReceived, LastBytesReceived, LastPacketsReceived;
        private DateTime StatisticsTimeUtc = DateTime.UtcNow;

        public event EventHandler Restart;
        private EventHandler<DataReceivedEventArgs> DataReceived;
        event EventHandler<DataReceivedEventArgs> IDataSource.DataReceived { add => DataReceived += value; remove => DataReceived -= value; }

        [XmlIgnore] public int BytesPerSecond { get; private set; }
        [XmlIgnore] public int PacketsPerSecond { get; private set; }
        [XmlIgnore] public int TotalBytesReceived => BytesReceived;
        [XmlIgnore] public bool IsStarted { get; private set; }

        private protected abstract void OnStart();
        private protected abstract Task OnStop();

        protected virtual void CopyFrom(T src) => base.CopyFrom(src);
        /// <summary>
        /// A source of another type throws InvalidCastException.
        /// </summary>
        void IDataSource.CopyFrom(IDataSource srcDataSource) => CopyFrom((T)srcDataSource);

        object ICloneable.Clone() => Clone();
        public T Clone()
        {
            var clone = new T();
            clone.CopyFrom((T)this);
            return clone;
        }

        private protected void OnRestart() => Restart?.Invoke(this, EventArgs.Empty);

        void IDataSource.Start(IDataSourceOwner carImpl)
        {
            // Starting a started source does nothing, keeping its owner and analyzer.
            if (IsStarted)
                return;
            Car = carImpl;
            analyzer = carImpl.CreateStreamAnalyzer(this);
            // Only a StreamAnalyzer forwards blocks and restarts, so PacketsReceived counts only
            // its blocks. The handlers go to the new analyzer each start, and that analyzer is
            // disposed on stop.
            if (analyzer is StreamAnalyzer streamAnalyzer)
            {
                streamAnalyzer.DataReceived += (s, e) =>
                {
                    Interlocked.Increment(ref PacketsReceived);
                    DataReceived?.Invoke(this, e);
                };
                streamAnalyzer.Restart += (s, e) => OnRestart();
            }
            try
            {
                OnStart();
                // Set only after OnStart succeeds. On failure the analyzer is disposed and the
                // source stays stopped, so Start can be tried again.
                IsStarted = true;
            }
            catch (Exception ex)
            {
                Logging.Write($"{Car.Name}: cannot start data source {GetType().Name}", ex, false);
                analyzer?.Dispose();
                analyzer = null;
            }
        }

        async Task IDataSource.Stop()
        {
            if (!IsStarted)
                return;
            // Cleared before awaiting, so a second Stop returns at once.
            IsStarted = false;
            await OnStop().ConfigureAwait(false);
            analyzer?.Dispose();
            analyzer = null;
        }

        void IDataSource.UpdateStatistics()
        {
            var nowUtc = DateTime.UtcNow;
            var seconds = nowUtc.Subtract(StatisticsTimeUtc).TotalSeconds;
            if (seconds < 1)
                return;
            // The rates come from the growth of the running totals since the last update, e.g.
            // 3000 more bytes over 1.5 s give 2000 bytes per second.
            int bytes = BytesReceived, packets = PacketsReceived;
            BytesPerSecond = (int)Math.Round((bytes - LastBytesReceived) / seconds);
            PacketsPerSecond = (int)Math.Round((packets - LastPacketsReceived) / seconds);
            LastBytesReceived = bytes;
            LastPacketsReceived = packets;
            StatisticsTimeUtc = nowUtc;
        }
    }
}
