/*
 * Runs menu scripts in sandbox placement through Host.Run and checks the menu printed by show, the
 * units listing and the config file. Cases cover the Alt+S toggle, the Match, Waves, Roster,
 * Defenders and Advanced tabs, their range limits and the timed clear confirmation. Further cases
 * cover the guard that keeps menu and alt input from placing units and picks that survive moves,
 * focus loss and reloads. Army places three Red and two Blue units whose coordinates the
 * alt-clicks and drags aim at. After and Host.Shown cut the output down to what one command or one
 * show printed.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WeldeNo.Tests
{
    /// <summary>The menu, selections, placement guard and rebinding, in sandbox placement.</summary>
    public class PlacementTests
    {
        const string Army = "place Red Knight -20 0\nplace Red Knight -20 5\nplace Red Archer -20 10\nplace Blue Shield 0 0\nplace Blue Shield 0 5\n";

        /// <summary>
        /// Starts at the last echo of the command, so a repeated command is read from its final
        /// use; a command absent from the output makes LastIndexOf return -1 and Substring throw.
        /// </summary>
        static string After(string output, string command) { return output.Substring(output.LastIndexOf("> " + command)); }

        [Fact]
        public void AltSShowsAndHidesTheMenuAndOnlyInASandbox()
        {
            var output = Host.Run("key LeftAlt S\nshow\nkey LeftAlt S\nshow\nkey LeftAlt S\nclick Hide\nwait 0.1\nshow\nkey LeftAlt S\nleave\nshow");
            Assert.Contains("> show\nmenu: (x:794, y:80, width:470, height:92)\n  SIEGE\n  [Hide]\n  [ ] Enable Siege\npointer target", output);
            // The second toggle, the Hide button and leaving the sandbox each leave the menu
            // undrawn.
            Assert.Equal(3, output.Split("menu: not drawn").Length - 1);
            Assert.Contains("> leave\n> show\nmenu: not drawn\npointer target Menu pointer target: inactive", output);
        }

        [Fact]
        public void MatchTabChangesLandInTheConfigFile()
        {
            var dir = Host.NewConfig();
            // The + press takes the count from 10 to 11 and +5 takes the first delay to 15; Switch
            // sides sets RedAttacks to false and clears the pick made by the alt-click.
            var output = Host.Run(Army + Host.Open + "click Waves\naltclick -20 0\nclick Match\nclick Switch sides\nclick Configure waves\nwait 0.1\nshow\nclick Match\nclick +\nclick +5\nclick -5 2\n"
                + "click Wait until attackers are eliminated\nclick Defender reinforcements\nclick Endless Siege\nclick + 4\nclick Configure roster\nwait 0.1\nshow", dir);
            var config = File.ReadAllText(Path.Combine(dir, "melsavel.tabs.siege.cfg"));
            foreach (var setting in new[] { "Enabled = true", "Endless = true", "RedAttacks = false", "DefenderReinforcements = true", "Count = 11", "DefenderEvery = 4", "FirstDelay = 15", "Interval = 40", "WaitUntilClear = false" })
                Assert.Contains("\n" + setting + "\n", config);
            var waves = Host.Shown(output, 1);
            Assert.Contains("  Sides changed; assignments cleared.\n", waves);
            Assert.Contains("  Attacker wave 1 | 0 units\n", waves);
            Assert.Contains("  [Attacker pool]\n", Host.Shown(output, 2));
            // Once sides switch, Shield is the only type on the attacking side, so it takes every
            // draw.
            Assert.Contains("  Shield | 100.0% per draw\n", Host.Shown(output, 2));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MatchNumbersStayWithinTheirRanges()
        {
            // Three -5 presses would take the 10s first delay below zero and eleven + presses
            // would take the 10-wave count to 21, so 0s and 20 are the clamped limits.
            var output = Host.Run(Host.Open + Host.Repeat("click -5", 3) + "click -5 2\n" + Host.Repeat("click +", 11) + "wait 0.1\nshow");
            var menu = After(output, "show");
            Assert.Contains("  Number of waves: 20\n", menu);
            Assert.Contains("  First wave delay: 0s\n", menu);
            Assert.Contains("  Between waves: 40s\n", menu);
        }

        [Fact]
        public void WavesTabAssignsAttackersByAltClickAndDrag()
        {
            var output = Host.Run(Army + Host.Open + "click Waves\naltclick -20 0\naltclick -20 0\naltclick -20 0\naltclick 0 0\naltdrag -20 5 -20 10\nwait 0.6\nshow\nunits\n"
                + "click \"2: 0\"\nclick Copy previous\nclick \"3: 0\"\naltdrag -20 5 -20 10\nclick Copy to all waves\nwait 0.1\nshow\nclick Clear wave\nclick Clear all custom waves...\nclick CONFIRM clear custom waves\nwait 0.1\nshow\n"
                + "click Match\nwait 0.1\nunits");
            // Repeated alt-clicks on one Knight count it once and the Blue Shield at 0 0 is not
            // taken, so wave 1 holds the three Red units.
            Assert.Contains("  [1: 3]\n  [2: 0]\n", After(output, "wait 0.6"));
            Assert.Contains("  2 x Knight\n  1 x Archer\n", After(output, "wait 0.6"));
            Assert.Equal(3, After(output, "wait 0.6").Split(" | selected").Length - 1);
            var copied = Host.Shown(output, 2);
            // Copy to all waves overwrites every wave, including wave 1's three picks, with wave
            // 3's two.
            Assert.Contains("  [1: 2]\n  [2: 2]\n  [3: 2]\n  [4: 2]\n", copied);
            Assert.Contains("  1 x Knight\n  1 x Archer\n", copied);
            Assert.Contains("  [1: 0]\n  [2: 0]\n  [3: 0]\n", After(output, "click CONFIRM"));
            // Selection marks appear only while the Waves tab is open.
            Assert.DoesNotContain(" | selected", After(output, "click Match"));
        }

        [Fact]
        public void ClearingAllWavesNeedsConfirmationWithinFiveSeconds()
        {
            // Waiting 6s lets the five-second confirmation lapse, so the confirm button is gone
            // and wave 1 keeps its pick.
            var output = Host.Run(Army + Host.Open + "click Waves\naltclick -20 0\nclick Clear all custom waves...\nwait 6\nclick CONFIRM clear custom waves\nshow");
            Assert.Contains("no button or toggle \"CONFIRM clear custom waves\"", output);
            Assert.Contains("  [1: 1]\n", After(output, "show"));
        }

        [Fact]
        public void RemovedPickShowsAsMissing()
        {
            // Red 1 is the Knight picked at -20 0; after its removal the pick still counts but
            // shows as missing.
            var output = Host.Run(Army + Host.Open + "click Waves\naltclick -20 0\nremove Red 1\nwait 0.6\nshow");
            Assert.Contains("  Missing attacker waves: 1 (1 missing)\n", output);
            Assert.Contains("  WARNING: 1 missing placements.\n", output);
        }

        [Fact]
        public void DefenderSwitchEditsDefenderGroupsWithDefenders()
        {
            // With defender reinforcements on, the second Defenders button edits a defender wave,
            // so the alt-click on the Red Knight is ignored and only the Shield at 0 5 is taken.
            var output = Host.Run(Army + Host.Open + "click Defender reinforcements\nclick Waves\nclick Defenders 2\naltclick -20 0\naltclick 0 5\nwait 0.6\nshow\nunits");
            Assert.Contains("  Defender wave 1 | 1 units\n", output);
            Assert.Contains("  1 x Shield\n", output);
            Assert.Contains("(0.0, 0.0, 5.0) | speed 0.0 | idle | target - | selected", output);
            Assert.Contains("(-20.0, 0.0, 0.0) | speed 0.0 | idle | target -\n", output);
        }

        [Fact]
        public void RosterTabWeighsUnlockedTypes()
        {
            var output = Host.Run(Army + Host.Open + "click Endless Siege\nclick Roster\nwait 0.6\nshow\nclick -\nclick + 2\nclick +1 2\nclick +10 2\nwait 0.1\nshow\n"
                + "click Reset unlocks\nclick Reset weights\nclick -10\nwait 0.1\nshow\n"
                + "click +1 2\nclick +1 3\nwait 0.1\nshow");
            var first = After(output, "wait 0.6");
            // Two types of equal weight split each draw 50/50, and spawn sites count the placed
            // units of each type: one Archer and two Knights.
            Assert.Contains("  Archer | 50.0% per draw\n  1 spawn sites\n", first);
            Assert.Contains("  Knight | 50.0% per draw\n  2 spawn sites\n", first);
            var changed = After(output, "click +10 2");
            // The unlock wave rises from 1 by +1 and +10 to 12, so Archer leaves the draws and
            // Knight takes 100%.
            Assert.Contains("  Archer | Locked until 12\n", changed);
            Assert.Contains("  Knight | 100.0% per draw\n", changed);
            Assert.Contains("  Unlock wave: 12\n", changed);
            Assert.Contains("  Archer | 50.0% per draw\n", After(output, "click -10"));
            var locked = After(output, "click +1 3");
            // Raising both unlock waves leaves no drawable type at wave 1, which must bring up the
            // warning.
            Assert.Contains("  WARNING: at least one positive-weight type must unlock at wave 1.\n", locked);
        }

        [Fact]
        public void RosterWeightZeroExcludesAType()
        {
            var script = Army + Host.Open + "click Endless Siege\nclick Roster\n";
            // Ten minus presses drive the first row's weight to zero, which shows Archer as
            // Excluded rather than as 0%.
            for (int i = 0; i < 10; i++) script += "click -\n";
            var output = Host.Run(script + "wait 0.1\nshow");
            Assert.Contains("  Archer | Excluded\n", output);
            Assert.Contains("  Knight | 100.0% per draw\n", output);
        }

        [Fact]
        public void DefendersTabHoldsSelectedDefenders()
        {
            // Apply is disabled while nothing is selected, and the alt-click on a Red unit selects
            // nothing, so only the two Shields in the drag count.
            var output = Host.Run(Army + Host.Open + "click Defenders\nclick Apply hold position\naltclick -20 0\naltdrag 0 0 0 5\nwait 0.6\nshow\n"
                + "click Apply hold position\nwait 0.6\nshow\nclick Deselect all\naltclick 0 5\nclick Remove hold\nwait 0.6\nshow");
            Assert.Contains("\"Apply hold position\" is disabled", output);
            Assert.Contains("  Selected: 2  |  Assigned: 0\n", Host.Shown(output, 1));
            Assert.Contains("  Selected: 2  |  Assigned: 2\n", Host.Shown(output, 2));
            // Remove hold acts only on the Shield selected at 0 5, so the one at 0 0 stays
            // assigned.
            Assert.Contains("  Selected: 1  |  Assigned: 1\n", Host.Shown(output, 3));
        }

        [Fact]
        public void AdvancedTabBoundsSpawnsAndCap()
        {
            var script = Host.Open + "click Endless Siege\nclick Advanced\n";
            // Thirteen + presses would take spawns per tick from 4 to 17, so 16 is its bound; ten
            // presses of the second minus drive the cap to its floor before a single press back
            // up.
            for (int i = 0; i < 13; i++) script += "click +\n";
            for (int i = 0; i < 10; i++) script += "click - 2\n";
            var output = Host.Run(script + "click + 2\nwait 0.1\nshow");
            Assert.Contains("  Spawns per tick: 16\n", output);
            Assert.Contains("  Active attacker cap: 20\n", output);
        }

        [Fact]
        public void PlacementGuardKeepsMenuClicksAndSelectionsFromPlacing()
        {
            var output = Host.Run(Host.Open + "place Red Knight -20 0\nclick Waves\naltclick -20 5\npress menu\ndrag -10 -10\nshow\ndrag -15 -12\nrelease\nwait 0.1\nshow\nunits");
            // An alt-click on empty ground in the Waves tab must be refused as a placement.
            Assert.Contains("> place Red Knight -20 0\n> click Waves\n> altclick -20 5\nplacement blocked\n", output);
            Assert.Contains("> drag -10 -10\n> show\nmenu: (x:794, y:80, width:470, height:565)", output);
            // While a press that began on the menu is held, the pointer target covers the whole
            // 1280x720 screen, and it shrinks back to the menu's rect after release.
            Assert.Contains("pointer target Menu pointer target: active (x:0, y:0, width:1280, height:720)", After(output, "drag -10 -10"));
            Assert.Contains("pointer target Menu pointer target: active (x:794, y:80, width:470, height:565)", After(output, "wait 0.1"));
            // Exactly one active Red Knight means neither the press on the menu nor the drag and
            // release off it placed another.
            Assert.Single(After(output, "units").Split("Red Knight"), s => s.Contains("| active"));
        }

        /// <summary>Alt stays held from the press to the release, around a loss of focus mid-drag.</summary>
        static IEnumerable<string> DragAcrossAFocusLoss(string focus)
        {
            foreach (var line in (Army + Host.Open + "click Waves").Split('\n')) yield return line;
            // Holding Alt through Input.SetKey between yields keeps it down across the focus line,
            // so only the focus change can end the drag.
            UnityEngine.Input.SetKey(UnityEngine.KeyCode.LeftAlt, true);
            foreach (var line in new[] { "press -20 0", focus, "drag -20 10", "release" }) yield return line;
            UnityEngine.Input.SetKey(UnityEngine.KeyCode.LeftAlt, false);
            yield return "wait 0.1"; yield return "show";
        }

        [Theory]
        [InlineData("focus off", 1)]
        [InlineData("focus on", 3)]
        public void LosingFocusEndsASelectionDrag(string focus, int picked)
        {
            // With focus lost, the drag ends at its press and picks only the Knight at -20 0; with
            // focus kept, it spans -20 0 to -20 10 and picks all three Red units.
            Assert.Contains("  Attacker wave 1 | " + picked + " units\n", Host.Run(DragAcrossAFocusLoss(focus)));
        }

        [Fact]
        public void PicksFollowMovedUnitsAndRebindAfterAReload()
        {
            // Moving Red 1 to -25 0 must keep its pick and its selection mark.
            var output = Host.Run(Army + Host.Open + "click Waves\naltclick -20 0\naltclick -20 5\nmove Red 1 -25 0\nwait 0.6\nunits\nclick Defenders\naltclick 0 0\nclick Apply hold position\n"
                + "reload\nwait 0.6\nshow\nclick Waves\nwait 0.6\nshow");
            Assert.Contains("(-25.0, 0.0, 0.0) | speed 0.0 | idle | target - | selected", output);
            // Hold assignments start empty after the reload, while wave picks rebind to the
            // reloaded units with none missing.
            Assert.Contains("  Selected: 0  |  Assigned: 0\n", After(output, "reload"));
            var waves = After(output, "click Waves");
            Assert.Contains("  [1: 2]\n", waves);
            Assert.DoesNotContain("missing", waves);
        }
    }
}
