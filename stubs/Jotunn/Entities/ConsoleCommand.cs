// Stand-in for Jotunn's ConsoleCommand: a mod's own console command, registered with the CommandManager.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        // The word typed in the console.
        public abstract string Name { get; }
        public abstract string Help { get; }
        // A cheat runs only where the game's console allows cheats.
        public virtual bool IsCheat => false;

        // Called with the words typed after the command's name.
        public abstract void Run(string[] args);

        // The values the console offers to complete the first argument.
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
