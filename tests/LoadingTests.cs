/*
 * Starts the program with fresh and edited config folders. It checks the startup log line with no
 * warnings or errors and the collapsed Alt+S menu with its pointer target. It also checks that
 * every setting is written with a description and is read back on the next run, including an
 * out-of-range value.
 */
using System.IO;
using Xunit;

namespace WeldeNo.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadsReadyAndAltSShowsThePanelWithItsPointerTarget()
        {
            var output = Host.Run("key LeftAlt S\nshow");
            Assert.Contains("[Info   :Siege Mod] [Siege] v0.2.1 ready; custom and endless waves; Alt+S menu; battle movement hooks inactive.", output);
            Assert.DoesNotContain("[Warning", output);
            Assert.DoesNotContain("[Error", output);
            Assert.Contains("menu: (x:794, y:80, width:470, height:92)\n  SIEGE\n  [Hide]\n  [ ] Enable Siege\n", output);
            Assert.Contains("pointer target Menu pointer target: active (x:794, y:80, width:470, height:92)", output);
        }

        [Fact]
        public void ConfigHoldsEverySettingAndIsReadBack()
        {
            var dir = Host.NewConfig(); var file = Path.Combine(dir, "melsavel.tabs.siege.cfg");
            // An empty script is enough for the run to write its config file into dir.
            Host.Run("", dir);
            var text = File.ReadAllText(file);
            // Counts are per line; lines holding " = " that start "## 0 = " are not settings,
            // which leaves 14 settings to match the 14 "## " lines.
            Assert.Equal(14, Count(text, " = ") - Count(text, "## 0 = "));
            Assert.Equal(14, Count(text, "## "));
            Assert.Contains("## Number of custom waves (1-20).\nCount = 10\n", text);
            File.WriteAllText(file, text.Replace("Count = 10", "Count = 3").Replace("Enabled = false", "Enabled = true"));
            var output = Host.Run("key LeftAlt S\nshow", dir);
            Assert.Contains("  [x] Enable Siege\n", output);
            Assert.Contains("  Number of waves: 3\n", output);
            // Written from the original text, so the Count and Enabled edits are dropped and
            // Enable Siege must be clicked again; 99999999999 exceeds a 32-bit int, and the menu
            // must show the default of 4.
            File.WriteAllText(file, text.Replace("UnitsPerTick = 4", "UnitsPerTick = 99999999999"));
            Assert.Contains("  Spawns per tick: 4\n", Host.Run("key LeftAlt S\nclick Enable Siege\nclick Advanced\nshow", dir));
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A line holding part twice still counts once.
        /// </summary>
        static int Count(string text, string part) { int count = 0; foreach (var line in text.Split('\n')) if (line.Contains(part)) count++; return count; }
    }
}
