/*
 * JSON message pairing a Name with a raw byte array Payload.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveVio.JsonMessages
{
  class TelemetryStreamingData : IJsonObject
  {
    public string Name { get; set; }

    public byte[] Payload { get; set; }
  }
}
