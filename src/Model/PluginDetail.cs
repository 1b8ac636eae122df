/*
 * Holds one installed extension's publisher, version, registration id, internal name and display
 * name, all as plain strings set once through the constructor. The setters allow later changes.
 */
namespace DiscoveryUtilityUI.Model
{
    class PluginDetail
    {
        private string publisherName;
        private string version;
        private string registrationId;
        private string extensionName;
        private string extensionDisplayName;


        /// <summary>
        /// Arguments are taken positionally and stored as given, so swapping two string arguments
        /// would go unnoticed by the compiler.
        /// </summary>
        public PluginDetail(string publisherName, string version,
            string registrationId, string extensionName, string extensionDisplayName)
        {
            this.publisherName = publisherName;
            this.version = version;
            this.registrationId = registrationId;
            this.extensionName = extensionName;
            this.extensionDisplayName = extensionDisplayName;
        }

        public string PublisherName { get => publisherName; set => publisherName = value; }
        public string Version { get => version; set => version = value; }
        public string RegistrationId { get => registrationId; set => registrationId = value; }
        public string ExtensionName { get => extensionName; set => extensionName = value; }
        public string ExtensionDisplayName { get => extensionDisplayName; set => extensionDisplayName = value; }
    }
}
