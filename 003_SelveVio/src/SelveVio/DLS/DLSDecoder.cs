/*
 * Routes raw DLS data from a source to per-stream DLSStream objects and measures the incoming data
 * rate. Each chunk, block and chunk-processed callback looks up or creates the stream keyed by the
 * source's current stream and DCP identifiers, marks it current, stamps its receive time and
 * forwards the call. OnStart resets rate tracking and starts a 100 ms timer that folds byte counts
 * into a ten-slot ring, plus a 5 s timer that disposes streams idle longer than _StreamTimeout.
 * OnStop disposes both timers and clears the active stream. DCP configurations are written and
 * read as files whose names come from the subclass.
 */
using System;
using System.IO;
using System.Threading;
using Ixdalin.Types.DLS;

namespace SelveVio.DLS
{
	#region DLSDecoder
	/// <summary>
	/// Decodes DLS data into various kinds of <see cref="Stream" />.
	/// </summary>
	public abstract class DLSDecoder : Decoder, IRawDataSink
	{
		#region Timers
		/// <summary>
		/// Guards CurrentByteCount and TotalBytesReceived between BytesReceived and the rate timer,
		/// so bytes counted while a slot closes are not lost.
		/// </summary>
		private object Timer100msSyncObject = new object();
		private Timer Timer5000ms;
		private Timer Timer100ms;
		/// <summary>
		/// Determines the approximate time span after which the stream instance will be disposed if it did not receive data any more.
		/// </summary>
		/// <remarks>
		/// Set to <see cref="TimeSpan.Zero"/> to disable this feature.
		/// </remarks>
		protected TimeSpan _StreamTimeout = new TimeSpan(0, 0, 15);
		// Internal Iterator for Datarate
		private int CurrentIndex = 0;
		/// <summary>
		/// Ten slots of about 100 ms each, so the rate covers roughly the last second.
		/// DataRateByteCount and DataRateTimeSpan hold running sums over all slots.
		/// </summary>
		private DataRateSample[] DataRateSamples;
		private long DataRateByteCount;
		private TimeSpan DataRateTimeSpan;
		// Internal properties
		private long CurrentByteCount;
		private DateTime CurrentStartTimeUtc;
		#endregion Timers

		#region Properties
		internal abstract IRawDataSource RawDataSource { get; }
		#endregion Properties
		#region Functions

		protected DLSDecoder()
		{
			CurrentStartTimeUtc = DateTime.UtcNow;
			CurrentIndex = 0;
		}

		private protected override bool OnStart()
		{
			// Init Timer
			CurrentStartTimeUtc = DateTime.UtcNow;
			CurrentIndex = 0;
			DataRateByteCount = 0;
			DataRateTimeSpan = TimeSpan.Zero;
			DataRateSamples = new DataRateSample[10];

			// Timers are created only when absent, so a repeated start keeps the running ones.
			if (Timer5000ms is null)
				Timer5000ms = new Timer(OnTimer5000ms, null, 5000, 5000);
			if (Timer100ms is null)
				Timer100ms = new Timer(OnTimer100ms, null, 100, 100);
			return true;
		}

		private protected override void OnStop()
		{
			if (Timer100ms is not null)
			{
				Timer100ms.Dispose();
				Timer100ms = null;
			}
			if (Timer5000ms is not null)
			{
				Timer5000ms.Dispose();
				Timer5000ms = null;
			}

			// Delete Active Stream from Stream List
			SetActiveStream(null);
			DataRateByteCount = 0;
			CurrentDatarate = 0;

			base.OnStop();

			if (LoggingStarted)
			{
				Logging.Stop();
				LoggingStarted = false;
			}
		}
		#endregion Functions

		#region Timer Callbacks
		/// <summary>
		/// Periodic cleanup task
		/// </summary>
		private void OnTimer5000ms(object state)
		{
			try
			{
				Thread.CurrentThread.Name = "Timer5000ms";
				DisposeDeadStreams();
			}
			catch (Exception e)
			{
				Logging.Write(e);
				throw;
			}
		} // OnTimer5000ms

