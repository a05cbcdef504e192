/*
 * Holds the application's persisted settings in one process-wide instance, Default, plus a second
 * set, Factory, that supplies the telemetry settings. The static constructor reads both from XML
 * files beside the assembly. It falls back to fresh instances when a file is missing or fails to
 * load, then prunes old temp files. Save writes only Default back to its file. Nested types carry
 * login credentials, a password-protection signature whose binary block is rebuilt on each change,
 * export options, and network options that parse granted subnets and interface types from text and
 * match client addresses against active adapters.
 */
using System.ComponentModel;
using System.Linq;
using SelveVio.Settings;
using SelveVio.Tools;
using System.IO;
using System.Reflection;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using Ixdalin.Types.DCP;
using System.Net.Sockets;
using System.Collections.Generic;
using System;
using SelveVio;

namespace SelveVio
{
    public partial class AppSettings : PropertyObject
    {
        /// <summary>
        /// Shared instance read by the rest of the code, including IsClientEndpointValid, which
        /// locks and reads Default.Network rather than its own instance.
        /// </summary>
        public static AppSettings Default;
        public static FactorySettings Factory;

        /// <summary>
        /// Runs once before first use; after it finishes both Default and Factory are non-null,
        /// whatever the files contained.
        /// </summary>
        static AppSettings()
        {
            Assembly assembly = typeof(AppSettings).Assembly;
            try
            {
                // Combining the assembly file path with ".." and resolving it yields a file in the
                // assembly's own directory.
                var path = Path.GetFullPath(Path.Combine(assembly.Location, "..", "SelveVio.Service.config"));

                if(File.Exists(path))
                {
                    Factory = Ixdalin.Tools.XmlHelper.Deserialize<FactorySettings>(path);
                }
            }
            catch(Exception ex)
            {
                // A failed load is only logged, so Factory stays null here and is replaced by
                // defaults below.
                Logging.Write("Exception while loading FactorySettings!", ex);
            }

            try
            {
                var path = Path.GetFullPath(Path.Combine(assembly.Location, "..", "SelveVio.Settings.config"));
                if(File.Exists(path))
                {
                    Default = Ixdalin.Tools.XmlHelper.Deserialize<AppSettings>(path);
                }
            }
            catch(Exception ex)
            {
                Logging.Write("Exception while loading AppSettings!", ex);
            }

            // Factory must be set before anything reads Default.Telemetry, which dereferences it.
            if(Factory == null) Factory = new FactorySettings();
            if(Default == null) Default = new AppSettings();
            // Pruning runs on the loaded settings, so a TempFolder or DeleteFileAfter value from
            // the file takes effect at startup.
            Default.DeleteTempFiles();
        }

        #region Factory Settings

        /// <summary>
        /// Loaded from the service config file only; Save never writes it.
        /// </summary>
        public class FactorySettings
        {
            public TelemetrySettings Telemetry { get; set; } = new TelemetrySettings();
        }
        #endregion

        #region Other settings

        [XmlElement]
        public string TempFolder { get; set; }

        [XmlElement]
        public string AliasName { get; set; }

        /// <summary>
        /// The DefaultValue matches the field initializer, so an XML serializer can omit the
        /// element when the port is unchanged.
        /// </summary>
        [XmlElement]
        [DefaultValue(Const.ServerPortPrimary)]
        public int ServerPort
        {
            get => _ServerPort;
            set => SetPropertyValue(ref _ServerPort, value);
        }
        private int _ServerPort = Const.ServerPortPrimary;

        [XmlElement]
        public Credentials LoginCredentials { get; set; } = new Credentials();

        [XmlElement]
        public Signature Protection
        {
            get => _Protection;
            set => SetPropertyValue(ref _Protection, value);
        }
        private Signature _Protection = Signature.Empty;
        /// <summary>
        /// Follows the XmlSerializer ShouldSerialize convention: the Protection element is written
        /// only while the signature counts as enabled.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeProtection() => Protection.Enabled;

        public ProxySettings Proxy { get; set; } = new ProxySettings();

