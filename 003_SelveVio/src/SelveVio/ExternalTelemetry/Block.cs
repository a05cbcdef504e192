/*
 * Adds per-block timestamps of the last two records and the wall-clock arrival time of the last
 * one.
 */
using System;
using SelveVio.Telemetry;

namespace SelveVio.ExternalTelemetry;

internal class Block : WdsFM40Block
{
	internal uint LastRecordTimestamp;

	internal uint PrevRecordTimestamp;

	internal DateTime LastRecordDateTime = DateTime.MinValue;
}
