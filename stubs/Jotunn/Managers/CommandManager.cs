// Stand-in for Jotunn's CommandManager: the mods' console commands, put into the game's console command table.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        static CommandManager instance;
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();

        public static CommandManager Instance => instance ??= new CommandManager();

        // The command runs when a console runs a line starting with its name, and gets the words after it.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrWhiteSpace(cmd.Name) || cmd.Name.Contains(' '))
            {
                Log.LogWarning("Console command without a usable name not added");
                return;
            }
            if (commands.Any(c => string.Equals(c.Name, cmd.Name, System.StringComparison.OrdinalIgnoreCase))
                || Terminal.commands.ContainsKey(cmd.Name))
            {
                Log.LogWarning("Console command " + cmd.Name + " already exists, not added");
                return;
            }
            commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()), cmd.IsCheat);
        }
    }
}
