// Stand-in for Jotunn's ConfigurationManagerAttributes: the tag on a config entry that says how a settings menu shows it.
namespace Jotunn.Configs
{
    // Settings menus read these members by name; a null member means "not set".
    public class ConfigurationManagerAttributes
    {
        // Only an admin may change the entry; its value is pushed from the server to the clients.
        public bool IsAdminOnly;
        public bool? Browsable;
        public string Category;
        public string DispName;
        public string Description;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? HideDefaultButton;
    }
}
