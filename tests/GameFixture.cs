using System;
using System.IO;
using System.Linq;
using MellaVio.Example;

namespace MellaVio.Tests
{
    /// <summary>
    /// ToyRegistrar keeps its state in statics, so the plug-in loads once: in a fresh game folder
    /// whose settings file is written first, in a world that lacks the currency item RWc_Snake.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        private const string Settings =
            "[General]\n" +
            "CustomHammerTab =  Toys \n" +
            "[Toy Visibility]\n" +
            "RWtoys_cone = false\n" +
            "[Comfort Levels]\n" +
            "RWtoys_Cat = -3\n" +
            "[Build Costs]\n" +
            "RWtoys_train = [Wood][2] [Stone][3]\n" +
            "RWtoys_Telescope = [Wood][1][Stone][1][Resin][1][Wood][1]\n" +
            "RWtoys_Rocket = [Wood][1][Stone][1][Resin][1][Wood][1][Stone][1]\n" +
            "RWtoys_Boat = [Wood][0]\n" +
            "RWtoys_Dog = [RWc_Deer]\n" +
            "RWtoys_musketeer = [Wood][2.5]\n" +
            "RWtoys_Clown = [Gold][5]\n";

        private readonly string gameFolder = Path.Combine(Path.GetTempPath(), "MellaVioTests-" + Guid.NewGuid().ToString("N"));

        public GameFixture()
        {
            ConfigPath = Path.Combine(gameFolder, "BepInEx", "config", "MellaVio.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, Settings);
            Directory.SetCurrentDirectory(gameFolder);
            StartLog = Capture(() => Host.Start(Host.CurrencyItems.Where(item => item != "RWc_Snake")));
        }

        public string ConfigPath { get; }

        public string StartLog { get; }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(gameFolder, true);
        }

        /// <summary>
        /// What the action prints; a sound shows as a "Sound:" line.
        /// </summary>
        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
