using SelveVio.DirectLink;

namespace SelveVio.Models
{
    /// <summary>
    /// A DirectLink connection (region and token) shown with the cars that come over it. While its
    /// WebSocketClient is set the connection holds a reference on it, so the client stays connected and
    /// the Service adds the cars it announces.
    /// </summary>
    public class WebsocketConnection
    {
        public string Region { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string ObfuscatedToken => "****" + Token.Right(4);

        private WebSocketClient _WebSocketClient;
        public WebSocketClient WebSocketClient
        {
            get => _WebSocketClient;
            set
            {
                if (_WebSocketClient == value) return;
                _WebSocketClient?.ReleaseRef();
                _WebSocketClient = value;
                _WebSocketClient?.AddRef();
            }
        }

        /// <summary>Filled by SelveVioModel from the configured cars with this region and token.</summary>
        internal readonly List<ICar> ItemList = [];
        public IEnumerable<ICar> Items => ItemList.ToArrayLocked();

        internal bool Owns(ICar car) => car.DirectLinkDataSource is { } ds && ds.Region == Region && ds.Token == Token;
    }
}
