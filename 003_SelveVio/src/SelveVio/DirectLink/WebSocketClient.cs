/*
 * Keeps one shared connection to the direct-link WebSocket service per region and token, and
 * routes its JSON messages to per-car records. Start returns the registered instance for a name,
 * creating it if needed. The connection only runs while the reference count is above zero, and the
 * first handler added to a car's MessageReceived takes such a reference. Each received message is
 * deserialized and handles itself, normally through UpdateCarDictionary and then the car's
 * OnMessageReceived. The task's states are mapped to the client's own eState and raised as
 * StateChanged.
 */
using Ixdalin.DFA;
using Ixdalin.Tools;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelveVio.Settings;
using WebSocketSettings = SelveVio.Settings.TelemetrySettings.WebSocketSettings;


namespace SelveVio.DirectLink
{
    public sealed class WebSocketClient
    {
        public abstract class CarInfo
        {
            public WebSocketClient WebSocketClient { get; internal set; }
            public DateTime LastSeenUtc { get; set; }
            public DateTime LastSeen => LastSeenUtc.ToLocalTime();
            public string Name { get; set; }
            public abstract CarType Type { get; }

            private EventHandler<MessageEventArgs> _MessageReceived;
            /// <summary>
            /// Only the change between no handlers and some handlers touches the client's count, so
            /// one car holds a single reference however many handlers it has. The lock is the
            /// static registry.
            /// </summary>
            public event EventHandler<MessageEventArgs> MessageReceived
            {
                add
                {
                    lock (WebSocketClients)
                    {
                        var isFirst = _MessageReceived == null;
                        _MessageReceived += value;
                        if (isFirst)
                        {
                            WebSocketClient.AddRef();
                        }
                    }
                }
                remove
                {
                    lock (WebSocketClients)
                    {
                        _MessageReceived -= value;
                        if (_MessageReceived == null)
                        {
                            WebSocketClient.ReleaseRef();
                        }
                    }
                }
            }

            protected internal virtual void OnMessageReceived(MessageEventArgs messageEventArgs)
            {
                _MessageReceived?.Invoke(this, messageEventArgs);
            }
        }

        private const int ReconnectPeriod = 5000;
        /// <summary>
        /// Registry of clients keyed by region, dash and token; it also serves as the lock for car
        /// subscriptions.
        /// </summary>
        private static Dictionary<string, WebSocketClient> WebSocketClients = new Dictionary<string, WebSocketClient>();
        internal static event EventHandler WebSocketClientAdded;
        internal static event EventHandler WebSocketClientRemoved;
        /// <summary>
        /// Set after a message is handled successfully and cleared when the service closes the
        /// connection. It decides between Disconnected and TokenInUse.
        /// </summary>
        private bool WebSocketTaskActive;
        private WebSocketTask WebSocketTask;

        public class MessageEventArgs : EventArgs
        {
            public readonly IJsonObject JsonObject;
            public readonly int BytesReceived;
            public readonly eState State;

            internal MessageEventArgs(IJsonObject jsonObject, int bytesReceived, eState state)
            {
                JsonObject = jsonObject;
                BytesReceived = bytesReceived;
                State = state;
            }
        }

        /// <summary>
        /// The region is first normalized by the settings' SelectRegion, so two inputs that map to
        /// the same region share one client. A new client is registered here but does not connect
        /// until AddRef.
        /// </summary>
        public static WebSocketClient Start(string region, string token)
        {
            region = AppSettings.Default.Telemetry.WebSocket.SelectRegion(region);
            string name = region + "-" + token;
            lock (WebSocketClients)
            {
                if (!WebSocketClients.TryGetValue(name, out var webSocketClient))
                {
                    webSocketClient = new WebSocketClient(region, token);
                    WebSocketClients[name] = webSocketClient;
                }

                return webSocketClient;
            }
        }

        private WebSocketClient(string region, string token)
        {
            this.Region = region;
            this.Token = token;
        }

        private int RefCount;

