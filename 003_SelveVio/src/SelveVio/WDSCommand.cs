/*
 * Ushort command codes carried in the Cmd field of tPacketHeader, running from 0 to 17 with no
 * gaps.
 */
#nullable disable
namespace SelveVio
{
  internal enum WDSCommand : ushort
  {
    WDS_Unknown = 0,
    WDS_ServerInfo = 1,
    WDS_ClientInfo = 2,
    WDS_CarData = 3,
    WDS_Unused1 = 4,
    WDS_DCPInfo = 5,
    WDS_Unused2 = 6,
    WDS_RepeatData = 7,
    WDS_ChannelData_NotSupported = 8,
    WDS_LapData = 9,
    WDS_CarMsg = 10, // 0x000A
    WDS_ChannelDataPage = 11, // 0x000B
    /// <summary>
    /// Encrypted server info and encrypted car data use their own codes, 12 and 13, separate from 1
    /// and 3.
    /// </summary>
    WDS_ServerInfoEncrypted = 12, // 0x000C
    WDS_CarDataEncrypted = 13, // 0x000D
    WDS_ClientInfoV3 = 14, // 0x000E
    WDS_Setupsheet = 15, // 0x000F
    WDS_CarDataCompressed = 16, // 0x0010
    WDS_CarDataCompressedEncrypted = 17, // 0x0011
  }
}
