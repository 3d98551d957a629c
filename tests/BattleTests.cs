/*
 * Drives the plug-in through scripted host sessions and checks what they print: log lines, the
 * menu text printed by show and the unit rows printed by units, which Host.Shown and Host.Listed
 * pick out by their order. Each script places Blue and Red units, runs Host.Open, sets waves and
 * options by clicking, starts the battle, then waits or kills units. Where a step is not a script
 * line, a test hands Host.Run an iterator instead, whose code runs between the lines it yields:
 * turning siege mode off, marking another game mode as present, or checking Harmony patches after
 * quitting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace MelsavelEndlessSurvival
{
    /// <summary>Stands for another game-mode plug-in, found by its type name.</summary>
    public class Plugin { public static object instance; }
}

namespace WeldeNo.Tests
{
    /// <summary>Rounds, waves, spawning, victory, failure, reset and unload, in battle.</summary>
    public class BattleTests
    {
        /// <summary>
        /// OneWave and TwoWaves are one "click -" apart; being static readonly rather than const,
        /// they can't be InlineData arguments, so cases name them through {one} and {two}, which
        /// the test replaces.
        /// </summary>
        static readonly string OneWave = Host.Repeat("click -", 9), TwoWaves = Host.Repeat("click -", 8);
        const string Army = "place Blue Shield 10 0\nplace Red Knight -20 0\nplace Red Knight -20 5\n";
        /// <summary>
        /// Counts non-overlapping occurrences: "a | hidden | b | hidden |" split on "| hidden |"
        /// gives three parts, so 2.
        /// </summary>
        static int Count(string text, string part) { return text.Split(part).Length - 1; }

        [Fact]
        public void BattleStartHidesWaveTemplatesAndTheirCrew()
        {
            var output = Host.Run("place Blue Shield 10 0\nplace Red Knight -20 0\nplace Red Cannon -20 8 base Leg_Tank crew 2\n" + Host.Open + OneWave + "click Waves\naltclick -20 0\naltclick -20 8\nbattle\nunits");
            Assert.Contains("[Siege] Battle movement hooks active.", output);
            Assert.Contains("[Siege] Custom siege prepared: Red attacks.", output);
            Assert.Contains("[Siege] Concealed 2 mounted crew unit(s) alongside their assigned wave cannon(s).", output);
            Assert.Contains("[Siege] Battle started; first wave after 10 seconds.", output);
            // The four hidden rows are the two Red wave templates plus the cannon's two crew,
            // hidden along with it.
            Assert.Equal(4, Count(Host.Listed(output, 1), "| hidden |"));
            Assert.Contains("Red Cannon Crew", Host.Listed(output, 1));
        }

        [Theory]
        [InlineData("")]
        [InlineData(Host.Open + "leave\n")]
        public void WithSiegeOffOrOutsideASandboxTheBattleIsTheGamesOwn(string before)
        {
            var output = Host.Run(Army + before + "battle\nwait 6");
            // With nothing or a leave after Host.Open, no siege round is prepared and the game's
            // own elimination decides the battle.
            Assert.DoesNotContain("siege prepared", output);
            Assert.Contains("Winner: Blue (Elimination)", output);
        }

        [Theory]
        [InlineData("place Red Knight -20 0\n{two}click Waves\naltclick -20 0\n", "Wave 2 has no attackers. Fill it or reduce wave count.")]
        [InlineData("place Red Knight -20 0\n" + "{one}click Waves\naltclick -20 0\nremove Red 1\n", "Missing units in attacker wave 1")]
        [InlineData("click Endless Siege\n", "Place at least one valid attacker roster unit.")]
        [InlineData("place Red Knight -20 0\nclick Endless Siege\nclick Roster\nclick +1 2\n", "Set a positive-weight attacker type to first wave 1.")]
        [InlineData("place Red Knight -20 0\nclick Defender reinforcements\n{one}click Waves\naltclick -20 0\nclick Defenders 2\naltclick 10 0\n", "Leave at least one defender outside the reinforcement groups.")]
        public void EachRuleOfPrepareStopsTheRoundAndRestoresTheGamesVictory(string setup, string message)
        {
            // "wait 0.5" lets the refused start settle before show and units read the state; the
            // last wait gives the game's own victory room to appear.
            var output = Host.Run("place Blue Shield 10 0\n" + Host.Open + setup.Replace("{one}", OneWave).Replace("{two}", TwoWaves) + "battle\nwait 0.5\nshow\nunits\nwait 5");
            Assert.Contains("  Siege stopped: " + message + " | Native victory restored.\n", Host.Shown(output, 1));
            Assert.DoesNotContain("| hidden |", Host.Listed(output, 1));
            Assert.DoesNotContain("Battle movement hooks active", output);
            Assert.Contains("(Elimination)", output);
        }

        [Fact]
        public void CustomWavesWaitForAClearFieldAndTheDefendersWinAfterTheLast()
        {
            var output = Host.Run("place Blue Shield 14 0\nplace Blue Archer 10 5\nplace Red Knight -40 0\nplace Red Knight -40 5\n" + Host.Open + "click Defender reinforcements\n" + TwoWaves
                + "click -5\nclick -5\n" + Host.Repeat("click -5 2", 8) + "click Waves\naltclick -40 0\nclick \"2: 0\"\naltclick -40 5\nclick Defenders 2\naltclick 10 5\n"
                + "click Defenders\naltclick 14 0\nclick Apply hold position\n"
                + "battle\nwait 1\nwait 7\nshow\nkill Red\nwait 1\nshow\nwait 5\nunits\nkill Red\nwait 0.5\nshow");
            Assert.Contains("[Siege] Dispatching custom wave 1 with 1 attackers.", output);
            Assert.Contains("[Siege] Wave 1 deployed; planned units=1; relocated=0; deferred attempts=0", output);
            Assert.Contains("  Waiting for attackers to be eliminated\n", Host.Shown(output, 1));
            // Nothing before the first kill may mention wave 2: while waiting is on, the second
            // wave holds back until the field is clear.
            Assert.DoesNotContain("wave 2", output.Split("> kill Red")[0]);
            Assert.Contains("  Next wave: 4s\n", Host.Shown(output, 2));
            var second = Host.Listed(output, 1);
            // Listing order is taken as spawn order: the first Blue Archer row after the first
            // hidden row must come before the last Red Knight row; the listing needs a hidden row,
            // since IndexOf from -1 throws.
            Assert.True(second.IndexOf("Blue Archer", second.IndexOf("| hidden |")) < second.LastIndexOf("Red Knight"), "the defender group spawns before its wave");
            Assert.Contains("[Siege] Blue wins! Waves deployed: 2 | Waves survived: 2", output);
            Assert.Contains("Winner: Blue (Siege)", output);
            Assert.Contains("  Blue wins! Waves deployed: 2 | Waves survived: 2\n  Sent: 2 attackers / 1 defenders | Survived: 2 waves\n", Host.Shown(output, 3));
        }

        [Fact]
        public void WithoutWaitingTheIntervalSendsTheNextWaveAndLosingAllDefendersEndsTheRound()
        {
            var output = Host.Run("place Blue Shield 14 0\nplace Red Knight -40 0\nplace Red Knight -40 5\n" + Host.Open + TwoWaves + "click -5\nclick -5\n" + Host.Repeat("click -5 2", 8)
                + "click Wait until attackers are eliminated\nclick Waves\naltclick -40 0\nclick \"2: 0\"\naltclick -40 5\nbattle\nwait 6.5\nshow\nkill Blue\nwait 0.5");
            // With waiting off, wave 2 goes out on the interval while wave 1's knight still lives,
            // so show counts two attackers.
            Assert.Contains("[Siege] Dispatching custom wave 2 with 1 attackers.", output);
            Assert.Contains("  ATTACKERS  2\n", Host.Shown(output, 1));
            Assert.Contains("  Final wave: clear remaining attackers\n", Host.Shown(output, 1));
            Assert.Contains("[Siege] Red wins! Waves deployed: 2 | Waves survived: 0", output);
            Assert.Contains("Winner: Red (Siege)", output);
        }

        /// <summary>
        /// Returns [x, z] of each active row of the named unit from the first "(x, y, z)" on it,
        /// e.g. "(-20.0, 0.0, 5.0)" gives [-20, 5]; a matching row without such a triple makes
        /// float.Parse throw.
        /// </summary>
        static List<float[]> Positions(string listing, string name)
        {
            return listing.Split('\n').Where(l => l.StartsWith(name) && l.Contains("| active |"))
                .Select(l => Regex.Match(l, @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)")).Select(m => new[] { float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) }).ToList();
        }

        [Fact]
        public void SpawnsTakeTheTemplatesSpotThenSafeSpotsAroundItAFewPerTick()
        {
            var output = Host.Run("place Blue Shield 10 0\nplace Red Knight -20 0\n" + Host.Open + "click Endless Siege\n" + Host.Repeat("click -", 5) + "click -5\nclick -5\nbattle\nwait 0.6\nshow\nunits\nwait 0.2\nunits\nwait 0.2\nunits");
            // At 0.6 s five knights are pending and none active; 0.2 s later four are active,
            // after another 0.2 s all five, four of them relocated off the template's spot.
            Assert.Contains("  ENDLESS | Wave 0 / ∞\n", Host.Shown(output, 1));
            Assert.Contains("  Deploying wave 1 | 5 pending\n", Host.Shown(output, 1));
            Assert.Empty(Positions(Host.Listed(output, 1), "Red Knight"));
            Assert.Equal(4, Positions(Host.Listed(output, 2), "Red Knight").Count);
            var spots = Positions(Host.Listed(output, 3), "Red Knight");
            Assert.Equal(5, spots.Count);
            Assert.Contains("[Siege] Wave 1 deployed; planned units=5; relocated=4; deferred attempts=0", output);
            // a != b compares array references, so each spot skips only itself; two spots at the
            // same point would still be compared and fail.
            foreach (var a in spots) foreach (var b in spots)
                if (a != b) Assert.True(Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1])) > 1.5, "spawned units overlap");
        }

        [Fact]
        public void EndlessWavesGrowUnlockReinforceAndStopAtTheMaximum()
        {
            var output = Host.Run("place Blue Shield 10 0\nplace Blue Archer 10 5\nplace Red Knight -20 0\nplace Red Archer -20 8\n" + Host.Open + "click Endless Siege\nclick Wait until attackers are eliminated\nclick Defender reinforcements\n"
                + Host.Repeat("click -", 8) + "click - 2\nclick + 3\nclick + 3\nclick -5\nclick -5\n" + Host.Repeat("click -5 2", 8) + "click - 4\nclick Roster\nclick +1 2\nclick Defenders 2\naltclick 10 5\n"
                + "battle\nwait 1\nunits\nkill Red\nwait 6\nshow\nkill Red\nwait 1\nshow");
            // Wave 1 sends 2 knights, the Red Archer not yet unlocked; wave 2 sends 3 with both
            // types eligible and, as the last of 2 waves, brings the total sent to 2 + 3 = 5.
            Assert.Contains("[Siege] Dispatching wave 1 | attackers=2 | target units=2 | eligible types=1 | newly unlocked=1", output);
            Assert.Empty(Positions(Host.Listed(output, 1), "Red Archer"));
            Assert.Equal(2, Positions(Host.Listed(output, 1), "Red Knight").Count);
            Assert.Contains("[Siege] Dispatching wave 2 | attackers=3 | target units=3 | eligible types=2 | newly unlocked=1", output);
            Assert.Contains("  ENDLESS | Wave 2 / 2\n", Host.Shown(output, 1));
            Assert.Contains("  Final wave: clear remaining attackers\n  Sent: 5 attackers / 1 defenders", Host.Shown(output, 1));
            Assert.Contains("  Blue wins! Waves deployed: 2 | Waves survived: 2\n", Host.Shown(output, 2));
        }

        [Fact]
        public void NoEndlessWaveStartsWhileLiveAttackersFillTheCap()
        {
            var output = Host.Run("place Blue Shield 14 0\nplace Red Knight -40 0\n" + Host.Open + "click Endless Siege\nclick Wait until attackers are eliminated\nclick -5\nclick -5\n" + Host.Repeat("click -5 2", 8)
                + "click Advanced\n" + Host.Repeat("click - 2", 9) + "click Defenders\naltclick 14 0\nclick Apply hold position\nbattle\nwait 8\nkill Red 1\nwait 0.5");
            Assert.Contains("cap=10", output);
            // No second wave may start before a Red unit is killed; one kill then lets wave 2
            // dispatch.
            Assert.DoesNotContain("Dispatching wave 2", output.Split("> kill Red 1")[0]);
            Assert.Contains("[Siege] Dispatching wave 2 | attackers=1 |", output);
        }

        [Fact]
        public void TheGamesVictoryIsHeldBackWhileARoundIsArmed()
        {
            var output = Host.Run("place Blue Shield 10 0\nplace Red Knight -20 0\n" + Host.Open + OneWave + "click Waves\naltclick -20 0\nbattle\nwait 5\nshow");
            // The only Red knight is hidden as the wave template, so no attackers are on the
            // field, yet the game must declare no winner.
            Assert.Contains("  ATTACKERS  0\n", Host.Shown(output, 1));
            Assert.DoesNotContain("Winner", output);
        }

        static IEnumerable<string> ArmedRound(params string[] then)
        {
            // The knight at -20 0 is alt-clicked into the wave; the trailing wait and units make
            // Host.Listed(output, 1) show the state after the given lines.
            foreach (var line in (Army + Host.Open + OneWave + "click Waves\naltclick -20 0\nbattle\nwait 0.5").Split('\n')) yield return line;
            foreach (var line in then) yield return line;
            yield return "wait 0.1"; yield return "units";
        }

        static void SetSiege(bool on)
        {
            // Flips the plug-in's private enabledMode config entry by reflection; Single needs
            // exactly one active Plugin object, else it throws.
            var plugin = UnityEngine.Object.FindObjectsOfType<WeldeNo.Plugin>().Single();
            ((ConfigEntry<bool>)typeof(WeldeNo.Plugin).GetField("enabledMode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin)).Value = on;
        }

        /// <summary>
        /// Siege goes off just before "wait 0.1" is handed out, after the armed round has run half
        /// a second, where ArmedRound would put an action line.
        /// </summary>
        static IEnumerable<string> SiegeTurnedOff() { foreach (var line in ArmedRound()) { if (line == "wait 0.1") SetSiege(false); yield return line; } }

        [Theory]
        [InlineData("placement")]
        [InlineData("leave")]
        [InlineData("reload")]
        [InlineData("siege off")]
        public void LeavingTheRoundRestoresHiddenUnitsAndReleasesTheHooks(string how)
        {
            var output = Host.Run(how == "siege off" ? SiegeTurnedOff() : ArmedRound(how));
            // Only text after the round's own "wait 0.5" counts, so the release must come from the
            // leaving step.
            var after = output.Substring(output.LastIndexOf("> wait 0.5"));
            Assert.Contains("[Siege] Battle movement hooks released; native movement available to other mods.", after);
            Assert.DoesNotContain("| hidden |", Host.Listed(output, 1));
            Assert.Contains("Red Knight", Host.Listed(output, 1));
        }

        static IEnumerable<string> WithAnotherMode(string script)
        {
            try {
                // The marker is set only after "click Enable Siege" has been handed out, so a
                // script without that line never sets it; the finally clears it when enumeration
                // ends or is disposed, so later tests don't see the other mode.
                foreach (var line in script.Split('\n')) { yield return line; if (line == "click Enable Siege") MelsavelEndlessSurvival.Plugin.instance = new object(); }
            } finally { MelsavelEndlessSurvival.Plugin.instance = null; }
        }

        [Fact]
        public void AnotherGameModeStopsSelectionAndBattleStart()
        {
            var output = Host.Run(WithAnotherMode(Army + Host.Open + "wait 0.1\nshow\nclick Waves\naltclick -20 0\nwait 0.6\nshow\nbattle\nwait 0.5"));
            Assert.Contains("  Disable MelsavelEndlessSurvival first.\n", Host.Shown(output, 1));
            Assert.Contains("  Attacker wave 1 | 0 units\n", Host.Shown(output, 2));
            Assert.DoesNotContain("siege prepared", output);
        }

        static IEnumerable<string> QuitMidRound()
        {
            foreach (var line in ArmedRound("quit", "show")) yield return line;
            // This runs only when the host asks for a line after show, so after quit; no patched
            // method may still have a Harmony owner.
            Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners));
        }

        [Fact]
        public void UnloadRemovesHooksPatchesAndMenuAndShowsHiddenUnits()
        {
            var output = Host.Run(QuitMidRound());
            Assert.Contains("> quit\n[Info   :Siege Mod] [Siege] Battle movement hooks released", output);
            Assert.Equal("menu: not drawn", Host.Shown(output, 1));
            Assert.DoesNotContain("| hidden |", Host.Listed(output, 1));
        }
    }
}
