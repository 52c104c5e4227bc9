/*
 * Loads the breeding limit as its own BepInEx plugin. Awake registers with the core module, hands
 * the logger and module to ServerPlugin, binds the settings, takes over the old settings file,
 * applies the two patches and builds the menu group. GcMod holds the identity, module info and
 * patch list used by these steps.
 */
using BepInEx;
using GC.Server.Leash;
using GC.Shared;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.Server.ModZuchtgrenze;

// The own breeding limit alone: texts come from the gcsv translation keys, the old settings file is taken over.
[BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("sollavex.gc.kern", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("sollavex.gc.tiere", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    internal static GcModule Module;

    private void Awake()
    {
        // Registration comes first because ServerPlugin and the later steps use the returned
        // module.
        Module = GcKern.Register(this, Logger, GcMod.Info);
        ServerPlugin.Log = Logger;
        ServerPlugin.Module = Module;
        Harmony harmony = new Harmony(GcMod.Guid);

        // The settings are bound before the module's switch and menu, which read these entries.
        BreedLimit.Init(Config);

        Module.TakeOverOldSettings();
        Module.IsOn = () => BreedLimit.Enabled.Value;

        GcMod.PatchAll(harmony);

        // Menu labels come from the gcsv_ translation keys. The two leash-share entries also get a
        // check on whether the tiere module is loaded.
        Module.MenuGroup(key => GcLoc.Get("gcsv_" + key), null)
            .Main("breed", BreedLimit.Enabled)
            .Sub("breed_factor", BreedLimit.LimitFactor, 0.1, " ×")
            .Sub("breed_radius", BreedLimit.RadiusFactor, 0.1, " ×")
            .Sub("breed_leashed", BreedLimit.LeashedCount, 0.1, "", null, "", () => GcKern.ModLoaded("tiere"))
            .Sub("breed_chicken_factor", BreedLimit.ChickenLimitFactor, 0.1, " ×")
            .Sub("breed_chicken_radius", BreedLimit.ChickenRadiusFactor, 0.1, " ×")
            .Sub("breed_chicken_leashed", BreedLimit.ChickenLeashedCount, 0.1, "", null, "", () => GcKern.ModLoaded("tiere"));
    }
}

internal static class GcMod
{
    public const string Id = "zuchtgrenze";
    public const string Guid = "sollavex.gc.zuchtgrenze";
    public const string Name = "GC_Zuchtgrenze";
    public const string Version = "1.11.0";
    public const int Stufe = 4;

    /// <summary>
    /// Builds a new info object on each access.
    /// </summary>
    public static GcModInfo Info => new GcModInfo
    {
        Id = Id,
        Guid = Guid,
        Name = Name,
        Version = Version,
        Stufe = Stufe,
        Seite = GcSeite.Alle,
        Braucht = System.Array.Empty<string>(),
        Partner = new[] { "tiere" },
        Fremd = System.Array.Empty<string>(),
        AlteConfig = "sollavex.gc_server.cfg",
        Ausgleich = 1.0f
    };

    public static readonly System.Type[] PatchTypes =
    {
        typeof(BreedLimitLogPatch),
        typeof(BreedLimitPatch)
    };

    /// <summary>
    /// Names of patch classes that could not be applied.
    /// </summary>
    public static readonly System.Collections.Generic.List<string> FailedPatches =
        new System.Collections.Generic.List<string>();

    /// <summary>
    /// Each patch class is applied on its own, so one that fails is logged and recorded in
    /// FailedPatches while the others still load.
    /// </summary>
    public static void PatchAll(Harmony harmony)
    {
        foreach (System.Type patchType in PatchTypes)
        {
            try
            {
                harmony.CreateClassProcessor(patchType).Patch();
            }
            catch (System.Exception error)
            {
                FailedPatches.Add(patchType.Name);
                BepInEx.Logging.Logger.CreateLogSource(Name)
                    .LogError($"Patch {patchType.FullName} nicht eingespielt, diese Funktion fehlt: {error}");
            }
        }
    }
}
