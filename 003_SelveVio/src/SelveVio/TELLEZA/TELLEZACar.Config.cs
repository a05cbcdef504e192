/*
 * Holds the car's saved configuration as XML-mapped properties. Most of them read and write
 * straight through to the decoder built in the constructor, so loading a configuration also
 * configures that decoder. Protection is written to XML only when it is enabled, while
 * ActualProtection is never serialized and is filled in when the car starts. DistSource entries
 * pair a name with a distance-source kind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace SelveVio.TELLEZA
{
    public partial class TELLEZACar
    {
        public TELLEZACar()
        {
            // The decoder has to exist before any property below is read or set, because their
            // accessors use CarImpl directly.
            CarImpl = new TELLEZADecoder(this);
        }

        [XmlElement] public AppSettings.Signature Protection { get; set; } = AppSettings.Signature.Empty;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeProtection() => Protection.Enabled;
        [XmlIgnore] public AppSettings.Signature ActualProtection { get; private set; } = AppSettings.Signature.Empty;
        [XmlAttribute] public string Name { get; set; }


        [XmlAttribute("IP")]
        [DefaultValue("")]
        public string ListenOnIP { get => CarImpl.ListenOnIP; set => CarImpl.ListenOnIP = value; }

        [XmlAttribute("Port")]
        [DefaultValue(0)]
        public ushort ListenOnPort { get => CarImpl.ListenOnPort; set => CarImpl.ListenOnPort = value; }

        [XmlAttribute("DirectLink")]
        [DefaultValue("")]
        public string DirectLinkName { get => CarImpl.DirectLink_Name; set => CarImpl.DirectLink_Name = value; }

        [XmlAttribute("Region")]
        [DefaultValue("")]
        public string DirectLinkRegion { get => CarImpl.DirectLink_Region; set => CarImpl.DirectLink_Region = value; }

        [XmlAttribute("Token")]
        [DefaultValue("")]
        public string DirectLinkToken { get => CarImpl.DirectLink_Token; set => CarImpl.DirectLink_Token = value; }

        [XmlElement("DistSource")]
        public List<DistSource> DistSources = new List<DistSource>();

        private string _UserConfigFolder = string.Empty;

        [XmlElement("DcpFolder")]
        [DefaultValue("")]
        public String UserConfigFolder
        {
            get => _UserConfigFolder;
            // The chained assignment stores the value here and also in the decoder. The getter
            // returns this stored value, not the decoder's temp-folder fallback that applies when
            // the value is empty.
            set => CarImpl.StreamConfigFolder = _UserConfigFolder = value;
        }

        [XmlElement("Setupsheet")]
        [DefaultValue("")]
        public String SetupsheetFilePath { get; set; } = string.Empty;

        /// <summary>
        /// True when a direct-link name is set, whatever the region or token.
        /// </summary>
        [XmlIgnore] public bool IsDirectLink => CarImpl.IsDirectLink;

        [XmlIgnore] public ulong StreamDcpIdent => CarImpl.StreamDcpIdent;
        [XmlIgnore] public DecoderState StreamState => CarImpl.StreamState;

        public event EventHandler BeginRecording;
    }

    [XmlType("DistSource")]
    public class DistSource
    {
        [XmlAttribute]
        public string Name;

        [XmlAttribute("Type")]
        public DistSourceKind DistSourceKind;
    }
}
