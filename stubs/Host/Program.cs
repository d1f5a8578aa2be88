// The host program: `dotnet run --project stubs/Host -- [--multiplayer] [--trace] [--script FILE] ENEMY...`
using System;
using System.Collections.Generic;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool multiplayer = false, trace = false;
            string script = null;
            var enemies = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--multiplayer") multiplayer = true;
                else if (args[i] == "--trace") trace = true;
                else if (args[i] == "--script") script = args[++i];
                else enemies.Add(args[i]);
            }
            using var level = new Level(enemies, multiplayer, trace, Console.Out);
            foreach (string line in script == null ? new[] { "frames 1", "show" } : File.ReadAllLines(script))
            {
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line.Trim());
                level.Run(line);
            }
            return 0;
        }
    }
}
