/*
 * Provides a cheat-only console command that either lists all unique pieces or creates one and
 * hands it to the local player. A name is matched case-insensitively against ids, against keys, or
 * as an id with the "gc_" prefix left off. Quality comes from the second argument and defaults to
 * 1. The item goes into the inventory, or is dropped in front of the player when AddItem fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;

namespace GC.Server.Leash
{
    /// <summary>
    /// `gc_einzigartig [ID oder Name] [Qualität 1–4]` in cheat mode: brings
    /// any of the unique leash, whistle or saddle pieces into the inventory
    /// with its definition as-is, for testing. Without a name it lists the
    /// pieces and their ids; a misspelled name gets a hint. An overfull
    /// inventory drops the piece in front of the player.
    /// </summary>
    internal sealed class UniqueCommand : ConsoleCommand
    {
        public override string Name => "gc_einzigartig";

        public override string Help => "GC_Server: einzigartige Leine, Pfeife oder Sattel ins Inventar (Test), ohne Angabe Liste aller Stücke";

        public override bool IsCheat => true;

        /// <summary>
        /// Ids become the console's completion options, so tab completion offers the exact ids.
        /// </summary>
        public override List<string> CommandOptionList() =>
            LeashMagic.AllUniques().Select(u => u.Id).ToList();

        public override void Run(string[] args)
        {
            var console = global::Console.instance;
            var player = Player.m_localPlayer;

            if (args.Length == 0)
            {
                foreach (var u in LeashMagic.AllUniques())
                    console.Print(u.Id + " (" + u.Kind + ", " + Localize("$gc_leg_" + u.Key) + ") auf " + u.Prefab);
                console.Print("Aufruf: gc_einzigartig <ID oder Name> [Qualität 1–4]");
                return;
            }

            var wanted = args[0].Trim().ToLowerInvariant();
            // For example, input "Foo" is lowered to "foo" and matches an Id "GC_Foo" through the
            // prefix test. Keys are compared against the lowered input without lowering the key,
            // so only a lowercase key can match.
            var unique = LeashMagic.AllUniques().FirstOrDefault(u =>
                u.Id.ToLowerInvariant() == wanted
                || u.Key == wanted
                || u.Id.ToLowerInvariant() == "gc_" + wanted);
            if (unique == null)
            {
                console.Print("gc_einzigartig: „" + args[0] + "“ gibt es nicht. Ohne Angabe zeigt der Befehl alle Stücke.");
                return;
            }

            // The player check comes after the name lookup, so an unknown name is reported even
            // before entering a world.
            if (player == null)
            {
                console.Print("gc_einzigartig: Erst in die Welt.");
                return;
            }

            // Missing or non-numeric input falls back to 1; any parsed integer, including 0 or
            // negative, is passed on to CreateUnique.
            int quality = args.Length > 1 && int.TryParse(args[1], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int q) ? q : 1;
            var item = LeashMagic.CreateUnique(unique, quality, out string problem);
            if (item == null)
            {
                console.Print("gc_einzigartig: " + unique.Id + " nicht angelegt: " + problem);
                return;
            }

            if (player.GetInventory().AddItem(item))
            {
                // Reports the quality stored on the created item rather than the typed argument.
                console.Print(string.Format("gc_einzigartig: {0} ({1}, Qualität {2}) liegt im Inventar.",
                    Localize("$gc_leg_" + unique.Key), unique.Kind, item.m_quality));
            }
            else
            {
                var t = player.transform;
                // Drops the whole stack one unit ahead of and one unit above the player's
                // position.
                ItemDrop.DropItem(item, item.m_stack, t.position + t.forward + UnityEngine.Vector3.up, t.rotation);
                console.Print("gc_einzigartig: Inventar voll, " + unique.Id + " liegt vor dir.");
            }
        }

        /// <summary>
        /// Returns the raw token while no Localization instance exists.
        /// </summary>
        private static string Localize(string text) =>
            Localization.instance == null ? text : Localization.instance.Localize(text);
    }
}
