using System.IO;
using BepInEx;
using Xunit;

// The plug-in's static state is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClockDaddy.Tests
{
    /// <summary>A fresh game folder and example host; Run feeds it commands and returns what it printed.</summary>
    internal sealed class World
    {
        private readonly StringWriter _out = new StringWriter();

        public World(string mode = null, string oldConfig = null, string config = null)
        {
            Paths.GameRootPath = Directory.CreateTempSubdirectory("clockdaddy").FullName;
            Directory.CreateDirectory(Paths.ConfigPath);
            if (oldConfig != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.zallevel.clockdaddy.cfg"), oldConfig);
            if (config != null) File.WriteAllText(ConfigPath, config);
            Host = new Host(_out, mode);
        }

        public Host Host { get; }
        public string Output => _out.ToString();
        public static string ConfigPath => Path.Combine(Paths.ConfigPath, "com.braderix.clockdaddy.cfg");

        public string Run(params string[] lines)
        {
            int from = _out.GetStringBuilder().Length;
            foreach (var line in lines) Host.Run(line);
            return _out.ToString().Substring(from);
        }
    }
}
