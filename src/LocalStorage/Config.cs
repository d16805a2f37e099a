/*
 * Holds the plugin's connection and version settings as an XML-serializable object whose root
 * element is named config, with each property written as a child element. CreateDefault builds a
 * fresh instance and fills its two version fields from the host application and from this plugin's
 * assembly.
 */
using System.Xml.Serialization;

namespace Brarovo.Front.Api.EfstaAt.LocalStorage
{
    [XmlRoot("config")]
    public sealed class Config
    {
        [XmlElement]
        public string Host { get; set; } = "localhost";

        [XmlElement]
        public int Port { get; set; } = Helpers.SettingsHelpers.DefaultPortNumber;

        [XmlElement]
        public string ImageUrl { get; set; } = "https://www.vendor.example/logo.png?width=500&height=156";
        [XmlElement]
        public string LastAppVersion { get; set; }


        [XmlElement]
        public string LastPluginVersion { get; set; }

        public static Config CreateDefault()
        {
            return new Config
            {
                LastAppVersion = PluginContext.Integration.GetApplicationVersion(),
                LastPluginVersion = Helpers.AssemblyHelpers.GetPluginVersion()
            };
        }
    }
}
