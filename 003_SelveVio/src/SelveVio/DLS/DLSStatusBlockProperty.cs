/*
 * Holds one status block buffer with the outing and lap counters it belongs to, and exposes those
 * counters as the property's data and value. MoveTo rolls the current state into a previous
 * instance before taking new counters, so the pair keeps the last and the current block.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SelveVio.DLS
{
	class DLSStatusBlockProperty : Property
	{
		internal void MoveTo(int outing, int absoluteLap, int userOuting, int userLap, DLSStatusBlockProperty previous)
		{
			// The copy needs both buffers, with previous's at least as long; if either is missing
			// only the counters move.
			if ((this.StatusBlock != null) && (previous.StatusBlock != null))
				this.StatusBlock.CopyTo(previous.StatusBlock, 0);
			previous.Outing = this.Outing;
			previous.AbsoluteLap = this.AbsoluteLap;
			previous.UserLap = this.UserLap;
			previous.UserOuting = this.UserOuting;
			previous.EndOfLapTimeStamp = this.EndOfLapTimeStamp;
			this.Outing = outing;
			this.UserOuting = userOuting;
			this.AbsoluteLap = absoluteLap;
			this.UserLap = userLap;
			// Cleared because the timestamp belongs to the lap just handed to previous.
			this.EndOfLapTimeStamp = null;
		}

		internal int Outing { get; set; }

		internal int AbsoluteLap { get; set; }

		internal int UserOuting { get; set; }

		internal int UserLap { get; set; }

		internal uint? EndOfLapTimeStamp { get; set; }

		internal byte[] StatusBlock { get; set; }

		public string Name { get; internal set; }

		public string Unit
		{
			get { return string.Empty; }
		}

		public PropertyType PropertyType
		{
			get { return SelveVio.PropertyType.Lap; }
		}

		public DataType DataType
		{
			get { return SelveVio.DataType.Int | SelveVio.DataType.Dimension2 | SelveVio.DataType.Size16; }
		}

		public bool HasChildren
		{
			get { return ((this.Children != null) && (this.Children.Length > 0)); }
		}

		public Property[] Children { get; internal set; }

		public byte[] Data
		{
			get
			{
				byte[] Result = new byte[8];

				BitConverter.GetBytes(Outing).CopyTo(Result, 0);
				BitConverter.GetBytes(AbsoluteLap).CopyTo(Result, 2);
				return Result;
			}
		}

		public object Value
		{
			get
			{
				// Order is outing, absolute lap, user outing, user lap.
				return new int[] { Outing, AbsoluteLap, UserOuting, UserLap };
			}
		}
	}
}