		internal void SaveDcpConfig(ulong dcpIdent, Span<byte> dcpConfigData)
		{
			// An identifier of 0 or empty data writes nothing.
			if (dcpIdent == 0 || dcpConfigData.Length == 0)
				return;
			string filename = GetDcpFilename(dcpIdent);
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(filename));
				// FileMode.Create overwrites an existing file; any error is logged and not passed
				// on.
				using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
				{
					stream.Write(dcpConfigData);
				}
			}
			catch (Exception e)
			{
				Logging.Write("Couldn't write DCP config file '" + filename + "'", e);
			}
		} // SaveDcpConfig

		private protected override void AfterActiveStreamChanged(DecodedStream prevStream)
		{
			// With the timeout disabled no sweep ever runs, so a stream is disposed as soon as it
			// stops being the active one.
			if (_StreamTimeout == TimeSpan.Zero && prevStream is not null)
				DisposeStream(prevStream);
		}

		private void DisposeDeadStreams()
		{
			if (_StreamTimeout == TimeSpan.Zero) // Disabled
				return;

			lock (Streams)
			{
				// Values are copied first because DisposeStream removes entries, which would break
				// a live enumeration. The lock inside DisposeStream re-enters the same monitor.
				DecodedStream[] streamRefs = new DecodedStream[Streams.Count];
				Streams.Values.CopyTo(streamRefs, 0);
				foreach (DecodedStream stream in streamRefs)
				{
					// Example: with the default 15 s timeout, a stream last fed 16 s ago is
					// disposed.
					if (DateTime.UtcNow - stream.LastReceiveTimeUtc >= _StreamTimeout)
						DisposeStream(stream);
				}
			}
		} // DisposeDeadStreams

		private void DisposeStream(DecodedStream stream)
		{
			lock (Streams)
			{
				stream.Dispose();
				if (CurrentStream == stream)
					CurrentStream = null;
				if (ActiveStream == stream)
					SetActiveStream(null);
				// The key is rebuilt from the stream's own identifiers, matching how GetStream
				// stores it.
				Streams.Remove(new StreamID() { StreamIdent = stream.Ident, DCPIdent = stream.DcpIdent });
			}
		} // DisposeStream

		/// <summary>
		/// Periodic task to update DataRate every 100ms
		/// </summary>
		private void OnTimer100ms(object state)
		{
			try
			{
				Thread.CurrentThread.Name = "Timer100ms";
				lock (Timer100msSyncObject)
				{
					if (DataRateSamples is not null)
					{
						// The oldest slot's totals leave the sums before the new 100 ms
						// measurement replaces them, so both sums always match the ring's
						// contents.
						DataRateByteCount -= DataRateSamples[CurrentIndex].Bytes;
						DataRateTimeSpan -= DataRateSamples[CurrentIndex].TimeSpan;
						DataRateSamples[CurrentIndex].Bytes = CurrentByteCount;
						DataRateSamples[CurrentIndex].TimeSpan = DateTime.UtcNow.Subtract(CurrentStartTimeUtc);
						DataRateByteCount += DataRateSamples[CurrentIndex].Bytes;
						DataRateTimeSpan += DataRateSamples[CurrentIndex].TimeSpan;
						CurrentIndex++;
						if (CurrentIndex >= DataRateSamples.Length)
							CurrentIndex = 0;
						CurrentByteCount = 0;
						CurrentStartTimeUtc = DateTime.UtcNow;
					}
					if (DataRateTimeSpan.TotalSeconds > 0)
					{
						// Bytes per second over the whole ring: ten slots of 5000 bytes each,
						// spanning 1.0 s, give 50000.
						CurrentDatarate = (int)(DataRateByteCount / DataRateTimeSpan.TotalSeconds);
					}
					else
					{
						CurrentDatarate = 0;
					}
				}
			}
			catch (Exception e)
			{
				Logging.Write(e);
				throw;
			}
		} // OnTimer100ms
		#endregion Timer Callbacks

		#region IInternalDataSink
		/// <summary>
		/// Called for every chunk and block, so a stream's LastReceiveTimeUtc stays fresh while
		/// data keeps arriving.
		/// </summary>
		protected virtual DecodedStream GetStream(uint streamIdent, ulong dcpIdent)
		{
			DecodedStream stream = null;
			try
			{
				// Lookup stream in list of streams
				lock (Streams)
				{
					StreamID id = new StreamID() { StreamIdent = streamIdent, DCPIdent = dcpIdent };
					if (!Streams.TryGetValue(id, out stream))
					{
						// The first data for an unknown identifier pair creates and registers a
						// stream.
						stream = new DLSStream(this, streamIdent, dcpIdent);
						Streams.Add(id, stream);
					}

					// Remember used stream for per-chunk operations
					CurrentStream = stream;

					// Update last received time for stream timeout feature
					stream.LastReceiveTimeUtc = DateTime.UtcNow;
				}
			}
			catch (Exception e)
			{
				Logging.Write(e);
				throw;
			}
			return stream;
		} // GetStream

		#region IRawDataSink
		/// <summary>
		/// TotalBytesReceived keeps growing, while CurrentByteCount is drained by the rate timer
		/// every 100 ms.
		/// </summary>
		void IRawDataSink.BytesReceived(int bytes)
		{
			lock (Timer100msSyncObject)
			{
				TotalBytesReceived += bytes;
				CurrentByteCount += bytes;
			}
		} // BytesReceived

		void IRawDataSink.ChunkReceived(Span<byte> data)
		{
			(GetStream(RawDataSource.CurrentStreamIdent, RawDataSource.CurrentDCPIdent) as IRawDataSink).ChunkReceived(data);
		} // ChunkReceived

		void IRawDataSink.BlockReceived(Span<byte> data)
		{
			try
			{
				(GetStream(RawDataSource.CurrentStreamIdent, RawDataSource.CurrentDCPIdent) as IRawDataSink).BlockReceived(data);
			}
			catch (Exception e)
			{
				Logging.Write(e);
				throw;
			}
		} // BlockReceived

		void IRawDataSink.ChunkProcessed(bool packetLost)
		{
			try
			{
				ChunkProcessed(packetLost);
			}
			catch (Exception e)
			{
				Logging.Write(e);
				throw;
			}
		} // ChunkProcessed

		/// <summary>
		/// Subclasses may override this; the base forwards to the stream for the source's current
		/// identifiers.
		/// </summary>
		internal virtual void ChunkProcessed(bool packetLost)
		{
			(GetStream(RawDataSource.CurrentStreamIdent, RawDataSource.CurrentDCPIdent) as IRawDataSink).ChunkProcessed(packetLost);
		} // ChunkProcessed
		#endregion IRawDataSink
		#endregion IInternalDataSink

		/// <summary>
		/// Returns the filename of a DCP configuration associated with <paramref name="dcpIdent"/>
		/// </summary>
		/// <param name="dcpIdent">DCP identifier</param>
		/// <returns>Filename of a DCP configuration</returns>
		internal abstract string GetDcpFilename(ulong dcpIdent);

		internal virtual byte[] GetDcpConfig(ulong dcpIdent)
		{
			// Default: Retrieve from filesystem
			return File.ReadAllBytes(GetDcpFilename(dcpIdent));
		} // GetDcpConfig

		/// <summary>
		/// Kept as structs in an array, so the timer updates slot fields in place through the
		/// index.
		/// </summary>
		struct DataRateSample
		{
			internal long Bytes;
			internal TimeSpan TimeSpan;
		}
	}
	#endregion DLSDecoder
}
