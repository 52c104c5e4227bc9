// Stand-in for the mod DeepTip (sollavex.deeptip): its plug-in, so that hard dependencies on it are met.
using BepInEx;

namespace DeepTip
{
    [BepInPlugin("sollavex.deeptip", "DeepTip", "1.0.0")]
    public class DeepTipPlugin : BaseUnityPlugin
    {
    }
}
