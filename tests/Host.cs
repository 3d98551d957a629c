using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WeldeNo.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeNo.Tests
{
    /// <summary>Plays a scenario through the example's runner and returns what it printed.</summary>
    static class Host
    {
        public const string Open = "key LeftAlt S\nclick Enable Siege\n";
        public static string Repeat(string line, int count) { return string.Concat(Enumerable.Repeat(line + "\n", count)); }
        /// <summary>What the n-th (from 1) show or units command printed.</summary>
        public static string Shown(string output, int n) { return output.Split("> show\n")[n].Split("\n> ")[0]; }
        public static string Listed(string output, int n) { return output.Split("> units\n")[n].Split("\n> ")[0]; }
        public static string NewConfig() { var dir = Path.Combine(Path.GetTempPath(), "siege-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
        public static string Run(string script, string configDir = null) { return Run(script.Split('\n'), configDir); }
        /// <summary>The runner reads the lines one at a time, so a test's own iterator can act between them.</summary>
        public static string Run(IEnumerable<string> lines, string configDir = null)
        {
            var output = new StringWriter(); var previous = Console.Out; Console.SetOut(output); var dir = configDir ?? NewConfig();
            try { ScenarioRunner.Run(lines, dir); } finally { Console.SetOut(previous); if (configDir == null) Directory.Delete(dir, true); }
            return output.ToString();
        }
    }
}
