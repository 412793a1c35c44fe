// The stand-in game session: Valheim with the plugin installed, cut down to what the plugin's jobs need.
using System;
using System.Linq;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var session = new Session(args.Contains("--blood-pack"));
            System.Console.WriteLine("> Ready. Type console commands (dm_status, ...), spawn, look, hit, press, equip, set, leave, wait or quit.");
            string line;
            while ((line = System.Console.ReadLine()) != null && session.Run(line))
            {
            }
        }
    }
}