        /// <summary>
        /// Not stored per settings file; it always reflects the Factory instance.
        /// </summary>
        [XmlIgnore]
        public TelemetrySettings Telemetry => Factory.Telemetry;

        /// <summary>
        /// The password is stored encrypted under the Username as key, except for the default
        /// value.
        /// </summary>
        public class Credentials
        {
            [XmlAttribute]
            [DefaultValue("admin")]
            public string Username { get; set; } = "admin";
            [XmlAttribute("Password")]
            [DefaultValue("password")]
            public string EncryptedPassword { get; set; } = "password";
            [XmlIgnore]
            public string Password
            {
                get
                {
                    // The default literal is kept in plain text on both read and write, so a fresh
                    // file round-trips without calling Encryption.
                    if(EncryptedPassword == "password") return EncryptedPassword;
                    return Encryption.Decrypt(EncryptedPassword, Username);
                }
                set
                {
                    EncryptedPassword = value == "password" ? value : Encryption.Encrypt(value, Username);
                }
            }
        }

        /// <summary>
        /// Keeps the password encrypted with the Hint as key and mirrors hint and password into the
        /// binary Data block after each change.
        /// </summary>
        public class Signature
        {
            public static int MaxPasswordHintLength = SignatureStruct.PasswordHintSize;
            public static int MaxPasswordLength = SignatureStruct.PasswordSize;

            /// <summary>
            /// Default value of every AppSettings.Protection until a new Signature is assigned.
            /// </summary>
            public static readonly Signature Empty = new Signature();

            private bool? _Enabled;
            public string _Hint;
            [XmlIgnore]
            public string _EncryptedPassword = string.Empty;

            public Signature() : this(null, string.Empty, string.Empty)
            {
            }

            /// <summary>
            /// Buffer sized for the protocol structure; UpdateSignatureData rewrites it in place,
            /// so it stays in step with Hint and EncryptedPassword.
            /// </summary>
            internal readonly byte[] Data = new byte[SignatureStruct.StructSize];

            public Signature(bool? enabled, string hint, string password)
            {
                _Enabled = enabled;
                _Hint = hint;
                Password = password;
            }

            [XmlIgnore]
            public bool Enabled
            {
                // When Enabled was never set, a non-empty hint turns protection on; an explicit
                // value overrides that.
                get => _Enabled ?? !Hint.IsEmpty();
                set
                {
                    _Enabled = value;
                }
            }

            [XmlAttribute]
            [DefaultValue("")]
            public string Hint
            {
                get => _Hint;
                set
                {
                    // The password is decrypted with the old hint before the hint changes, then
                    // re-encrypted under the new one; setting _Hint first would decrypt with the
                    // wrong key.
                    var pw = Password;
                    _Hint = value;
                    Password = pw;
                    UpdateSignatureData();
                }
            }

            [XmlAttribute("Password")]
            [DefaultValue("")]
            public string EncryptedPassword
            {
                get => _EncryptedPassword;
                set
                {
                    _EncryptedPassword = value;
                    UpdateSignatureData();
                }
            }

            [XmlIgnore]
            public string Password
            {
                get
                {
                    // An empty stored value means no password and skips decryption; the setter
                    // likewise stores an empty password without encrypting it.
                    if(EncryptedPassword == string.Empty) return EncryptedPassword;
                    return Encryption.Decrypt(EncryptedPassword, Hint);
                }
                set
                {
                    EncryptedPassword = value == string.Empty ? value : Encryption.Encrypt(value, Hint);
                }
            }

            /// <summary>
            /// Wraps Data in the protocol Signature type, copies the plain password and hint into
            /// it, and encodes them into the buffer.
            /// </summary>
            private void UpdateSignatureData()
            {
                var s = new Ixdalin.Types.DCP.Signature(Data, false);

                s.Password = Password;
                s.PasswordHint = Hint;

                s.Encode();
            }
        }

        [XmlType]
        public class ExportSettings
        {
            [XmlAttribute]
            [DefaultValue("")]
            public string DefaultTemplate { get; set; }

