// Stand-in for ValheimPlus's loaded settings (Configuration.Current): the sections its chest search follows, each with its IsEnabled switch.
namespace ValheimPlus.Configurations
{
    public class Configuration
    {
        public static Configuration Current { get; set; } = new Configuration();

        public CraftFromChestConfiguration CraftFromChest { get; set; } = new CraftFromChestConfiguration();
        public AutoStackConfiguration AutoStack { get; set; } = new AutoStackConfiguration();
    }

    public class CraftFromChestConfiguration
    {
        public bool IsEnabled { get; set; }
        public float range { get; set; } = 20f;
        public bool ignorePrivateAreaCheck { get; set; }
    }

    public class AutoStackConfiguration
    {
        public bool IsEnabled { get; set; }
        public float autoStackAllRange { get; set; } = 10f;
        public bool autoStackAllIgnorePrivateAreaCheck { get; set; }
        // Seconds to wait for a container's owner to answer.
        public float replyTimeout { get; set; } = 1f;
    }
}
