/*
 * Ushort car message codes with aliases: ping equals KeepAlive, start and connect share 2, and
 * stop and disconnect share 3.
 */
#nullable disable
namespace SelveVio
{
  internal enum eCarMsg : ushort
  {
    Subscribe = 0,
    RecordingStart = 2,
    RecordingStopped = 3,
    SignatureAccepted = 5,
    SignatureRejected = 6,
    KeepAlive = 7,
    EnableCompression = 8,
    WDS_CARMSG_PING = KeepAlive,
    StreamStart = RecordingStart,
    eCarMsgConnect = RecordingStart,
    StreamStop = RecordingStopped,
    eCarMsgDisconnect = RecordingStopped,
  }
}
