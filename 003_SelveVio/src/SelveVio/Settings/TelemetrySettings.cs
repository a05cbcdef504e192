/*
 * Holds the telemetry settings that are read from XML: the WebSocket host list with regions and
 * aliases, and the proxy options. ProxySettings builds an IWebProxy on first use and caches it in
 * _WebProxy. Setting UseSystemProxy, Url or BypassLocal clears that cache, so the next GetProxy
 * call builds it again. GetProxy maps ws and wss addresses to http and https before asking the
 * proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using SelveVio.Tools;

namespace SelveVio.Settings
{
	/// <summary>
	/// Settings read from XML file.
	/// </summary>
	public class TelemetrySettings
	{
		public WebSocketSettings WebSocket { get; set; } = new();

		/// <summary>
		/// WebSocket settings.
		/// <para>Note: all URIs must end with a slash, otherwise
		/// 'Uri.Combine' method will fail.</para>
		/// </summary>
		public class WebSocketSettings
		{
			[XmlAttribute]
			public string UriTemplate { get; set; }
			[XmlElement("Url", Type = typeof(UrlItem))]
			public UrlItem[] Urls { get; set; }

			public WebSocketSettings()
			{
				Urls =
				[
					new UrlItem() { Region = "USA", Url = "wss://directlink-us.telemetry.example:443" },
					new UrlItem() { Region = "Europe", Url = "wss://directlink-eu.telemetry.example:443"}
				];

				UriTemplate = @"{Url}/api/{Token}/client_connect";
			}

			public string SelectRegion(string region)
			{
				// The first host matches if its Url equals region, ignoring case, or if Aliases
				// contains region. The Aliases set also ignores case. If nothing matches, the
				// input itself is returned.
				UrlItem urlItem = Urls.FirstOrDefault(h => string.Compare(h.Url, region, ignoreCase: true) == 0 | (h.Aliases.Contains(region)));

				return (urlItem != null) ? urlItem.Region : region;
			}

			[XmlType("Host")]
			public class UrlItem
			{
				[XmlAttribute]
				public string Region { get; set; }
				[XmlAttribute]
				public string Url { get; set; }
				[XmlAttribute]
				public string Alias
				{
					get { return string.Join(";", Aliases); }
					set
					{
						Aliases.Clear();
						// For example, "a; b;;c" yields the aliases a, b and c, because empty
						// pieces are dropped and the rest are trimmed.
						Aliases.AddRange(from s in value.Split([";"], StringSplitOptions.RemoveEmptyEntries) select s.Trim());
					}
				}

				public bool IsPredefinedRegion { get { return !IsDirectLinkUrl(Url); } }
				public static bool IsDirectLinkUrl(string url)
				{
					return (url == null) ? false : url.StartsWith("wss://", StringComparison.InvariantCultureIgnoreCase) | url.StartsWith("ws://", StringComparison.InvariantCultureIgnoreCase);
				}

				[XmlIgnore]
				public HashSet<string> Aliases { get; } = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			}
		}
	}

	[XmlType]
	public class ProxySettings
	{
		[XmlAttribute]
		[System.ComponentModel.DefaultValue(true)]
		public bool UseSystemProxy
		{
			get { return _UseSystemProxy; }
			set
			{
				_UseSystemProxy = value;
				_WebProxy = null;
			}
		}
		[XmlAttribute, System.ComponentModel.DefaultValue("")]
		public string Url
		{
			get { return _Url; }
			set
			{
				_Url = value;
				_WebProxy = null;
			}
		}
		[XmlAttribute]
		[System.ComponentModel.DefaultValue(true)]
		public bool BypassLocal
		{
			get { return _BypassLocal; }
			set
			{
				_BypassLocal = value;
				_WebProxy = null;
			}
		}
		[XmlAttribute]
		[System.ComponentModel.DefaultValue("")]
		public string Username { get; set; } = "";
		[XmlAttribute("Password"), System.ComponentModel.DefaultValue("")]
		public string EncryptedPassword { get; set; } = "";
		[XmlIgnore]
		public string Password
		{
			// Username is the encryption salt, so it must hold the same value when Password is
			// read as when it was set.
			get { return (string.IsNullOrEmpty(EncryptedPassword)) ? EncryptedPassword : Encryption.Decrypt(EncryptedPassword, Username); }
			set { EncryptedPassword = (string.IsNullOrEmpty(value)) ? value : Encryption.Encrypt(value, Username); }
		}
		[XmlElement]
		public string[] Bypass { get; set; }

		public System.Net.IWebProxy GetProxy(Uri uri)
		{
			var uriBuilder = new UriBuilder(uri);
			// FirstOrDefault on this struct array returns a default value with a null Schema when
			// nothing matches. The check below relies on that.
			var scheme = AllowedSchemes.FirstOrDefault(s => string.Compare(s.Schema, uri.Scheme, ignoreCase: true) == 0);
			if (scheme.Schema != default)
				uriBuilder.Scheme = scheme.IsHttps ? "https" : "http";

			var proxyUri = WebProxy?.GetProxy(uriBuilder.Uri);

			// A proxy address equal to the target means the proxy is not used for it, so null is
			// returned.
			if ((proxyUri == null) || (proxyUri.AbsoluteUri == uriBuilder.Uri.AbsoluteUri))
				return null;

			return (proxyUri == null) ? null : new System.Net.WebProxy(proxyUri, false, null, WebProxy.Credentials);
		}

		[XmlIgnore]
		private System.Net.IWebProxy WebProxy
		{
			get
			{
				if (_WebProxy == null)
				{
					// Explicit credentials are used only when Username is non-empty. Otherwise the
					// default credentials are used.
					System.Net.ICredentials credentials =
						(!string.IsNullOrEmpty(Username) && (Password != null)) ?
							credentials = new System.Net.NetworkCredential(Username, Password) :
							System.Net.CredentialCache.DefaultCredentials;

					if (UseSystemProxy)
					{
						_WebProxy = System.Net.WebRequest.DefaultWebProxy;
						_WebProxy.Credentials = credentials;
					}
					else
					{
						try
						{
							// Each bypass entry is passed as it is, as one pattern.
							var bypass = Bypass?.ToArray();
							// If Url is null or invalid, the exception is swallowed and _WebProxy
							// stays null. GetProxy then returns null, and the next access tries to
							// build it again.
							_WebProxy = new System.Net.WebProxy(new Uri(Url), _BypassLocal, bypass, credentials);
						}
						catch { }
					}
				}

				return _WebProxy;
			}
		}

		private struct sSchema
		{
			public string Schema;
			public bool IsHttps;
		}

		private static sSchema[] AllowedSchemes = [
			new() { Schema = "wss", IsHttps = true },
			new() { Schema = "ws", IsHttps = false }];

		/// <summary>
		/// These initial values match the DefaultValue attributes on the properties above.
		/// </summary>
		bool _UseSystemProxy = true;
		string _Url;
		bool _BypassLocal = true;
		System.Net.IWebProxy _WebProxy;
	}
}
