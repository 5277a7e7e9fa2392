using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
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
        public static string PluginDir => Path.GetDirectoryName(typeof(ClockDaddyPlugin).Assembly.Location);

        /// <summary>The labels the last frame drew, buttons left out.</summary>
        public static Drawn[] Labels => GUI.Drawn.Where(d => d.text != null && !d.button).ToArray();

        public string Run(params string[] lines)
        {
            int from = _out.GetStringBuilder().Length;
            foreach (var line in lines) Host.Run(line);
            return _out.ToString().Substring(from);
        }

        /// <summary>A value as the settings file holds it.</summary>
        public static string Saved(string section, string key) =>
            Regex.Match(File.ReadAllText(ConfigPath), @"\[" + Regex.Escape(section) + @"\][^\[]*?\n" + Regex.Escape(key) + " = (.*)").Groups[1].Value;

        public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
    }
}
