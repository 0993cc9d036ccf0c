// Stand-in for the game's script host: loads the scripts of a folder the way the host does (their own
// application domain, based in that folder) and reads commands on standard input, one a line:
//   frames N | control NAME | key NAME [shift] [alt] [ctrl] | global N [VALUE] | type TEXT | cancel
//   select ROW | thread NAME COUNT | input pad|keyboard | recorded | quit
// After each frame it prints what the player would see.
using System;
using System.IO;

namespace GameHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: GameHost.exe SCRIPTS_FOLDER < commands");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            AppDomain domain = AppDomain.CreateDomain("scripts", null, new AppDomainSetup { ApplicationBase = folder });
            var scripts = (SHVDN.ScriptDomain)domain.CreateInstanceFromAndUnwrap(
                typeof(SHVDN.ScriptDomain).Assembly.Location, typeof(SHVDN.ScriptDomain).FullName);
            Console.Write(scripts.Load(folder));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.Write(scripts.Command(line));
                Console.Out.Flush();
                if (line.Trim() == "quit") break;
            }
            return 0;
        }
    }
}
