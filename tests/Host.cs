using System;
using System.Collections.Generic;
using System.IO;
using WeldeNo.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeNo.Tests
{
    /// <summary>Plays a scenario through the example's runner and returns what it printed.</summary>
    static class Host
    {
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
