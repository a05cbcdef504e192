/*
 * Base class for decoders that hold their decoded streams in a dictionary keyed by the pair of
 * stream ident and DCP ident. Subclasses implement OnStart and AfterActiveStreamChanged. OnStop
 * disposes every stream, empties the dictionary and clears the current stream, and Disposing
 * simply delegates to OnStop. SetActiveStream switches the active stream, raises
 * ActiveStreamChanged with the previous stream, then calls the subclass hook. The Streams
 * dictionary also serves as the lock object for the current stream.
 */
namespace SelveVio
{
    using System;
    using System.Collections.Generic;
    using Ixdalin.Tools;
    using System.Security;

    public abstract class Decoder
    {
        private protected struct StreamID
        {
            public uint  StreamIdent;
            public UInt64 DCPIdent;

            public override int GetHashCode()
            {
                // XOR mixes the stream ident with both 32-bit halves of the DCP ident, so keys
                // that differ only in the upper half of the DCP ident still hash differently.
                return (int)StreamIdent ^ (int)DCPIdent ^ (int)(DCPIdent >> 32);
            }

            public override bool Equals(object obj)
            {
                // The direct cast means comparing with anything that is not a StreamID throws
                // InvalidCastException.
                var b = (StreamID)obj;
                return b.StreamIdent == StreamIdent && b.DCPIdent == DCPIdent;
            }
        }

        private protected Dictionary<StreamID, DecodedStream> Streams = new Dictionary<StreamID, DecodedStream>();
        DecodedStream _CurrentStream;

        public event ActiveStreamChangedEventHandler ActiveStreamChanged;

        private protected abstract bool OnStart();
        
        private protected bool LoggingStarted { get; set; }
        
        private protected virtual void OnStop()
        {
            // Each stream is disposed, which writes its statistics, before the dictionary is
            // emptied and the current stream is reset to null.
            foreach (var s in Streams)
            {
                s.Value.Dispose();
            }
            Streams.Clear();
            this.CurrentStream = null;
        }

        private protected virtual void Disposing(bool disposing)
        {
            OnStop();
        }

        internal void SetActiveStream(DecodedStream stream)
        {
            // Reassigning the same stream returns early, so no event and no hook call happen.
            if (stream == this.ActiveStream)
            {
                return;
            }
            try
            {
                DecodedStream prevActiveStream = this.ActiveStream;
                this.ActiveStream = stream;
                ActiveStreamChanged?.Invoke(this, new ActiveStreamChangedEventArgs(prevActiveStream));
                AfterActiveStreamChanged(prevActiveStream);
            }
            catch (Exception ex)
            {
                // At this point the new active stream is already stored. The exception from a
                // handler or from the hook is logged and then rethrown to the caller.
                Logging.Write(ex);
                throw;
            }
        }
        private protected abstract void AfterActiveStreamChanged(DecodedStream prevStream);

        private protected DecodedStream CurrentStream
        {
            get
            {
                lock (Streams)
                {
                    return _CurrentStream;
                }
            }

            set
            {
                // A no-op assignment returns early. Otherwise the change is notified after the
                // lock is released.
                if (_CurrentStream == value)
                    return;
                lock (Streams)
                {
                    _CurrentStream = value;
                }
                RaiseNotify("CurrentState");
            }
        }

        protected int TotalBytesReceived { get; set; }

        protected DecodedStream ActiveStream { get; set; }

        public int CurrentDatarate { get; protected set; }

        internal protected void RaiseNotify(string propertyName)
        {
        }

        internal bool RaisePasswordRequired(string passwordHint, SecureString password)
        {
            return true;
        }

        public string StaticStateDataDescriptorFile { get { return string.Empty; } }
    }
}
