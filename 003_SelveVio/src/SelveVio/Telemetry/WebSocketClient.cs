/*
 * Keeps one shared client per region and token for a telemetry WebSocket service and turns its
 * messages into events. Start resolves the region through the app settings and returns the
 * registered instance, creating it on first use. The connection is created only when the first
 * handler subscribes to MessageReceived. When the last handler leaves, the connection is stopped
 * and the instance is removed from the registry. Each message is deserialized, and telemetry and
 * INI-file messages update CarDictionary; every message and every state change goes to
 * MessageMonitor and then to the subscribers.
 */
using System.Buffers;
using System.Text;
using System.Text.Json.Serialization;

namespace SelveVio.Telemetry
{
  using Ixdalin.Tools;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Collections.ObjectModel;
  using SelveVio.JsonMessages;
  using SelveVio.Settings;
  using System.Text.RegularExpressions;

  public sealed class WebSocketClient
  {
    private const int ReconnectPeriod = 5000;
    /// <summary>
    /// Keyed by region, a dash and the token. The dictionary is also the lock that serialises Start
    /// with subscribing and unsubscribing.
    /// </summary>
    private static Dictionary<string, WebSocketClient> WebSocketClients = new Dictionary<string, WebSocketClient>();

    public static WebSocketClient Start(string region, string token)
    {
      // The key is built from the region returned by SelectRegion, not from the one passed in.
      region = AppSettings.Default.Telemetry.WebSocket.SelectRegion(region);
      string name = region + "-" + token;
      lock (WebSocketClients)
      {
        if (!WebSocketClients.TryGetValue(name, out WebSocketClient result))
        {
          result = new WebSocketClient(region, token);
          WebSocketClients[name] = result;
        }
        return result;
      }
    }

    private WebSocketClient(string region, string token)
    {
      Region = region;
      Token = token;
    }

    public class CarDictionaryEntry
    {
      public DateTime LastSeen { get; set; }
      public string Name { get; set; }
      public byte[] IniFileContent { get; set; } = Array.Empty<byte>();
    }
    /// <summary>
    /// One entry per car name seen in telemetry or INI-file messages; UpdateCarDictionary adds or
    /// refreshes entries here.
    /// </summary>
    public ObservableCollection<CarDictionaryEntry> CarDictionary = new ObservableCollection<CarDictionaryEntry>();

    static internal event EventHandler WebSocketClientAdded;
    static internal event EventHandler WebSocketClientRemoved;

    public event EventHandler<MessageEventArgs> MessageReceived
    {
      add
      {
        lock (WebSocketClients) // prevent concurrent Start calls
        {
          // Only the first subscriber, detected by a null backing delegate, creates and starts the
          // task. For example, with two subscribers the second add just joins the delegate list,
          // and the connection stops only after both are removed.
          bool run = _MessageReceived == null;
          _MessageReceived += value;
          if (run)
          {
            WebSocketClientAdded?.Invoke(this, EventArgs.Empty);

            WebSocketTask = new WebSocketTask();
            WebSocketTask.ReconnectPeriod = ReconnectPeriod;
            WebSocketTask.StateChanged += WebSocketTask_StateChanged;
            WebSocketTask.MessageReceived += WebSocketTask_MessageReceived;

            WebSocketTask.Name = this.Region + "-****" + this.Token.Right(4); // obfuscated logging
            // The returned task is not awaited, so subscribing returns at once while the
            // connection runs in the background.
            WebSocketTask.RunClientAsync(GetUri(Token), null).ConfigureAwait(false);
          }
        }
      }
      remove
      {
        lock (WebSocketClients) // prevent concurrent Start calls
        {
          _MessageReceived -= value;

          // With no handlers left, the task is stopped and dropped and the registry entry is
          // removed, so the next Start for this region and token builds a fresh client.
          if (_MessageReceived == null)
          {
            WebSocketTask.MessageReceived -= WebSocketTask_MessageReceived;
            WebSocketTask.Stop();
            WebSocketTask = null;
            WebSocketClients.Remove(Name);
            WebSocketClientRemoved?.Invoke(this, EventArgs.Empty);
          }
        }
      }
    }
    /// <summary>
    /// A null delegate means there are no subscribers and no running task.
    /// </summary>
    private event EventHandler<MessageEventArgs> _MessageReceived;
    /// <summary>
    /// Gets the same arguments as subscribers, just before them, but subscribing here neither
    /// starts nor keeps the connection.
    /// </summary>
    internal event EventHandler<MessageEventArgs> MessageMonitor;

