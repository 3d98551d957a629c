// The example host: loads the plug-in as the BepInEx loader does, sets up a sandbox scene in the
// engine and game stand-ins, and plays a scenario a line at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeldeNo.Example
{
    /// <summary>
    /// Holds one sandbox session. Load builds the scene and adds the plug-in, Play turns each
    /// command into simulated mouse and key input or direct game calls and runs frames, and Unload
    /// destroys the loader object.
    /// </summary>
    public sealed class ScenarioRunner
    {
        /// <summary>
        /// Holds one blueprint per name, base and crew, so repeated place commands with the same
        /// three values reuse one object; a plain knight is keyed "Knight|Humanoid|0".
        /// </summary>
        readonly Dictionary<string, UnitBlueprint> blueprints = new Dictionary<string, UnitBlueprint>();
        /// <summary>
        /// Reused by every place command, which sets its blueprint and team before pressing.
        /// </summary>
        readonly BrushBehaviourBase brush = new BrushBehaviourBase();
        GameObject loader, ground;
        /// <summary>
        /// The UI object hit by the current press, or null when the press fell on the world; drag
        /// and release route to pointer handlers or to the brush on this alone.
        /// </summary>
        GameObject pressTarget;
        /// <summary>
        /// Set by Brush when a press on the ground added no layout item; each placing command
        /// clears it before pressing and reports it afterwards.
        /// </summary>
        bool blocked;

        /// <summary>Plays the scenario's lines with the plug-in's config in configDir, then unloads the plug-in.</summary>
        public static void Run(IEnumerable<string> lines, string configDir)
        {
            var runner = new ScenarioRunner();
            runner.Load(configDir);
            try {
                foreach (var raw in lines) {
                    // Text after # is a comment, so "kill red # all" plays as "kill red", and
                    // blank or comment-only lines are skipped.
                    var line = raw.Split('#')[0].Trim();
                    if (line.Length == 0) continue;
                    Console.WriteLine("> " + line);
                    // Only bad arguments are caught: FormatException from a number,
                    // IndexOutOfRangeException from a missing word, ArgumentException from an
                    // unknown team or key name. Any other exception ends the run, and the finally
                    // block still unloads.
                    try { runner.Play(line); } catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException) { Console.WriteLine("bad command: " + e.Message); }
                }
            } finally { runner.Unload(); }
        }

        void Load(string configDir)
        {
            PlayerLoop.Reset();
            // This must come before AddComponent<Plugin>, because the BaseUnityPlugin constructor
            // builds the config file path from it.
            Paths.ConfigPath = configDir;
            SetUpScene();
            // DontDestroyOnLoad keeps the plug-in alive across the scene load in Reload.
            loader = new GameObject("BepInEx_Manager"); Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
            PlayerLoop.Frame();
        }

        /// <summary>A ground box with its top at y = 0, a camera, the services, the world and a sandbox game mode, in placement.</summary>
        void SetUpScene()
        {
            World.Active = new World();
            // A box one unit high, centred half a unit down, puts the ground's top face on the y =
            // 0 plane that Pixel projects from.
            ground = new GameObject("Ground"); var box = ground.AddComponent<BoxCollider>(); box.size = new Vector3(200, 1, 200); box.center = new Vector3(0, -.5f, 0);
            new GameObject("Main Camera").AddComponent<Camera>();
            // RegisterService replaces any earlier service of the same type. On reload, the new
            // game mode, a fresh GameStateManager at its default PlacementState and an empty
            // reference service replace the old ones.
            ServiceLocator.RegisterService(new GameModeService { CurrentGameMode = new GameObject("Sandbox").AddComponent<SandboxGameMode>() });
            ServiceLocator.RegisterService(new GameStateManager());
            ServiceLocator.RegisterService(new RuntimeReferenceService());
        }

        /// <summary>
        /// Clearing the field makes a second call, such as after quit, do nothing.
        /// </summary>
        void Unload() { if (loader != null) Object.Destroy(loader); loader = null; }

        /// <summary>
        /// Looked up on every use, so commands after leave or reload act on whichever mode is
        /// current.
        /// </summary>
        static BaseGameMode Mode { get { return ServiceLocator.GetService<GameModeService>().CurrentGameMode; } }
        /// <summary>
        /// The invariant culture makes "1.5" parse the same on every machine.
        /// </summary>
        static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Case-insensitive, so "red" gives Team.Red; an unknown name throws an ArgumentException,
        /// which Run reports as a bad command.
        /// </summary>
        static Team TeamOf(string text) { return (Team)Enum.Parse(typeof(Team), text, true); }
        /// <summary>
        /// Projects the ground point (x, 0, z) through the main camera to the screen pixel that
        /// input is simulated at.
        /// </summary>
        static Vector3 Pixel(float x, float z) { return Camera.main.WorldToScreenPoint(new Vector3(x, 0, z)); }

        /// <summary>
        /// Commands that return run their own frames; those that break fall through to the single
        /// frame at the end.
        /// </summary>
        void Play(string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0]) {
                case "place": Place(words); return;
                case "key":
                    // All names are parsed first, so a bad one throws before any key is held.
                    var keys = words.Skip(1).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                    // The keys are held together for one frame and released together for the next,
                    // so they arrive as one chord.
                    foreach (var key in keys) Input.SetKey(key, true);
                    PlayerLoop.Frame();
                    foreach (var key in keys) Input.SetKey(key, false);
                    PlayerLoop.Frame();
                    return;
                // Substring keeps the text's own spacing, which splitting into words would lose.
                case "click": Click(line.Substring(5).Trim()); return;
                case "altclick":
                    // LeftAlt stays held from before the press until after the release.
                    Input.SetKey(KeyCode.LeftAlt, true); blocked = false;
                    Press(Pixel(Number(words[1]), Number(words[2]))); Release();
                    Input.SetKey(KeyCode.LeftAlt, false); ReportBlocked(); return;
                case "altdrag":
                    Input.SetKey(KeyCode.LeftAlt, true); blocked = false;
                    Press(Pixel(Number(words[1]), Number(words[2]))); Drag(Pixel(Number(words[3]), Number(words[4]))); Release();
                    Input.SetKey(KeyCode.LeftAlt, false); ReportBlocked(); return;
                case "press":
                    blocked = false;
                    // "press menu" aims at the centre of the drawn GUI area instead of a ground
                    // point.
                    if (words[1] == "menu") { if (GUI.DrawnArea == null) { Console.WriteLine("no menu drawn"); return; } Press(MenuPixel()); }
                    else Press(Pixel(Number(words[1]), Number(words[2])));
                    ReportBlocked(); return;
                case "drag": blocked = false; Drag(Pixel(Number(words[1]), Number(words[2]))); ReportBlocked(); return;
                case "release": Release(); return;
                // Commands count units from 1, so "move red 1 x z" moves layout item 0.
                case "move": Mode.TeamLayouts.Move(TeamOf(words[1]), int.Parse(words[2]) - 1, new Vector3(Number(words[3]), 0, Number(words[4]))); break;
                case "remove": Mode.TeamLayouts.Remove(TeamOf(words[1]), int.Parse(words[2]) - 1); break;
                // Only the state changes here; the game mode's Update reacts during the frame that
                // follows.
                case "battle": ServiceLocator.GetService<GameStateManager>().GameState = GameState.BattleState; break;
                case "placement": ServiceLocator.GetService<GameStateManager>().GameState = GameState.PlacementState; break;
                // Converts seconds to frames, rounding and never fewer than one, so "wait 0" still
                // runs a frame.
                case "wait": for (int i = Math.Max(1, Mathf.RoundToInt(Number(words[1]) / PlayerLoop.FrameTime)); i > 0; i--) PlayerLoop.Frame(); return;
                case "kill":
                    // The query is lazy; ToArray fixes the victims before any is marked dead, and
                    // an optional count takes the first N in the order FindObjectsOfType gives.
                    var victims = Object.FindObjectsOfType<Unit>().Where(u => u.Team == TeamOf(words[1]) && !u.data.Dead);
                    foreach (var unit in (words.Length > 2 ? victims.Take(int.Parse(words[2])) : victims).ToArray()) unit.data.Dead = true;
                    break;
                case "reload": Reload(); break;
                case "leave":
                    // A plain BaseGameMode on the same object takes over the sandbox's layouts;
                    // the sandbox mode's Update then returns early because it is no longer the
                    // current game mode.
                    var plain = Mode.gameObject.AddComponent<BaseGameMode>(); plain.TeamLayouts = Mode.TeamLayouts;
                    ServiceLocator.GetService<GameModeService>().CurrentGameMode = plain; break;
                case "focus": PlayerLoop.Focus(words[1] == "on"); break;
                case "show": Show(); return;
                case "units": Units(); return;
                // Reading continues after quit; the later Unload in Run then finds no loader.
                case "quit": Unload(); break;
                default: Console.WriteLine("unknown command: " + words[0]); return;
            }
            PlayerLoop.Frame();
        }
        void ReportBlocked() { if (blocked) Console.WriteLine("placement blocked"); }

        void Place(string[] words)
        {
            string baseName = "Humanoid"; int crew = 0;
            // Options come in pairs after "place TEAM NAME X Z"; unknown options and an unpaired
            // trailing word are ignored.
            for (int i = 5; i + 1 < words.Length; i += 2) { if (words[i] == "base") baseName = words[i + 1]; else if (words[i] == "crew") crew = int.Parse(words[i + 1]); }
            UnitBlueprint blueprint; var key = words[2] + "|" + baseName + "|" + crew;
            if (!blueprints.TryGetValue(key, out blueprint)) blueprints[key] = blueprint = new UnitBlueprint(words[2], baseName, crew);
            brush.Blueprint = blueprint; brush.Team = TeamOf(words[1]); blocked = false;
            Press(Pixel(Number(words[3]), Number(words[4]))); Release();
            ReportBlocked();
        }

        /// <summary>The brush acts on the spot under the mouse, unless a press landed on the UI.</summary>
        void Brush()
        {
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            // Only hits on the ground collider count, so units or other colliders above a spot
            // never change where the unit goes, and trigger colliders are ignored.
            var hit = Physics.RaycastAll(ray, 1000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).Where(h => h.collider.gameObject == ground).ToArray();
            if (hit.Length == 0) return;
            // A placement is judged blocked when the team's layout has the same count after the
            // brush acts as before.
            var layout = Mode.TeamLayouts.GetTeamLayout(brush.Team); int before = layout.Count;
            brush.PrimaryActionOnObject(ground, hit[0].point);
            if (layout.Count == before) blocked = true;
        }

        /// <summary>The screen rect of a RectTransform on a full-screen overlay canvas, in GUI coordinates (origin top-left).</summary>
        static Rect ScreenRect(RectTransform rect)
        {
            // Only anchorMin is used, so the result holds for rects whose anchors meet at one
            // point. For an 800×600 screen, anchors at 0.5, position 0, pivot 0.5 and size 100×40:
            // left = 400 − 50 = 350, bottom = 300 − 20 = 280, top = 600 − 280 − 40 = 280.
            float left = rect.anchorMin.x * Screen.width + rect.anchoredPosition.x - rect.pivot.x * rect.sizeDelta.x;
            float bottom = rect.anchorMin.y * Screen.height + rect.anchoredPosition.y - rect.pivot.y * rect.sizeDelta.y;
            return new Rect(left, Screen.height - bottom - rect.sizeDelta.y, rect.sizeDelta.x, rect.sizeDelta.y);
        }
        static GameObject PointerTargetAt(Vector3 pixel)
        {
            // Only enabled images that take raycasts count. The pixel's y is flipped into GUI
            // coordinates, and where images overlap, the last one found wins.
            var image = Object.FindObjectsOfType<Image>().LastOrDefault(i => i.enabled && i.raycastTarget && ScreenRect((RectTransform)i.transform).Contains(new Vector2(pixel.x, Screen.height - pixel.y)));
            return image == null ? null : image.gameObject;
        }
        void Send<T>(Action<T, PointerEventData> handle) where T : class
        {
            // Does nothing for a press that landed on the world.
            if (pressTarget == null) return;
            // The event data carries only the mouse position, and GetComponentsInChildren includes
            // handlers on the target itself.
            var data = new PointerEventData { position = Input.mousePosition };
            foreach (var handler in pressTarget.GetComponentsInChildren<T>()) handle(handler, data);
        }
        void Press(Vector3 pixel)
        {
            // One frame runs with the button down before the UI hit test and before the brush or
            // the pointer-down handlers act.
            Input.mousePosition = pixel; Input.SetMouseButton(0, true); PlayerLoop.Frame();
            pressTarget = PointerTargetAt(pixel);
            if (pressTarget != null) Send<IPointerDownHandler>((h, d) => h.OnPointerDown(d)); else Brush();
        }
        void Drag(Vector3 pixel)
        {
            var start = Input.mousePosition;
            // Moves in ten even steps from the current mouse position; from (0, 0) to (100, 50),
            // the first step is at (10, 5). A world press brushes at each step only while the
            // button is still reported as held.
            for (int step = 1; step <= 10; step++) {
                Input.mousePosition = Vector3.Lerp(start, pixel, step / 10f); PlayerLoop.Frame();
                if (pressTarget != null) Send<IDragHandler>((h, d) => h.OnDrag(d)); else if (Input.GetMouseButton(0)) Brush();
            }
        }
        /// <summary>The release, then one frame with nothing held, as between a person's clicks.</summary>
        void Release()
        {
            Input.SetMouseButton(0, false); PlayerLoop.Frame();
            Send<IPointerUpHandler>((h, d) => h.OnPointerUp(d));
            // The click fires only if the release is over the same target as the press; this
            // position is the last drag step, if there was one.
            if (pressTarget != null && PointerTargetAt(Input.mousePosition) == pressTarget) Send<IPointerClickHandler>((h, d) => h.OnPointerClick(d));
            pressTarget = null;
            PlayerLoop.Frame();
        }
        /// <summary>
        /// The centre of the drawn area, with y flipped from GUI (top-left) to screen
        /// (bottom-left): area (100, 50, 200, 100) on a 600-high screen gives (200, 500).
        /// </summary>
        static Vector3 MenuPixel() { var area = GUI.DrawnArea.Value; return new Vector3(area.x + area.width / 2, Screen.height - (area.y + area.height / 2), 0); }

        /// <summary>A click on the N-th button or toggle with that text: "TEXT", "TEXT N" or "\"TEXT\" N".</summary>
        void Click(string argument)
        {
            string text = argument; int index = 1, space = argument.LastIndexOf(' ');
            // "Save 2" gives text Save and index 2, and "\"Team 2\" 3" gives Team 2 and 3; quotes
            // are needed for text that ends in a number. A missing closing quote makes Substring
            // throw, which Run reports as a bad command.
            if (argument.StartsWith("\"")) { int close = argument.IndexOf('"', 1); text = argument.Substring(1, close - 1); if (close + 1 < argument.Length) index = int.Parse(argument.Substring(close + 1).Trim()); }
            else if (space > 0 && int.TryParse(argument.Substring(space + 1), out var n)) { text = argument.Substring(0, space); index = n; }
            if (GUI.DrawnArea == null) { Console.WriteLine("no menu drawn"); return; }
            // The wanted text and index are queued before the press; the outcome is read after the
            // press and before the release.
            GUI.QueueClick(text, index); blocked = false;
            Press(MenuPixel());
            var result = GUI.ClickResult;
            Release(); ReportBlocked();
            if (result == "missing") Console.WriteLine("no button or toggle \"" + text + "\" #" + index);
            else if (result == "disabled") Console.WriteLine("\"" + text + "\" is disabled");
        }

        /// <summary>Destroys the scene and builds it again: the placed units come back as new objects with new Guids at the same spots.</summary>
        void Reload()
        {
            // Layout items whose unit no longer resolves are skipped. This must run before
            // SetUpScene, whose new reference service and game mode know none of the old Guids or
            // layouts.
            var placed = new[] { Team.Red, Team.Blue }.SelectMany(team => Mode.TeamLayouts.GetTeamLayout(team).Select((item, i) => new { team, item, unit = Mode.TeamLayouts.PlacedUnit(team, i) }))
                .Where(p => p.unit != null).Select(p => new { p.team, p.unit.unitBlueprint, p.item.m_position, rotation = p.item.GetRotation() }).ToArray();
            SceneManager.LoadScene("Sandbox");
            SetUpScene();
            // The units are placed on the new mode's layouts, which spawns them again.
            foreach (var p in placed) Mode.TeamLayouts.Place(p.unitBlueprint, p.team, p.m_position, p.rotation);
        }

        static void Show()
        {
            Console.WriteLine(GUI.DrawnArea == null ? "menu: not drawn" : "menu: " + GUI.DrawnArea.Value);
            foreach (var control in GUI.Drawn) Console.WriteLine("  " + control);
            // FindObjectsOfTypeAll also returns inactive images, which the hit test's
            // FindObjectsOfType skips.
            foreach (var image in Resources.FindObjectsOfTypeAll(typeof(Image)).Cast<Image>())
                Console.WriteLine("pointer target " + image.name + ": " + (image.gameObject.activeInHierarchy ? "active " + ScreenRect((RectTransform)image.transform) : "inactive"));
        }

        /// <summary>
        /// The instance ID tells apart units of the same team and blueprint.
        /// </summary>
        static string Label(Unit unit) { return unit == null ? "-" : unit.Team + " " + unit.unitBlueprint.Entity.Name + " #" + unit.GetInstanceID(); }
        static void Units()
        {
            foreach (var unit in Resources.FindObjectsOfTypeAll(typeof(Unit)).Cast<Unit>()) {
                // A gait of 0 prints as idle and 1 as walking; any other value is printed as its
                // number. A unit counts as selected when it has any Light among its children.
                int gait = unit.GetComponent<AnimationHandler>().currentState;
                Console.WriteLine(Label(unit) + " | " + (unit.gameObject.activeInHierarchy ? "active" : "hidden") + " | " + (unit.data.Dead ? "dead" : "alive") + " | " + unit.transform.position
                    + " | speed " + unit.api.MovementSpeed.ToString("F1", CultureInfo.InvariantCulture) + " | " + (gait == 0 ? "idle" : gait == 1 ? "walking" : "gait " + gait)
                    + " | target " + Label(unit.data.targetData == null ? null : unit.data.targetData.unit) + (unit.GetComponentsInChildren<Light>().Length > 0 ? " | selected" : ""));
            }
        }
    }
}