            [XmlAttribute]
            [DefaultValue(typeof(TimeSpan), "00:00:00")]
            public TimeSpan LapTimeLimit { get; set; }
        }

        public ExportSettings Export { get; set; } = new ExportSettings();

        /// <summary>
        /// Age after which temp files are deleted; the default of two days means files last written
        /// over 48 hours ago go.
        /// </summary>
        [XmlIgnore]
        public TimeSpan DeleteFilesAfter { get; set; } = TimeSpan.FromDays(2);
        /// <summary>
        /// TimeSpan is carried as its string form in XML, for example "1.12:00:00" for one and a
        /// half days.
        /// </summary>
        [XmlElement("DeleteFileAfter")]
        public string DeleteFilesAfterXml 
        { 
            get => DeleteFilesAfter.ToString();
            set
            {
                // Text that does not parse leaves the current value, so a bad entry keeps the
                // two-day default.
                if(TimeSpan.TryParse(value, out var timeSpan)) DeleteFilesAfter = timeSpan;
            }
        }

        [XmlElement("CompressRealtimeData")]
        [DefaultValue(false)]
        public bool CompressRealtimeData { get; set; } = false;

        #endregion


        #region Network

        [XmlType]
        public partial class NetworkSettings
        {
            /// <summary>
            /// Only Name and Selected are persisted; the other members are runtime state.
            /// </summary>
            [XmlType]
            public class Networkadapter
            {
                [XmlAttribute]
                public string Name { get; set; }
                [XmlAttribute]
                public bool Selected { get; set; }
                [XmlIgnore]
                public string Subnets { get; internal set; }
                [XmlIgnore]
                internal NetworkInterface Iface { get; set; }
                [XmlIgnore]
                public bool Supported { get; internal set; }
                /// <summary>
                /// With no Iface attached, InterfaceType reports Unknown and IsUp and IPv4Enabled
                /// report false.
                /// </summary>
                public NetworkInterfaceType InterfaceType => Iface?.NetworkInterfaceType ?? NetworkInterfaceType.Unknown;
                public bool IsUp => Iface != null && Iface.OperationalStatus == OperationalStatus.Up;
                public bool IPv4Enabled => Iface != null && Iface.Supports(NetworkInterfaceComponent.IPv4);
                internal bool Active { get; set; }
            }
            public class Subnet
            {
                public IPAddress Addr;
                public IPAddress Mask;
                public int Prefix;
                public override string ToString()
                {
                    return $"{Addr.ToString()}/{Prefix}";
                }

                /// <summary>
                /// Throws ArgumentException for any text TryParse rejects.
                /// </summary>
                public static Subnet Parse(string text)
                {
                    if(!TryParse(text, out var subnet)) throw new ArgumentException();
                    return subnet;
                }

                public static bool TryParse(string text, out Subnet subnet)
                {
                    subnet = null;
                    // The text must be "address/prefix" with exactly one slash, an IPv4 address and a
                    // prefix from 0 to 32.
                    var parts = text.Split('/', StringSplitOptions.None);

                    if(parts.Length != 2)
                        return false;
                    if(!IPAddress.TryParse(parts[0], out var addr) || addr.AddressFamily != AddressFamily.InterNetwork)
                        return false;
                    if(!int.TryParse(parts[1], out var prefix) || prefix < 0 || prefix > 32)
                        return false;

                    // Builds the mask from the prefix. For /24, -1 << 8 gives 0xFFFFFF00; the shift is
                    // done in 64 bits so that /0 gives 0. HostToNetworkOrder puts the bytes in the
                    // order IPAddress(long) expects, which yields 255.255.255.0; the unsigned cast
                    // keeps /25 to /32, whose last mask byte has its top bit set, positive.
                    var mask = (uint)IPAddress.HostToNetworkOrder((int)(-1L << 32 - prefix));

                    subnet = new Subnet
                    {
                        Addr = addr,
                        Prefix = prefix,
                        Mask = new IPAddress(mask),
                    };

                    return true;
                }
            }

