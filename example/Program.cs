/*
 * Plays one scenario: its lines come from the named file or, without one, from standard input, and
 * the plug-in's config lives in the given folder or in a new, empty temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WeldeNo.Example
{
    /// <summary>dotnet run --project example -- [--config DIR] FILE (standard input without FILE)</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = null, file = null;
            // A later file argument replaces an earlier one, and a trailing --config with nothing
            // after it is taken as the file name.
            for (int i = 0; i < args.Length; i++) { if (args[i] == "--config" && i + 1 < args.Length) config = args[++i]; else file = args[i]; }
            if (config == null) { config = Path.Combine(Path.GetTempPath(), "siege-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(config); }
            ScenarioRunner.Run(file == null ? ReadAll(Console.In) : File.ReadLines(file), config);
            return 0;
        }
        static IEnumerable<string> ReadAll(TextReader reader) { string line; while ((line = reader.ReadLine()) != null) yield return line; }
    }
}
