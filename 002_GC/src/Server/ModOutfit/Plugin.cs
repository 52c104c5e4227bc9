/*
 * Registers the outfit module with the core module when the plugin loads, binds the outfit, set
 * and wardrobe settings, applies its Harmony patches and adds its entries to the menu group. The
 * static Module field keeps the registration that later steps and Update use. Update drives the
 * wardrobe window each frame through Module.Guard, and skips it when the game runs without
 * graphics.
 */
using BepInEx;
using GC.Server.Ladder;
using GC.Server.ModTiere;
using GC.Server.Outfit;
using GC.Shared;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.Server.ModOutfit;

[BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("sollavex.gc.kern")]
[BepInDependency("sollavex.gc.tiere", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("sollavex.gc.vorratsleiste", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    internal static GcModule Module;

    private void Awake()
    {
        // Module is assigned first because every later step in Awake, and Update, calls through
        // it.
        Module = GcKern.Register(this, Logger, GcMod.Info);

        Outfits.Init(Config, Logger);
        Sets.Init(Config);
        WardrobeWindow.Init(Config);
        Wardrobes.Init();
        Module.TakeOverOldSettings();
        // IsOn is a delegate, so each call reads the current value of Outfits.Enabled rather than
        // the value at load time.
        Module.IsOn = () => Outfits.Enabled.Value;

        GcMod.PatchAll(new Harmony(GcMod.Guid));

        // Each key gets the "gcof_" prefix before lookup, so "sets" is looked up as "gcof_sets".
        Module.MenuGroup(key => GcLoc.Get("gcof_" + key))
            .Main("enabled", Outfits.Enabled)
            .Main("sets", Sets.Enabled);
    }

    // Takt der Oberflaeche; ohne Grafik gibt es kein Fenster, das seinen Inhalt ziehen muesste.
    private void Update()
    {
        if (Gc.IsHeadless) return;
        Module.Guard("Kleiderschrank", WardrobeWindow.Tick);
    }
}

internal static class GcMod
{
    public const string Id = "outfit";
    public const string Guid = "sollavex.gc.outfit";
    public const string Name = "GC_Outfit";
    public const string Version = "1.11.0";
    public const int Stufe = 1;

    /// <summary>
    /// The arrow body builds a new GcModInfo on every access.
    /// </summary>
    public static GcModInfo Info => new()
    {
        Id = Id,
        Guid = Guid,
        Name = Name,
        Version = Version,
        Stufe = Stufe,
        Seite = GcSeite.Alle,
        Braucht = System.Array.Empty<string>(),
        Partner = new[]
        {
            "tiere", "vorratsleiste"
        },
        Fremd = System.Array.Empty<string>(),
        AlteConfig = "",
        Ausgleich = 0f
    };

    /// <summary>
    /// Only the classes listed here are patched, in this order; a new patch class has no effect
    /// until it is added to this array.
    /// </summary>
    public static readonly System.Type[] PatchTypes =
    {
        typeof(OutfitLoadPatch),
        typeof(OutfitLookPatch),
        typeof(OutfitSavePatch),
        typeof(SetDropPatch),
        typeof(SetLeavePatch),
        typeof(SetLoadPatch),
        typeof(SetMoveOutPatch),
        typeof(SetMoveWithinPatch),
        typeof(SetSavePatch),
        typeof(WardrobeContainerPatch),
        typeof(WardrobeDropPatch),
        typeof(WardrobeHidePatch),
        typeof(WardrobeRightClickPatch),
        typeof(WardrobeSelectPatch),
        typeof(WardrobeShowPatch),
    };

    // Was nicht eingespielt wurde; an diesem Fehlen steht ein verlorenes Funktionsstueck.
    public static readonly System.Collections.Generic.List<string> FailedPatches = new();

    // Jede Klasse einzeln einspielen; ein Fehler kostet nur deren Funktion.
    public static void PatchAll(Harmony harmony)
    {
        foreach (var type in PatchTypes) {
            // Each class is patched inside its own try, so an exception in one class leaves the
            // classes before and after it applied.
            try { harmony.CreateClassProcessor(type).Patch(); }
            catch (System.Exception failure) {
                // The short type name is recorded, while the log line carries the full name and
                // the exception.
                FailedPatches.Add(type.Name);
                BepInEx.Logging.Logger.CreateLogSource(Name)
                    .LogError($"Patch {type.FullName} nicht eingespielt, diese Funktion fehlt: {failure}");
            }
        }
    }
}