            [XmlIgnore]
            public List<Networkadapter> Interfaces { get; } = new List<Networkadapter>();

            /// <summary>
            /// Active adapters must carry an Iface, since SelectMany dereferences it without a
            /// check.
            /// </summary>
            [XmlIgnore]
            public IEnumerable<UnicastIPAddressInformation> IPv4Addresses => Interfaces
                .Where(i => i.Active)
                .SelectMany(i => i.Iface.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork);

            [XmlAttribute]
            [DefaultValue(true)]
            public bool UseUDPBroadcast { get; set; } = true;

            [XmlAttribute]
            [DefaultValue(false)]
            public bool UseAsyncCalls { get; set; } = false;

            [XmlAttribute]
            [DefaultValue(false)]
            public bool ResendWithUDP { get; set; } = false;

            [XmlAttribute]
            [DefaultValue(false)]
            public bool UseSelectedInterfaces { get; set; } = false;

            [XmlIgnore]
            public NetworkInterfaceType[] InterfacesTypes { get; set; } = new NetworkInterfaceType[]
            {
                NetworkInterfaceType.Ethernet,
                NetworkInterfaceType.Wireless80211,
                NetworkInterfaceType.Loopback,
            };

            [XmlIgnore]
            public List<Subnet> GrantedSubnets { get; private set; } = new List<Subnet>();
            /// <summary>
            /// The private IPv4 ranges; granted subnets must fall wholly inside one of them.
            /// </summary>
            private Subnet[] PrivateSubNets = new Subnet[]
            {
                Subnet.Parse("10.0.0.0/8"),
                Subnet.Parse("172.16.0.0/12"),
                Subnet.Parse("192.168.0.0/16"),
            };

            [XmlAttribute("GrantedSubnets")]
            [DefaultValue("")]
            public string XmlGrantedSubnets
            {
                // Writes the list as "a/p, b/p", which the setter reads back.
                get => string.Join(", ", GrantedSubnets.Select(subnet => subnet.ToString()));
                set => GrantedSubnets = value
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(word =>
                    {
                        if(!Subnet.TryParse(word, out var subnet)) return null;
                        return subnet;
                    })
                    .Where(subnet => subnet != null && IsPermitted(PrivateSubNets, MakeSubnetIP(subnet.Addr, subnet.Mask))
                                                    && IsPermitted(PrivateSubNets, MakeBroadcastIP(subnet.Addr, subnet.Mask)))
                    .ToList();
            }

            [XmlAttribute("InterfaceTypes")]
            [DefaultValue("Ethernet,Wireless80211")]
            public string XmlInterfaceTypes
            {
                get => string.Join(',', InterfacesTypes.Select(e => e.ToString()));
                set
                {
                    if(value == null) return;
                    // Each entry is read as an enum name, then as a number; anything else becomes
                    // Unknown, so "Ethernet, Foo" yields Ethernet and Unknown.
                    InterfacesTypes = value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(e => e.Trim())
                        .Select(e => Enum.TryParse(e, out NetworkInterfaceType interfaceType) ? interfaceType
                                : int.TryParse(e, out var index) ? (NetworkInterfaceType)index
                                : NetworkInterfaceType.Unknown)
                        .ToArray();
                }
            }

            [XmlElement("Interface")]
            public Networkadapter[] XmlInterfaces
            {
                // Only selected adapters are written, so unselected ones vanish from the file on
                // the next save.
                get => Interfaces.Where(iface => iface.Selected).ToArray();
                set
                {
                    // The list is replaced, not merged, before RefreshNetworkAdapters is called.
                    Interfaces.Clear();
                    if(value != null) Interfaces.AddRange(value);
                    RefreshNetworkAdapters();
                }
            }

