/*
 * Builds a DcpConfig with blocks, channels, value tables and the settings channels from a DCP INI,
 * given either as bytes or as a file named after the identity bytes. The constructor only picks
 * the source; Load must be called next. Load caches the raw bytes, parses them, then reads the
 * blocks (required), the channels, and the settings, and finally numbers the channels from
 * Channels.Base. Each section name ends with the DCP version as two upper-case hex digits, so
 * version 5 reads "Blocks.05", "Channels.05" and "Settings.05".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ixdalin.Tools;
using Ixdalin.Types.DCP;

namespace SelveVio.Telemetry
{
	internal partial class DcpIniReader
	{
		/// <summary>
		/// Needs at least three bytes: [0] and [1] build the file name, and [2] is the DCP version.
		/// </summary>
		internal readonly byte[] DcpIdent;
		private readonly string IniFolder;
		private IniFile IniFile;
		private readonly byte DcpVersion;

		/// <summary>
		/// Each match is one comma-separated field: an empty field, an unquoted value up to the
		/// next comma, or a double-quoted value. The named group arg is Groups[1] in
		/// ParseChannelDefinition, and IgnorePatternWhitespace drops the line break inside the
		/// pattern.
		/// </summary>
		private static Regex regExArgs = new Regex(
				@"\s*(?:(?:,(?<arg>[^,]{0}))|(?:(?<arg>[^""][^,]*)\s*(?:,|$))|(?:(?<q>"")(?<arg>.*)\k<q>)\s*(?:,|$))
",
				RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

		/// <summary>
		/// Keys are lower case because the lookup lowercases the name first.
		/// </summary>
		private static Dictionary<string, string> DefChannelRawNames = new(
			new[]
			{
				new KeyValuePair<string,string>("xtime", "xtime_org")
			}.ToDictionary(p => p.Key, p => p.Value)
		);

		private string[] DefChannels =
		[
			"xtime=    s, 0,  0, Unsigned, 32, 0x0, 0.0, 0.001, 9.3, 0, 0"
		];

		/// <summary>
		/// Set by ReadSettings; each stays null when its setting or the named channel is missing.
		/// </summary>
		internal sChannelDefinition DistChannel = null;
		internal sChannelDefinition TimeChannel = null;
		internal sChannelDefinition LapNoChannel = null;
		internal sChannelDefinition LapFuelChannel = null;
		internal sChannelDefinition LapTimeChannel = null;

		internal bool HighByteOrder { get; private set; } = false;

		internal readonly DcpConfig DcpConfig = new DcpConfig();

		internal string FilePath => IniFile?.FilePath ?? string.Empty;
		internal byte[] IniFileContent { get; private set; }

		internal DcpIniReader(string iniFolder, byte[] iniFileContent, byte[] dcpIdent)
		{
			IniFolder = iniFolder;
			IniFileContent = iniFileContent;
			DcpIdent = dcpIdent;
			DcpVersion = DcpIdent[2];
			// Bytes that were passed in take precedence, and the IniFile then has no path; with no
			// bytes and no folder, IniFile stays null and Load fails.
			if (IniFileContent.Length > 0)
			{
				IniFile = new IniFile(null);
			}
			else if (IniFolder != null)
			{
				// Identity bytes 0x34, 0x12, 0x05 give "dcp_1234_05.ini", high byte first and in
				// lower-case hex.
				var fullPath = Path.Combine(IniFolder, $"dcp_{DcpIdent[1]:x2}{DcpIdent[0]:x2}_{DcpVersion:x2}.ini");
				IniFile = new IniFile(fullPath);
			}
		}

		internal bool Load(out string errorText)
		{
			errorText = "";
			if (IniFile == null)
			{
				errorText = "IniFile is null";
				return false;
			}
			try
			{
				if (IniFileContent.Length == 0)
				{
					// The file is read only when no bytes were given; a later Load reuses the
					// cached bytes.
					IniFileContent = File.ReadAllBytes(IniFile.FilePath); // cache it here
				}
				using (var ms = new MemoryStream(IniFileContent))
				{
					IniFile.Load(ms);
				}
			}
			catch (Exception ex)
			{
				errorText = $"Error loading DCP-Configuration {IniFile} ({ex.Message})";
				return false;
			}

			// Blocks
			if (!ReadBlocks(out errorText))
			{
				return false;
			}

			// Channels
			ReadChannels();

			// Read ECU-Mandatory parameters
			ReadSettings();

			// Numbering runs after ReadSettings has removed the time channel; with Base 100 the
			// remaining channels get 100, 101 and so on.
			for (var i = 0; i < DcpConfig.Channels.Count; i++)
			{
				DcpConfig.Channels[i].Id = (uint)(DcpConfig.Channels.Base + i);
			}

			return true;
		}

		private bool ReadBlocks(out string errorText)
		{
			errorText = "";
			// Blocks
			var section = IniFile[$"Blocks.{DcpVersion:X2}"];
			if (section == null)
			{
				errorText = $"Section 'Blocks.{DcpVersion:X2}' not found";
				return false;
			}

			// Keys Block0, Block1, … are read until the first one missing, so a gap ends the list;
			// uint.MaxValue stands for a missing key.
			var pidBlockNr = 0u;
			while (true)
			{
				var pidBlockSize = section.GetUInt($"Block{pidBlockNr}", uint.MaxValue);
				if (pidBlockSize == uint.MaxValue)
				{
					break;
				}

				// DCP block ids are one-based; only block 0 is described as high-speed.
				var dcpBlock = new sDCPBlockDefinition()
				{
					DcpBlockId = pidBlockNr + 1,

					Description = (pidBlockNr == 0) ? "HiSpeed Block #1" : $"LoSpeed Block #{pidBlockNr + 1}"
				};

				var pidBlock = new sPIDBlockDefinition()
				{
					PidBlockNr = pidBlockNr,
					DcpBlockId = dcpBlock.Id,
					PidBlockSize = pidBlockSize
				};

				DcpConfig.DCPBlockDefinitions.Add(dcpBlock);
				DcpConfig.PIDBlockDefinitions.Add(pidBlock);
				pidBlockNr++;
			}
			if (DcpConfig.PIDBlockDefinitions.Count == 0)
			{
				errorText = "No block definitions found";
				return false;
			}
			return true;
		}

		/// <summary>
		/// A configured name of a built-in default channel (e.g. xtime) gets that channel's raw name (xtime_org).
		/// </summary>
		private static string ProtectDefChannelNames(string channelName)
			=> channelName != null && DefChannelRawNames.TryGetValue(channelName.ToLowerInvariant(), out var rawName) ? rawName : channelName;

		private void AddDefaultChannels()
		{
		}

		private void ReadChannels()
		{
			var section = IniFile[$"Channels.{DcpVersion:X2}"];
			if (section == null)
			{
				return;
			}

			foreach (var iniEntry in section)
			{
				var protName = ProtectDefChannelNames(iniEntry.Key);
				var channelDef = ParseChannelDefinition(protName, iniEntry.Value);

				// Channel exists ?
				var dcpChannelDef = DcpConfig.Channels.FirstOrDefault(c => string.Compare(c.Name, channelDef.Name, true) == 0);
				if (dcpChannelDef != null)
				{
					dcpChannelDef.BitCount = channelDef.BitCount;
					dcpChannelDef.RecordingPidBlockNr = channelDef.RecordingPidBlockNr;
					dcpChannelDef.RecordingOffset = channelDef.RecordingOffset;
					dcpChannelDef.RecordingMask = channelDef.RecordingMask;
					dcpChannelDef.Offset = channelDef.Offset;
					dcpChannelDef.Gain = channelDef.Gain;
					dcpChannelDef.Format = channelDef.Format;
				}
				else
				{
					DcpConfig.Channels.Add(channelDef);
				}
			}
		}

		private sChannelDefinition ParseChannelDefinition(string channelName, string channelDefinition)
		{
			// Field order: 0 unit, 1 PID block, 2 recording offset, 3 type and flags, 4 bit count,
			// 5 mask, 6 offset, 7 gain (default 1.0), 9 format, 10 and 11 view range, 12 value
			// table. Fields 0, 3 and 9 are indexed directly, so each definition must have at least
			// ten fields.
			var args = regExArgs.Matches(channelDefinition).OfType<Match>().Select(m => m.Groups[1].Value).ToArray();

			var channelDef = new sChannelDefinition()
			{
				Name = channelName,
				Unit = args[0],
				RecordingPidBlockNr = args.ToUInt32(1),
				RecordingOffset = args.ToUInt32(2),
				DataType = DarabDataType.Unsigned,
				BitCount = args.ToUInt32(4),
				RecordingMask = args.ToUInt32(5),
				Offset = args.ToDouble(6),
				Gain = args.ToDouble(7, 1.0),
				ViewMin = args.ToDouble(10),
				ViewMax = args.ToDouble(11),
				Flags = sChannelDefinition.sFlags.None,
			};

			// The words are colon-separated, for example "Signed:ConverselyProportional". Unknown
			// words are ignored, and the last type word wins.
			var flags = args[3].Split(':');
			Array.ForEach(flags, f =>
			{
				switch (f.ToLower())
				{
					case "unsigned":
						channelDef.DataType = DarabDataType.Unsigned;
						break;
					case "signed":
						channelDef.DataType = DarabDataType.Signed;
						break;
					case "float":
						channelDef.DataType = DarabDataType.Float;
						break;
					case "converselyproportional":
						channelDef.Flags |= sChannelDefinition.sFlags.ConverselyProportional;
						break;
				}
			});
			channelDef.VTabId = GetVTab(args.ToString(12));

			// The format is "length.decimals", so "9.3" gives Len 9 and Dec 3; fewer than 8 bits
			// marks the channel digital.
			var formatParts = args[9].Split('.');
			channelDef.Format = new sFormat()
			{
				Base = 10,
				Len = formatParts.ToByte(0, 9),
				Dec = formatParts.ToByte(1, 0),
				Style = (channelDef.BitCount < 8) ? SignalKind.Digital : SignalKind.Analoge,
			};
			return channelDef;
		}

		/// <summary>
		/// Returns 0 for no table. A table already read is reused by case-insensitive name;
		/// otherwise the section with that name is read, and its id is the count plus 1, so ids
		/// start at 1.
		/// </summary>
		private uint GetVTab(string vTabName)
		{
			if (vTabName.IsEmpty())
			{
				return 0;
			}

			var vTab = DcpConfig.VTabs.FirstOrDefault(o => string.Compare(o.Name, vTabName, true) == 0);
			if (vTab != null)
			{
				return vTab.Id;
			}

			var section = IniFile[vTabName];
			if (section == null)
			{
				return 0;
			}

			vTab = new sVTab()
			{
				Version = 1,
				Id = (uint)DcpConfig.VTabs.Count + 1,
				Name = vTabName
			};

			foreach (var iniEntry in section)
			{
				var text = iniEntry.Value;
				var textLen = text.Length;
				// Surrounding double quotes are stripped, so "\"Off\"" becomes Off.
				if ((textLen >= 2) && (text[0] == '"') && (text[textLen - 1] == '"')) text = text.Substring(1, textLen - 2);

				// The comparison is case-sensitive; only the exact key "default" sets the fallback
				// text.
				if (string.Compare(iniEntry.Key, "default") == 0)
				{
					vTab.Default = text;
					continue;
				}

				try
				{
					vTab.ValueTextPair.Add(new sVTabEntry()
					{
						Value = iniEntry.Key.ToDouble(),
						Text = text
					});
				}
				catch
				{
					// Such an entry is skipped, and the rest of the table is still read.
					Logging.Write($"VTab {vTabName}: Value '{iniEntry.Key}' cannot be converted to double.", false);
				}
			}
			DcpConfig.VTabs.Add(vTab);
			return vTab.Id;
		}

		private void ReadSettings()
		{
			// Without this section all settings channels stay null and the byte order stays LSB.
			var section = IniFile[$"Settings.{DcpVersion:X2}"];
			if (section == null)
			{
				return;
			}

			// Channels
			var protName = ProtectDefChannelNames(section["Dist"]);
			DistChannel = DcpConfig.Channels.Find(c => string.Compare(c.Name, protName, true) == 0);

			protName = ProtectDefChannelNames(section["Time"]);
			TimeChannel = DcpConfig.Channels.Find(c => string.Compare(c.Name, protName, true) == 0);
			// The time channel leaves the channel list and stays reachable only through
			// TimeChannel, so Load gives it no Id.
			if (TimeChannel != null)
				DcpConfig.Channels.Remove(TimeChannel);

			protName = ProtectDefChannelNames(section["LapNo"]);
			LapNoChannel = DcpConfig.Channels.Find(c => string.Compare(c.Name, protName, true) == 0);

			protName = ProtectDefChannelNames(section["LapFuel"]);
			LapFuelChannel = DcpConfig.Channels.Find(c => string.Compare(c.Name, protName, true) == 0);

			protName = ProtectDefChannelNames(section["LapTime"]);
			LapTimeChannel = DcpConfig.Channels.Find(c => string.Compare(c.Name, protName, true) == 0);

			// Byte-Order
			HighByteOrder = string.Compare(section.GetString("ByteOrder", "LSB"), "MSB", true) == 0;
		}
	}
}
