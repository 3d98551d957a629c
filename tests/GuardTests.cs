/*
 * Drives scripted sandbox sessions through Host.Run and checks the printed log, unit listings and
 * Harmony patch counts for held defenders, idle defenders, retargeting and battle hooks that last
 * a single round. Scripts are newline-separated commands. Where a test must read game state
 * partway through, an iterator yields the commands and does its work between yields, which runs
 * only after Host.Run has pulled every earlier line. Host.Listed picks one numbered units listing
 * out of the output, and Line narrows that listing to one unit's row.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using Xunit;

namespace WeldeNo.Tests
{
    /// <summary>Hold Position, idle defenders, target repair and the round-scoped battle hooks.</summary>
    public class GuardTests
    {
        /// <summary>
        /// Nine presses of the wave-count minus take the count from its default of 10 down to 1, so
        /// exactly one attacker wave is configured.
        /// </summary>
        static readonly string OneWave = Host.Repeat("click -", 9);
        /// <summary>
        /// First throws when no row starts with the unit name, so a missing unit fails the test
        /// instead of yielding an empty row.
        /// </summary>
        static string Line(string listing, string unit) { return listing.Split('\n').First(l => l.StartsWith(unit)); }

        [Fact]
        public void HeldDefendersStandAndStrikeWhileOthersWalk()
        {
            // The alt-click on -30 0 puts that Knight in the wave and the one on 10 0 picks the
            // Shield for hold; the two -5 presses cut the first wave delay by 10s so the wave
            // arrives within the first wait.
            var output = Host.Run("place Blue Shield 10 0\nplace Blue Archer 10 20\nplace Red Knight -20 0\nplace Red Knight -30 0\n" + Host.Open + OneWave + "click -5\nclick -5\n"
                + "click Waves\naltclick -30 0\nclick Defenders\naltclick 10 0\nclick Apply hold position\nbattle\nwait 1\nunits\nwait 11\nunits");
            Assert.Contains("[Siege] Hold Position native stride gate installed (round-scoped IL hook).", output);
            Assert.Contains("[Siege] Hold Position input animation guard installed.", output);
            Assert.Contains("[Siege] Hold Position assignments: 1 | native stride gate=True", output);
            var early = Host.Listed(output, 1);
            Assert.StartsWith("Blue Shield #", Line(early, "Blue Shield"));
            // The held Shield keeps its placed spot with speed 0 and idle state yet still has a
            // target, while the unheld Archer walks at speed 4.
            Assert.Contains("| active | alive | (10.0, 0.0, 0.0) | speed 0.0 | idle | target Red Knight", Line(early, "Blue Shield"));
            Assert.Contains("| speed 4.0 | walking |", Line(early, "Blue Archer"));
            var late = Host.Listed(output, 2);
            Assert.Contains("| alive | (10.0, 0.0, 0.0) |", Line(late, "Blue Shield"));
            // After 12 seconds no Red row may be both active and alive, so the held Shield fought
            // without leaving 10 0.
            Assert.DoesNotContain("| active | alive", string.Join("\n", late.Split('\n').Where(l => l.StartsWith("Red"))));
            var reports = output.Split('\n').Count(l => l.Contains("[Siege] Hold blocked speed request | Shield #"));
            // The refusal must be logged at least once but not every frame; more than three lines
            // over the 12 seconds fails.
            Assert.InRange(reports, 1, 3);
        }

        /// <summary>Gives each Blue unit a stride's input and speed, calls the game's Move, and records how far each went.</summary>
        static IEnumerable<string> StrideDuringHold(Dictionary<string, float> moved)
        {
            foreach (var line in ("place Blue Shield 10 0\nplace Blue Archer 10 20\nplace Red Knight -20 0\n" + Host.Open + "click Endless Siege\nclick Defenders\naltclick 10 0\nclick Apply hold position\nbattle\nwait 0.5").Split('\n')) yield return line;
            // Runs only once every scripted line has been pulled, about half a second into battle.
            foreach (var unit in Object.FindObjectsOfType<Unit>().Where(u => u.Team == Team.Blue)) {
                var start = unit.transform.position;
                // Speed and input are set directly so the distance comes from Move alone; the held
                // Shield must still go nowhere even with a speed of 4.
                typeof(UnitAPI).GetProperty("MovementSpeed").SetValue(unit.api, 4f);
                unit.data.input.inputDirection = Vector3.up;
                unit.GetComponent<MovementHandler>().Move();
                // Keyed by entity name, so a second unit of the same type would overwrite the
                // first entry.
                moved[unit.unitBlueprint.Entity.Name] = (unit.transform.position - start).magnitude;
            }
        }

        [Fact]
        public void StrideGateStopsOnlyHeldUnitsFromMoving()
        {
            var moved = new Dictionary<string, float>();
            var output = Host.Run(StrideDuringHold(moved));
            Assert.Contains("[Siege] Hold blocked stride gate | Shield #", output);
            // Exact zero rather than a small distance: any movement of the held unit fails.
            Assert.Equal(0f, moved["Shield"]);
            Assert.True(moved["Archer"] > 0f);
        }

        /// <summary>
        /// Collects the look direction of each Blue unit after five seconds of battle, before the
        /// unshortened first wave delay has run out.
        /// </summary>
        static IEnumerable<string> IdleBeforeTheFirstWave(List<Vector3> looks)
        {
            foreach (var line in ("place Blue Shield 10 0\nplace Blue Archer 10 5\nplace Red Knight -20 0\n" + Host.Open + OneWave + "click Waves\naltclick -20 0\nbattle\nwait 5\nunits").Split('\n')) yield return line;
            looks.AddRange(Object.FindObjectsOfType<Unit>().Where(u => u.Team == Team.Blue).Select(u => u.api.LookDirection));
        }

        [Fact]
        public void WithNoAttackerAliveDefendersStayIdle()
        {
            var looks = new List<Vector3>();
            var output = Host.Run(IdleBeforeTheFirstWave(looks));
            Assert.Contains("Blue Shield", Host.Listed(output, 1));
            foreach (var line in Host.Listed(output, 1).Split('\n').Where(l => l.StartsWith("Blue")))
                Assert.Matches(@"\| active \| alive \| \(10\.0, 0\.0, [05]\.0\) \| speed 0\.0 \| idle \| target -$", line);
            Assert.Equal(2, looks.Count);
            // Zero look vectors show that idle defenders are not even turned toward the hidden
            // Knight.
            Assert.All(looks, look => Assert.Equal(Vector3.zero, look));
        }

        [Fact]
        public void TargetsOnHiddenTemplatesTurnToTheNearestLiveOpponent()
        {
            // The Knight at 0 0 is 10 units from the Shield and the Archer at -40 0 is 50 away,
            // but the nearer Knight becomes the wave's hidden template, so the Archer must be
            // chosen.
            var output = Host.Run("place Blue Shield 10 0\nplace Red Knight 0 0\nplace Red Archer -40 0\n" + Host.Open + OneWave + "click Waves\naltclick 0 0\nbattle\nwait 1\nunits");
            var listing = Host.Listed(output, 1);
            Assert.Contains("| target Red Archer #", Line(listing, "Blue Shield"));
            Assert.Contains("| hidden |", Line(listing, "Red Knight"));
            Assert.DoesNotContain("target Red Knight", listing);
        }

        static int Owners(string method)
        {
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(UnitAPI), method));
            // GetPatchInfo returns null for a method that was never patched, which counts as zero;
            // otherwise the prefix count tells how many hooks are live.
            return info == null ? 0 : info.Prefixes.Count;
        }

        /// <summary>
        /// Records the prefix count before battle, then during and after each of two rounds,
        /// yielding inside the loop so each count follows the commands pulled before it.
        /// </summary>
        static IEnumerable<string> TwoRounds(List<int> counts)
        {
            var script = "place Blue Shield 10 0\nplace Red Knight -20 0\nplace Red Knight -20 5\n" + Host.Open + OneWave + "click -5\nclick -5\nclick Waves\naltclick -20 0\n";
            foreach (var line in script.Split('\n')) yield return line;
            counts.Add(Owners("SetMovementSpeed"));
            foreach (var round in new[] { 1, 2 }) {
                yield return "battle"; yield return "wait 1";
                counts.Add(Owners("SetMovementSpeed"));
                yield return "kill Red"; yield return "wait 1"; yield return "placement";
                counts.Add(Owners("SetMovementSpeed"));
            }
        }

        [Fact]
        public void BattleHooksLastOneRoundAndNeverStack()
        {
            var counts = new List<int>();
            var output = Host.Run(TwoRounds(counts));
            // The count is 0 in placement and 1 in battle each round; a 2 in the fourth slot would
            // mean the second round stacked a hook onto the first.
            Assert.Equal(new[] { 0, 1, 0, 1, 0 }, counts);
            // Split yields one more piece than there are occurrences, hence the minus one.
            Assert.Equal(2, output.Split("[Siege] Battle movement hooks active.").Length - 1);
            Assert.Equal(2, output.Split("[Siege] Blue wins!").Length - 1);
        }
    }
}