            internal bool IsClientEndpointValid(IPAddress address, out IPAddress serverIP)
            {
                lock(Default.Network.Interfaces)
                {
                    // Holding the lock on the adapter list keeps it from being swapped while it is
                    // walked.
                    var addrBytes = address.GetAddressBytes();
                    serverIP = Default.Network.Interfaces
                        .Where(iface => iface.Active)
                        .SelectMany(i => i.Iface.GetIPProperties().UnicastAddresses)
                        .Where(a => a.Address.AddressFamily == address.AddressFamily)
                        .Where(a =>
                        {
                            var ifAddr = a.Address.GetAddressBytes();
                            // The prefix length serves both families; IPv4Mask has four bytes only.
                            return Enumerable.Range(0, a.PrefixLength).All(i => ((addrBytes[i / 8] ^ ifAddr[i / 8]) & 0x80 >> i % 8) == 0);
                        })
                        .Select(a => a.Address)
                        .FirstOrDefault();

                    // With no match, serverIP is null and the result is false.
                    return serverIP != null;
                }
            }

            private static IPAddress MakeSubnetIP(IPAddress addr, IPAddress mask)
            {
                var a = addr.GetAddressBytes();
                var m = mask.GetAddressBytes();

                for(int i = 0; i < a.Length; i++) a[i] = (byte)(a[i] & m[i]);

                return new IPAddress(a);
            }

            private static IPAddress MakeBroadcastIP(IPAddress addr, IPAddress mask)
            {
                var a = addr.GetAddressBytes();
                var m = mask.GetAddressBytes();

                for(int i = 0; i < a.Length; i++) a[i] = (byte)(a[i] | ~m[i]);

                return new IPAddress(a);
            }

            /// <summary>
            /// True when the address equals some subnet's address under that subnet's mask; an
            /// empty list gives false.
            /// </summary>
            private static bool IsPermitted(IEnumerable<Subnet> subnets, IPAddress address)
            {
                return subnets.Any(subnet =>
                {
                    var a = address.GetAddressBytes();
                    var b = subnet.Addr.GetAddressBytes();
                    var m = subnet.Mask.GetAddressBytes();
                    for(int i = 0; i < a.Length; i++)
                    {
                        if((a[i] & m[i]) != (b[i] & m[i])) return false;
                    }
                    return true;
                });
            }

            /// <summary>
            /// With no granted subnets configured, no address is granted.
            /// </summary>
            internal bool IsGrantedSubnet(IPAddress address)
            {
                return IsPermitted(GrantedSubnets, address);
            }
        }

        public NetworkSettings Network { get; set; } = new NetworkSettings();

        #endregion

        /// <summary>
        /// Writes to the same file the static constructor reads; failures are logged and not
        /// rethrown.
        /// </summary>
        public static void Save()
        {
            Assembly assembly = typeof(AppSettings).Assembly;
            try
            {
                var path = Path.GetFullPath(Path.Combine(assembly.Location, "..", "SelveVio.Settings.config"));
                Ixdalin.Tools.XmlHelper.Serialize(Default, path);
            }
            catch(Exception ex)
            {
                Logging.Write("Exception while saving AppSettings!", ex);
            }
        }

        public void DeleteTempFiles()
        {
            // With the two-day default, a file written at noon becomes deletable at noon two days
            // later.
            var oldestDate = DateTime.UtcNow - DeleteFilesAfter;
            // A folder named by the settings file may not exist yet; it is created here, as the
            // constructor creates the default one.
            Directory.CreateDirectory(TempFolder);
            // Only *.tmp files directly in the folder are checked; subfolders are not searched.
            foreach(var file in Directory.EnumerateFiles(TempFolder, "*.tmp"))
            {
                if(File.GetLastWriteTimeUtc(file) < oldestDate)
                {
                    try
                    {
                        // A file that cannot be deleted, for example one still open, is skipped
                        // and retried on a later call.
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Every new instance points TempFolder at a folder under the system temp path and creates
        /// it; a loaded file may then replace the path.
        /// </summary>
        public AppSettings()
        {
            TempFolder = Path.Combine(Path.GetTempPath(), "SelveVio.Net");
            Directory.CreateDirectory(TempFolder);
        }
    }
}