    public class MessageEventArgs : EventArgs
    {
      /// <summary>
      /// Null, with BytesReceived 0, when the arguments report a state change rather than a
      /// message.
      /// </summary>
      public readonly IJsonObject JsonObject;
      public readonly int BytesReceived;
      public readonly eState State;

      internal MessageEventArgs(IJsonObject jsonObject, int bytesReceived, eState state)
      {
        this.JsonObject = jsonObject;
        this.BytesReceived = bytesReceived;
        this.State = state;
      }
    }

    public string Region { get; private set; }

    public string Token { get; private set; }

    public string Name { get { return Region + "-" + Token; } }

    public enum eState
    {
      Disconnected,
      Connecting,
      Connected,
      TokenInUse
    }

    public eState State { get; internal set; }

    private string GetUriString(string token, bool obfuscated)
    {
      var tel = Global.Telemetry;

      string uriString = tel.WebSocket.UriTemplate;

      var urlItem = tel.WebSocket.Urls.FirstOrDefault(h => h.Region.CompareNoCase(Region) == 0);
      if (urlItem != null)
      {
        this.Region = urlItem.Region;
        uriString = uriString.Replace("{Url}", urlItem.Url);
        uriString = uriString.Replace("{Token}", obfuscated ? "****" + token.Right(4) : token);
      }
      else if (TelemetrySettings.WebSocketSettings.UrlItem.IsDirectLinkUrl(Region))
      {
        uriString = uriString.Replace("{Url}", Region);
        uriString = uriString.Replace("{Token}", obfuscated ? "****" + token.Right(4) : token);
      }
      else
      {
        Logging.Write("Unknown region identifier: " + Region, ConsoleColor.Red);
      }

      return uriString;
    }

    private Uri GetUri(string token)
    {
      try
      {
        var uriString = GetUriString(token, false);

        // An empty string gives null, and a string the Uri constructor rejects is logged and also
        // gives null.
        return uriString.IsEmpty() ? null : new Uri(uriString);
      }
      catch (Exception e)
      {
        Logging.Write("Url of Direct Link Service invalid", e);
        return null;
      }
    }