        /// <summary>
        /// Only the step from zero to one creates and starts a WebSocketTask with a 5000 ms
        /// reconnect period; later calls only count. The task's name shows just the last four
        /// characters of the token.
        /// </summary>
        public void AddRef()
        {
            lock (this)
            {
                RefCount++;
                if (RefCount == 1)
                {
                    WebSocketClientAdded?.Invoke(this, EventArgs.Empty);

                    WebSocketTask = new WebSocketTask();
                    WebSocketTask.ReconnectPeriod = ReconnectPeriod;
                    WebSocketTask.StateChanged += WebSocketTask_StateChanged;
                    WebSocketTask.MessageReceived += WebSocketTask_MessageReceived;
                    WebSocketTask.Name = this.Region + "-" + "****" + Token.Right(4);
                    WebSocketTask.RunClient(GetUri(Token));
                }
            }
        }
        /// <summary>
        /// At zero the task is unhooked and stopped, and the client leaves the registry, so a later
        /// Start builds a fresh instance.
        /// </summary>
        public void ReleaseRef()
        {
            lock (this)
            {
                RefCount--;
                if (RefCount == 0)
                {
                    WebSocketTask.MessageReceived -= WebSocketTask_MessageReceived;
                    WebSocketTask.Stop();
                    WebSocketTask = null;
                    WebSocketClients.Remove(Name);
                    WebSocketClientRemoved?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public string Region { get; private set; }
        public string Token { get; private set; }

        public eState State { get; internal set; }

        public string Name => Region + "-" + Token;

        public event EventHandler<MessageEventArgs> StateChanged;

        public ObservableCollection<CarInfo> CarDictionary = new ObservableCollection<CarInfo>();

        /// <summary>
        /// Fills {Url} and {Token} in the configured template. A region that matches a configured
        /// entry case-insensitively takes that entry's Url and adopts its spelling into Region. A
        /// region that is itself a direct-link URL is used as the Url. Any other region is logged,
        /// and the template comes back with its placeholders unfilled. With the flag set, the token
        /// appears as **** plus its last four characters.
        /// </summary>
        private string GetUriString(string token, bool obfuscated)
        {
            var ws = Global.Telemetry.WebSocket;
            string urlTemplate = ws.UriTemplate;
            var selectedUrl = ws.Urls.FirstOrDefault(h => h.Region.CompareNoCase(Region) == 0);
            if (selectedUrl != null)
            {
                Region = selectedUrl.Region;
                urlTemplate = urlTemplate.Replace("{Url}", selectedUrl.Url);
                urlTemplate = urlTemplate.Replace("{Token}", obfuscated ? "****" + token.Right(4) : token);
            }
            else if (WebSocketSettings.UrlItem.IsDirectLinkUrl(Region))
            {
                urlTemplate = urlTemplate.Replace("{Url}", Region);
                urlTemplate = urlTemplate.Replace("{Token}", obfuscated ? "****" + token.Right(4) : token);
            }
            else
            {
                Logging.Write($"Unknown region identifier: {Region}", ConsoleColor.Red);
            }
            return urlTemplate;
        }

        /// <summary>
        /// Returns null for an empty string, and also when building the Uri throws, in which case
        /// the error is logged.
        /// </summary>
        private Uri GetUri(string token)
        {
            try
            {
                string uri = GetUriString(token, false);
                return uri.IsEmpty() ? null : new Uri(uri);
            }
            catch (Exception ex)
            {
                Logging.Write("Url of Direct Link Service invalid", ex);
                return null;
            }
        }

        /// <summary>
        /// Deserializes to the abstract DirectLinkMessage type and lets the result dispatch itself.
        /// Any failure, whether in parsing or in subscriber code, is caught here. The plain
        /// greeting text is expected to fail parsing and is not logged.
        /// </summary>
        private void WebSocketTask_MessageReceived(WebSocketTask impl, ReadOnlySpan<byte> messageData)
        {
            try
            {
                DirectLinkMessage jsonObject = JsonMessage.Deserialize<DirectLinkMessage>(messageData);
                jsonObject.OnReceived(this, new MessageEventArgs(jsonObject, messageData.Length, this.State));
                // The service has served this connection, so its close is a plain disconnect, not TokenInUse.
                WebSocketTaskActive = true;
            }
            catch (Exception ex)
            {
                if (Encoding.UTF8.GetString(messageData.ToArray()) != "Welcome to the server")
                {
                    Logging.Write("Exception processing JSON package", ex);
                    Logging.Write(Encoding.UTF8.GetString(messageData.ToArray()), ConsoleColor.Yellow);
                }
            }
        }

        private void WebSocketTask_StateChanged(object sender, EventArgs e)
        {
            eState newState;
            switch ((sender as WebSocketTask).State)
            {
                case WebSocketTask.eState.Stopped:
                case WebSocketTask.eState.Diconnected:
                    newState = eState.Disconnected;
                    break;

                // A close by the service before any message was handled is reported as TokenInUse;
                // once a message has come through, the close counts as a plain disconnect. The
                // flag is reset so the next connection starts over.
                case WebSocketTask.eState.DiconnectedByService:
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

            // Raised only on an actual change, with event args that carry no object and zero
            // bytes.
            if (State != newState)
            {
                State = newState;
                StateChanged?.Invoke(this, new MessageEventArgs(null, 0, State));
            }
        }

        /// <summary>
        /// Looks up a car by exact name. If found with the requested type, only its last-seen time
        /// is refreshed. If found with another type, it is removed and replaced, so a name that
        /// switches from LTE65 to TELLEZA messages gets a new TELLEZACarInfo, which starts with no
        /// subscribers.
        /// </summary>
        internal T UpdateCarDictionary<T>(string name) where T : CarInfo, new()
        {
            T car = null;
            var existingCar = CarDictionary.FirstOrDefault(e => e.Name == name);
            car = existingCar as T;

            if (car == null)
            {
                if(existingCar != null)
                {
                    CarDictionary.Remove(existingCar);
                }

                car = new T();
                car.WebSocketClient = this;
                car.LastSeenUtc = DateTime.UtcNow;
                car.Name = name;
                CarDictionary.Add(car);
            }
            else
            {
                car.LastSeenUtc = DateTime.UtcNow;
            }
            return car;
        }
        public enum eState
        {
            Disconnected,
            Connecting,
            Connected,
            TokenInUse
        }
    }
}
