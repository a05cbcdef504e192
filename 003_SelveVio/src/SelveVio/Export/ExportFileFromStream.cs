/*
 * Writes a cut of a live car stream to a .bmsbin file. A caller first picks a range, either by lap
 * through the SetRangeTo methods or directly through SetRange. SetRange takes begin and end sample
 * indexes per PID block and also sets the lap, outing, fragment and recording time. FilePath then
 * resolves from an explicit path or from the placeholder template. Export builds channels from the
 * stream's serialized DCP configuration, copies each channel's samples within its PID block's
 * range into a temporary file, and moves that file into place. The instance releases its stream
 * after one Export, whatever the outcome.
 */
using Ixdalin.DFA;
using Ixdalin.DFA.DarabFileWriter;
using Ixdalin.Types.DCP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelveVio.Export
{
    internal class ExportFileFromStream : IExportFile
    {
        /// <summary>
        /// An explicit path set through FilePath; when it is null or empty, the template is used
        /// instead.
        /// </summary>
        private string _FilePath;

        // Stream locker for safe access to the car stream

        private SingleLock<WdsCarStream> StreamLocker = new SingleLock<WdsCarStream>();
        ICarStream IExportFile.CarStream => CarStream;

        // Cut range (complete stream from to, if outing, lap and fragment is default)
        public Dictionary<uint, SampleRange> SampleRanges { get; set; }
        // Export file path (from template like c:/ exports/ job678/ [car]_[recdate] _[rectime].bmsbin)

        public string FilePathTemplate { get; set; } = AppSettings.Default.Export.DefaultTemplate;
        // recording time

        public DateTime RecordingTimeUtc { get; set; } = DateTime.MinValue;
        // Number of current lap

        public int LapNr { get; set; } = -1;
        // Number of current outing

        public int OutingNr { get; set; } = -1;
        // Fragment no in case the file is splitted

        public int FragmentNo { get; set; } = 1;

        public WdsCarStream CarStream
        {
            get => this.StreamLocker.Item;
            private set => StreamLocker.Attach(value);
        }

        public string FilePath
        {
            get
            {
                // If the user has set a specific file path the template is overridden
                if (!string.IsNullOrEmpty(_FilePath)) return _FilePath;

                // Get full destination file and directory path with placeholders replaced by values
                return GetDestFilePathFromTemplate();
            }
            set => _FilePath = value;
        }

        public DateTime RecordingTimeLocal => RecordingTimeUtc.ToLocalTime();

        public ExportFileFromStream(WdsCarStream carStream)
        {
            CarStream = carStream;
        }

       internal ExportFileFromStream() { }

        /// <summary>
        /// Replaces every [keyword] or [keywordDigits] tag, ignoring case, with the value. Digits
        /// set a minimum width, padded with zeros when they start with 0 and with spaces otherwise.
        /// With value 7, [lap03] gives 007, [lap3] gives two spaces and 7, and [lap] gives 7. A
        /// negative value keeps its sign, so an unset -1 gives -1, or 0-1 with [lap03].
        /// </summary>
        private string Replace(string text, string keyword, int value)
        {
            Regex keywordRegEx = new Regex($@"\[{keyword}(?<digits>\d*)\]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match match = keywordRegEx.Match(text);
            while (match.Success)
            {
                string replaceValue = value.ToString();
                try
                {
                    if (match.Groups.Count == 2)
                    {
                        string digits = match.Groups["digits"].Value;
                        if (!string.IsNullOrWhiteSpace(digits))
                        {
                            int digitCnt = int.Parse(digits);
                            char padding = digits.StartsWith("0") ? '0' : ' ';
                            replaceValue = replaceValue.PadLeft(digitCnt, padding);
                        }
                    }
                }
                catch { }
                // The rebuilt text is searched again from the start. The loop ends because each
                // pass removes one tag and a number never contains brackets.
                text = text.Remove(match.Index, match.Length).Insert(match.Index, replaceValue);
                match = keywordRegEx.Match(text);
            }
            return text;
        }

        /// <summary>
        /// Returns empty without a template or a stream. Fixed tags are filled first, then the
        /// numeric ones, then the .bmsbin extension, and only then the [n] search, so the existence
        /// check sees the final file name.
        /// </summary>
        private string GetDestFilePathFromTemplate()
        {
            var path = FilePathTemplate;
            if (path.IsEmpty()) return string.Empty;
            if (CarStream == null) return string.Empty;

            // Replace placeholders with current values
            path = path.Replace("[Car]", CarStream.Name, StringComparison.InvariantCultureIgnoreCase);
            // Date and time come from the local recording time, with hyphens instead of colons in
            // the time part.
            path = path.Replace("[RecDate]", $"{RecordingTimeLocal:yyyy-MM-dd}", StringComparison.InvariantCultureIgnoreCase);
            path = path.Replace("[RecTime]", $"{RecordingTimeLocal:HH-mm-ss}", StringComparison.InvariantCultureIgnoreCase);
            path = Replace(path, "lap", LapNr);
            path = Replace(path, "outing", OutingNr);
            path = Replace(path, "fragment", FragmentNo);

            if (!path.EndsWith(".bmsbin", StringComparison.InvariantCultureIgnoreCase)) path += ".bmsbin";

            // Replace [n] with the first number that gives a not yet existing file
            if (path.Contains("[n]", StringComparison.InvariantCultureIgnoreCase))
            {
                // Tries n = 1, 2 and so on until no file exists. With A1_1.bmsbin present, A1_[n]
                // resolves to A1_2.bmsbin.
                var n = 1;
                while (true)
                {
                    // Create next file name
                    var nextFileName = Replace(path, "n", n);
                    if (!File.Exists(nextFileName))
                    {
                        path = nextFileName;
                        break;
                    }
                    n++;
                }
            }

            return path;
        }

        /// <summary>
        /// Set the cut range to the whole record.
        /// </summary>
        public void SetRangeToAll()
        {
            // Without laps nothing is recorded: the range stays unset and Export returns the
            // failure. The same applies to the other SetRangeTo methods.
            tLapData beginLap = CarStream.Laps.FirstOrDefault();
            SetRange(beginLap, null);
        }

        /// <summary>
        /// Set the cut range to the current lap.
        /// </summary>
        public void SetRangeToCurrentLap()
        {
            // The current lap runs from the last lap's begin to the stream's current end.
            tLapData currentLap = CarStream.Laps.LastOrDefault();
            SetRange(currentLap, null);
        }

        /// <summary>
        /// Set the cut range to the last complete lap - or if no one exists - to the current lap.
        /// </summary>
        public void SetRangeToPreviousLap()
        {
            int lapCnt = CarStream.Laps.Count;
            // With three laps, the range runs from lap index 1 to the begin of lap index 2. With
            // fewer than two laps it falls back to the current lap.
            if (lapCnt < 2)
            {
                tLapData lastLap = CarStream.Laps.LastOrDefault();
                SetRange(lastLap, null);
                return;
            }
            var currentLap = CarStream.Laps[lapCnt-2];
            var nextLap = CarStream.Laps[lapCnt-1];

            SetRange(currentLap, nextLap);
        }

        /// <summary>
        /// Set the cut range to the given <paramref name="lap"/> segment.
        /// </summary>
        /// <param name="lap"></param>
        public void SetRangeToLap(tLapData lap)
        {
            // Finds the lap after the given one: skip up to it, take it and its successor, then
            // drop it. For the last lap, or a lap not in the list, the result is null and the
            // range runs to the current end.
            var nextLap = CarStream.Laps.SkipWhile(l => l != lap)
                .Take(2).Skip(1).FirstOrDefault();
            SetRange(lap, nextLap);
        }

        private void SetRange(tLapData fromLap, tLapData toLap)
        {
            // A null start leaves SampleRanges and the numbers untouched. Lap-based ranges always
            // reset the fragment to 1.
            if (fromLap == null) return;
            Dictionary<uint, SampleIndexType> pidBlockSamplesEnd = toLap?.PidBlockSampleBegin;
            SetRange(fromLap.BeginOfRecordingUtc, (int)fromLap.OutingNo, (int)fromLap.LapNo, 1,
                fromLap.PidBlockSampleBegin, ref pidBlockSamplesEnd);
        }

        void IExportFile.SetRange(DateTime beginOfRecordingUtc, int outingNo, int lapNo, int fragmentNo, Dictionary<uint, SampleIndexType> pidBlockSamplesBegin, ref Dictionary<uint, SampleIndexType> pidBlockSamplesEndRef)
        {
            SetRange(beginOfRecordingUtc, outingNo, lapNo, fragmentNo, pidBlockSamplesBegin, ref pidBlockSamplesEndRef);
        }

            internal void SetRange(DateTime beginOfRecordingUtc, int outingNo, int lapNo, int fragmentNo, Dictionary<uint, SampleIndexType> pidBlockSamplesBegin, ref Dictionary<uint, SampleIndexType> pidBlockSamplesEndRef)
        {
            // A null end map is filled from the stream's current samples and passed back through
            // ref, so the caller sees which end was used.
            if(pidBlockSamplesEndRef == null)
            {
                pidBlockSamplesEndRef = CarStream.GetCurrentPidBlockSamples();
            }
            var pidBlockSamplesEnd = pidBlockSamplesEndRef;
            // Each PID block in the begin map must also be in the end map, or the indexer throws.
            // Blocks found only in the end map are dropped.
            SampleRanges = pidBlockSamplesBegin.ToDictionary(p => p.Key, p => new SampleRange(p.Value, pidBlockSamplesEnd[p.Key]));
            // A value of 65535 in any of these numbers keeps the previous value.
            if (lapNo != 65535) LapNr = lapNo;
            if (outingNo != 65535) OutingNr = outingNo;
            if (fragmentNo != 65535) FragmentNo = fragmentNo;
            RecordingTimeUtc = beginOfRecordingUtc;
        }

        public ExportResult Export()
        {
            ExportResult result = new ExportResult();
            string tmpFilePath = string.Empty;
            Logging.Write($"{CarStream.Name} - File export started'", ConsoleColor.Green);

            try
            {
                // Without a range nothing is written, and the failure is returned in the result.
                if (SampleRanges == null) throw new InvalidOperationException("Nothing recorded to export");
                // FilePath is read only once, so any [n] search runs here. The temporary file sits
                // beside the target with .tmp appended.
                result.FilePath = FilePath;
                tmpFilePath = result.FilePath + ".tmp";

                // Create destination bmsbin file
                using (DarabFileWriterV2 dfw = new DarabFileWriterV2())
                {
                    dfw.Initialize();
                    if (CarStream.Protection.Enabled)
                    {
                        dfw.SetProtection(CarStream.Protection.Hint, CarStream.Protection.Password);
                    }

                    // The defaults of -1 and MinValue mean unset, so the writer's own preface
                    // values stay.
                    if (RecordingTimeUtc !=DateTime.MinValue) dfw.Preface.RealTime = RecordingTimeLocal;
                    if (LapNr != -1)
                    {
                        dfw.Preface.LapNr = (uint)LapNr;
                        dfw.Preface.UserLapNr = (uint)LapNr;
                    }
                    if (OutingNr != -1)
                    {
                        dfw.Preface.OutingNr = (uint)OutingNr;
                        dfw.Preface.UserOutingNr = (uint)OutingNr;
                    }
                    dfw.Preface.FragmentNr = (uint)FragmentNo;
                    dfw.Preface.MemoryVersion = CarStream.MemoryVersion;

                    // Map of definitions to their destination channels
                    // The definition objects from the stream will be moved to the export file channels, that's why the definitions from the export file are overridden.
                    Dictionary<Ixdalin.Types.DCP.sChannelDefinition, IWdsChannel> chnls = new Dictionary<Ixdalin.Types.DCP.sChannelDefinition, IWdsChannel>();

                    // Create channels
                    using (MemoryStream ms = new MemoryStream(CarStream.GetSerializedDcpConfig(), false))
                    {
                        dfw.Dcp.Deserialize(ms);
                        // Each definition maps to the stream channel with the same unique name,
                        // and a missing name throws and fails the export. Without a data source, a
                        // unique name such as Speed\CAN is split at its last backslash into name
                        // Speed and data source CAN.
                        foreach (Ixdalin.Types.DCP.sChannelDefinition chnlDef in dfw.Dcp.Channels)
                        {
                            // Assign previously loaded channel to definition
                            string uniqueName = chnlDef.UniqueName;
                            chnls.Add(chnlDef, CarStream.Channels[uniqueName]);
                            if (string.IsNullOrEmpty(chnlDef.DataSource))
                            {
                                var bslash = uniqueName.LastIndexOf('\\');
                                if (bslash != -1)
                                {
                                    chnlDef.Name = uniqueName.Substring(0, bslash);
                                    chnlDef.DataSource = uniqueName.Substring(bslash + 1);
                                }
                            }
                        }
                        dfw.InitializeFromDcp();
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(result.FilePath));
                    dfw.Create(tmpFilePath);

                    foreach (DarabFileWriterChannel dstChannel in dfw.Channels.Values)
                    {
                        // The destination channel keeps the same definition object used as a key
                        // above, so this lookup finds its source. The sample range is picked by
                        // the channel's recording PID block.
                        IWdsChannel srcChannel = chnls[dstChannel.Definition];
                        var sampleRange = SampleRanges[dstChannel.Definition.RecordingPidBlockNr];

                        // Write raw record values directly if the bit count of the raw record matches the target bit count
                        if (dstChannel.BitCount == dstChannel.RawBitCount)
                        {
                            // Copy bytes directly
                            srcChannel.CopyDataTo(sampleRange.Begin, sampleRange.End,
                                (_sampleBegin, _sampleCount, _sampleData) =>
                                {
                                    // Clipped to the overlap with the range as below, in whole bytes.
                                    var start = Math.Max((int)(sampleRange.Begin - (int)_sampleBegin), 0);
                                    // For a range of 100 to 120 and a chunk that starts at 90 with
                                    // 50 samples, start is 10 and end is 30. At 16 bits that
                                    // appends bytes 20 up to 60.
                                    var end = Math.Min((int)(sampleRange.End - (int)_sampleBegin), (int)_sampleCount);
                                    if (start < end)
                                        dstChannel.AppendBytes(_sampleData[(int)(start * dstChannel.BitCount / 8)..(int)((end * dstChannel.BitCount + 7) / 8)]);
                                });
                        }
                        else
                        {
                            // Convert data to other bit count
                            srcChannel.CopyDataTo(sampleRange.Begin, sampleRange.End,
                                (_sampleBegin, _sampleCount, _sampleData) =>
                                {
                                    // Every sample in the chunk is first converted to the
                                    // destination bit count; only the clipped range is then
                                    // appended, one raw value at a time.
                                    DataArray dataArray = DataArray.Create(_sampleCount, dstChannel.Definition.DataType, dstChannel.BitCount);
                                    dataArray.CopyFrom(0, _sampleData);
                                    var start = Math.Max((int)(sampleRange.Begin - (int)_sampleBegin), 0);
                                    var end = Math.Min((int)(sampleRange.End - (int)_sampleBegin), (int)_sampleCount);
                                    for (int sampleIndex = start; sampleIndex < end; sampleIndex++)
                                    {
                                        dstChannel.AppendRawData(dataArray.GetRawData((SampleIndexRO)sampleIndex));
                                    }
                                });
                        }
                    }

                    // The writer is closed before the move, and the move overwrites any existing
                    // target. A failure before this point leaves an earlier file at that path
                    // untouched.
                    dfw.Close();
                    File.Move(tmpFilePath, result.FilePath, true);
                    Logging.Write($"{CarStream.Name} - File export (Success): '" + result.FilePath + "'", ConsoleColor.Green);
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                Logging.Write($"{CarStream.Name} - File export (Failed): '" + result.FilePath + "'", ConsoleColor.Red);
                Logging.Write("  ", ex);

                // tmpFilePath is only set once a range exists and the path has resolved, so an
                // early failure deletes nothing. Errors while deleting are ignored.
                if (!tmpFilePath.IsEmpty())
                {
                    try
                    {
                        File.Delete(tmpFilePath);
                    }
                    catch { }
                }
                result.Success = false;
                result.Exception = ex;
            }
            // Free instance
            CarStream = null;
            return result;
        }

    }
}
