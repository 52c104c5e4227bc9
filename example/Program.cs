// The start: does the host's part (the game with BepInEx) and no more. It sets the BepInEx root folder, runs the
// mod switch's preloader and then the Chainloader over the plug-in assemblies, starts the game's world, then ticks frames and hands each line read from
// standard input to the game's console.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GC.Example
{
    public static class Host
    {
        // The plug-in assemblies the Chainloader looks through: Jotunn, DeepTip, ValheimPlus, EpicLoot, GC_Kern and GC_Server.
        public static readonly Assembly[] Plugins =
        {
            typeof(Jotunn.Main).Assembly, typeof(DeepTip.Api).Assembly, typeof(ValheimPlus.ValheimPlusPlugin).Assembly, typeof(EpicLoot.API).Assembly,
            typeof(GC.Shared.GcKern).Assembly,
            Assembly.Load("GC_Server"),
        };

        // Loads the plug-ins and starts the world with a local player, as the game does after its start screen.
        public static void Start(string root)
        {
            Paths.SetRoot(root);
            GC.Kern.ModSwitchPreloader.Initialize();
            Chainloader.Start(Plugins);
            GameHost.StartWorld();
            Engine.Tick();
        }

        public static int Main(string[] args)
        {
            Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            GameHost.ConsoleLine += line => System.Console.WriteLine("> " + line);
            string input;
            while ((input = System.Console.ReadLine()) != null && input.Trim() != "quit")
            {
                if (input.Trim().Length > 0) GameHost.RunCommand(input.Trim());
                for (int i = 0; i < 10; i++) Engine.Tick();
            }
            return 0;
        }
    }
}
