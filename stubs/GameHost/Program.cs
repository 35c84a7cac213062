// Stand-in for the game and its script host: GameHost.exe [GAMEDIR] runs the mod from GAMEDIR/scripts
// (default: the exe's folder) and reads commands from standard input until its end or quit.
using System;
using System.IO;
using GTA;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory;
            if (!Directory.Exists(dir)) { Console.Error.WriteLine("[error] no game folder: " + dir); return 2; }
            Directory.SetCurrentDirectory(dir); // the mod's relative paths (scripts\ViceProgress.bin) land here
            var host = new Host(".", Console.WriteLine);
            Sim.TexturesDir = "textures";
            host.Start();
            host.Run(Console.In);
            Sim.Output = null; // script threads parked in Wait are aborted at exit: not the player's business
            return 0;
        }
    }
}