    private void WebSocketTask_MessageReceived(WebSocketTask impl, ReadOnlySpan<byte> messageData)
    {
      // after processing we are sure that WebSocketTask will not process the next message
      // until we are done. This implies a seamless processing of the messages without using
      // a dedicated thread

      try
      {
        var obj = JsonMessage.Deserialize(messageData);

        if (obj is TelemetryStreamingData jsonTelemetryStreamingData)
        {
          // add data to car table
          UpdateCarDictionary(jsonTelemetryStreamingData.Name);
        }
        else if (obj is IniFileTransfer iniFileTransfer)
        {
          // add data to car table
          var entry = UpdateCarDictionary(iniFileTransfer.Name);

          // A blank or whitespace-only payload clears the stored content instead of keeping an
          // older file.
          if (string.IsNullOrWhiteSpace(iniFileTransfer.Payload))
          {
            entry.IniFileContent = Array.Empty<byte>();
            Logging.Write($"{iniFileTransfer.Name} - DCP-Configuration received, but empty", ConsoleColor.Yellow);
          }
          else
          {
            // The raw payload is kept as bytes in Constants.ANSIEncoding; it is parsed as an INI
            // file only to log its project key and block version.
            entry.IniFileContent = Constants.ANSIEncoding.GetBytes(iniFileTransfer.Payload);
            using var stringReader = new System.IO.StringReader(iniFileTransfer.Payload);
            Ixdalin.Tools.IniFile file = new Ixdalin.Tools.IniFile(null);
            file.Load(stringReader);

            // The version is the hex suffix of the first section named Blocks.<hex>, e.g. a
            // section Blocks.1a2B gives 1A2B after ToUpper. With no such section, FirstOrDefault
            // returns null and the log shows <not found>.
            Match m = file.Sections.Select((section) => Regex.Match(section.Name, @"^Blocks\.(?<version>[0-9A-F]*)$")).FirstOrDefault((m) => m.Success);
            string projectKey = file.GetString("Global", "ProjectKey", String.Empty).ToUpper();
            string version = m != null ? m.Groups["version"].Value.ToUpper() : "<not found>";
            Logging.Write($"{iniFileTransfer.Name} - DCP-Configuration {projectKey} Version {version} received", ConsoleColor.Yellow);
          }
        }

        // State is the client state at the moment the message arrived.
        var e = new MessageEventArgs(obj, messageData.Length, State);
        MessageMonitor?.Invoke(this, e);
        _MessageReceived?.Invoke(this, e);
        // The service has served this connection, so its close is a plain disconnect, not TokenInUse.
        WebSocketTaskActive = true;
      }
      catch (Exception e)
      {
        // A message that fails to deserialize, or whose handling throws, is logged with its text
        // unless the text is exactly the server greeting.
        if (Encoding.UTF8.GetString(messageData.ToArray()) != "Welcome to the server")
        {
          Logging.Write("Exception processing JSON package", e);
          Logging.Write(Encoding.UTF8.GetString(messageData.ToArray()), ConsoleColor.Yellow);
        }
      }
    }

    /// <summary>
    /// Set after a message was handled and cleared on the next service-side disconnect;
    /// WebSocketTask_StateChanged reads it.
    /// </summary>
    private bool WebSocketTaskActive;
    private WebSocketTask WebSocketTask;

    private void WebSocketTask_StateChanged(object sender, EventArgs e)
    {
      eState newState;
      switch ((sender as WebSocketTask).State)
      {
        case WebSocketTask.eState.Stopped:
        case WebSocketTask.eState.Diconnected:
          newState = eState.Disconnected;
          break;
        case WebSocketTask.eState.DiconnectedByService:
          // Example: if the service closes before any message was handled, the flag is false and
          // the state becomes TokenInUse; had a message arrived, it becomes Disconnected. The flag
          // is reset either way, so the next connection starts fresh.
          newState = WebSocketTaskActive ? eState.Disconnected : eState.TokenInUse;
          WebSocketTaskActive = false;
          break;
        case WebSocketTask.eState.Connecting:
          newState = eState.Connecting;
          break;
        case WebSocketTask.eState.Connected:
          newState = eState.Connected;
          break;
        default:
          newState = eState.Disconnected;
          break;
      }

      // Subscribers hear only real changes, e.g. two Connecting reports in a row raise one event.
      if (State != newState)
      {
        State = newState;
        var args = new MessageEventArgs(null, 0, State);
        MessageMonitor?.Invoke(this, args);
        _MessageReceived?.Invoke(this, args);
      }
    }

    /// <summary>
    /// Finds an entry by exact, case-sensitive name with a linear search. A new name adds an entry,
    /// while a known one only has LastSeen refreshed. The entry is returned so the caller can store
    /// INI content on it.
    /// </summary>
    internal CarDictionaryEntry UpdateCarDictionary(string name)
    {
      var entry = CarDictionary.FirstOrDefault(e => e.Name == name);
      if (entry == null)
      {
        entry = new CarDictionaryEntry() { LastSeen = DateTime.Now, Name = name };
        CarDictionary.Add(entry);
      }
      else
        entry.LastSeen = DateTime.Now;
      return entry;
    }
  }
}
