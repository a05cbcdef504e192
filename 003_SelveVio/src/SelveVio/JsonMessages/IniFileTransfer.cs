/*
 * JSON message carrying a named INI file as text in Payload.
 */
using System.Text.Json.Serialization;

namespace SelveVio.JsonMessages
{
  class IniFileTransfer : IJsonObject
  {
    public string Name { get; set; }
    public string Payload { get; set; }
  }
}
