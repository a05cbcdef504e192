using System.Xml.Serialization;

namespace SelveVio
{
    public partial class AppSettings
    {
        /// <summary>
        /// The cars configuration (ServiceConfig) that Program loads; a relative path lies beside the settings file.
        /// </summary>
        [XmlElement]
        public string ConfigurationFile { get; set; } = "SelveVio.config";

        [XmlIgnore]
        public string ConfigurationFilePath => Path.GetFullPath(Path.Combine(typeof(AppSettings).Assembly.Location, "..", ConfigurationFile));

        /// <summary>
        /// Host that the UI's connectivity status pings once a second.
        /// </summary>
        [XmlElement]
        public string ConnectivityTestHost { get; set; } = "127.0.0.1";
    }
}
