/*
 * Runs a wave-based siege mode inside sandbox battles: during placement, an IMGUI menu assigns
 * placed units to numbered waves, weighted endless rosters, defender reinforcement groups and
 * hold-position sets, and saves them as position-based picks that Reconcile rebinds to live units.
 * When the game state switches to battle, the BeforeState prefix calls Prepare, which freezes
 * settings and entries. StartRound and Conceal then deactivate the chosen units as templates, and
 * Tick, every 0.2 game seconds, queues SpawnRequests and spawns copies at nearby free, supported
 * ground. Battle-only Harmony and IL hooks, installed by Prepare and removed by ResetRound, Fail
 * and Finish, stop hold and idle defenders from walking and retarget AI onto live, visible
 * opponents. All static patch methods reach the running component through the shared static
 * instance, and only Finish, with nativeFinish set, lets the native winner decision through while
 * a round is armed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.WinConditions;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using Unity.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WeldeNo
{
    /// <summary>
    /// The Harmony instance created in Awake uses the same identifier string as this attribute, so
    /// its UnpatchSelf removes only the patches added there, not the battle patches held in
    /// battleHarmony.
    /// </summary>
    [BepInPlugin("melsavel.tabs.siege", "Siege Mod", "0.2.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Persisted settings bound in Awake and edited live from the menu; Prepare copies and
        /// clamps them into the round* fields, so edits made during a battle do not change the
        /// round already running.
        /// </summary>
        ConfigEntry<bool> enabledMode;
        ConfigEntry<bool> redAttacks;
        ConfigEntry<bool> waitUntilClear;
        ConfigEntry<bool> defenderReinforcements;
        ConfigEntry<bool> endlessMode;
        ConfigEntry<int> customWaveCount;
        /// <summary>
        /// Snapshot of endlessMode taken in Prepare; Tick, the battle menu and the growth step read
        /// this rather than the live setting.
        /// </summary>
        bool roundEndless;
        ConfigEntry<int> maximumWaves;
        ConfigEntry<int> spawnBudget;
        ConfigEntry<int> startingUnits;
        ConfigEntry<int> unitsGrowth;
        ConfigEntry<int> maxAttackers;
        ConfigEntry<int> reinforceEvery;
        /// <summary>
        /// Round snapshots from Prepare: starting wave size (grown after each endless wave), growth
        /// per wave, active attacker cap (int.MaxValue for custom waves) and the reinforcement
        /// interval.
        /// </summary>
        int roundUnits;
        int roundGrowth;
        int roundCap;
        int roundReinforceEvery;
        /// <summary>
        /// Set to wavesSent whenever a Tick sees no attackers alive, so a wave counts as survived
        /// only once it has been fully cleared.
        /// </summary>
        int completedWaves;
        /// <summary>
        /// Alive counts exclude hidden templates and concealed riders; Tick refreshes both, and
        /// attackersAlive also gates IdleDefender between ticks and is raised by SpawnOne right
        /// after each attacker spawns.
        /// </summary>
        int attackersAlive;
        int defendersAlive;
        float roundStart;
        float survivedSeconds;
        ConfigEntry<float> firstDelay;
        ConfigEntry<float> waveInterval;
        /// <summary>
        /// Harmony patch methods are static, so they reach the component through this field; every
        /// static guard checks it for null before use.
        /// </summary>
        static Plugin instance;
        /// <summary>
        /// harmony holds the permanent patches from Awake; battleHarmony exists only between
        /// InstallBattleHooks and ReleaseBattleHooks, so movement and targeting are altered only
        /// while a Siege round is prepared.
        /// </summary>
        Harmony harmony, battleHarmony;
        ILHook holdStrideHook;
        bool battleHooksReady, holdStrideHookReady;
        /// <summary>
        /// DecideWinner of the base game mode, resolved in Awake; it is both patched by
        /// BeforeWinner and invoked directly by Finish.
        /// </summary>
        MethodInfo decide;
        /// <summary>
        /// ready means Awake patched successfully; armed means Prepare completed; running means
        /// StartRound ran; finished marks a round that ended or failed; nativeFinish is true only
        /// inside Finish while it calls DecideWinner; panel shows the menu; roundWait snapshots
        /// WaitUntilClear.
        /// </summary>
        bool ready, armed, running, finished, nativeFinish, panel, roundWait;
        Team roundAttack;
        bool editDefenders;
        int defenderUnitsSent, editWave, roundCount, wavesSent, waveMembers, unitsSent;
        /// <summary>
        /// nextWave, nextTick and roundFirst use scaled game time, while nextValidation and
        /// confirmClearUntil use unscaled time so placement checks and the clear confirmation keep
        /// running at any time scale.
        /// </summary>
        float nextWave, nextTick, nextValidation, roundFirst, roundInterval, confirmClearUntil;
        /// <summary>
        /// clearing means the countdown is waiting for attackers to die before restarting;
        /// dispatching means the pending queue of the current wave is still being drained.
        /// </summary>
        bool clearing, dispatching;
        int relocatedThisWave, deferredThisWave;
        float nextBlockedLog;
        bool waitingForSpace;
        Vector2 scroll;
        int menuTab;
        GUIStyle panelStyle, cardStyle, redStyle, blueStyle, titleStyle, helpStyle, tabStyle, activeTabStyle;
        GUISkin styledSkin;
        GameObject shieldRoot, shieldTarget;
        RectTransform shieldRect;
        Rect lastShieldRect;
        /// <summary>
        /// capturedButtons is a bitmask with bit n for mouse button n (0 to 2) pressed over the
        /// panel; shieldReleaseFrame keeps the shield capturing for one frame after the last
        /// release.
        /// </summary>
        int capturedButtons, shieldReleaseFrame = -1;
        bool shieldErrorReported;
        string status = "Enable Siege for the next sandbox battle.";
        string selectionMessage = "Alt+click or Alt+drag to select defender reinforcements.";
        /// <summary>
        /// Keyed by guard label, not by unit, so each kind of blocked movement is logged at most
        /// once every five unscaled seconds across all units.
        /// </summary>
        readonly Dictionary<string, float> nextBlockReport = new Dictionary<string, float>();
        /// <summary>
        /// Entity-to-unit maps rebuilt by RefreshTargets and added to by SpawnOne;
        /// RepairWaveTargets reads them from inside the ECS barrier update to choose replacement
        /// targets.
        /// </summary>
        readonly Dictionary<Unity.Entities.Entity, Unit> actualDefenders = new Dictionary<Unity.Entities.Entity, Unit>();
        readonly Dictionary<Unity.Entities.Entity, Unit> actualAttackers = new Dictionary<Unity.Entities.Entity, Unit>();
        readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// Compared with the game state cast to int; Phase() returns -1 when no state manager
        /// exists, which matches neither.
        /// </summary>
        static readonly int PlacementPhase = 0, BattlePhase = 1;
        /// <summary>
        /// Twenty slots, one per custom wave index; endless mode only uses slot 0 as its roster.
        /// Picks store identity and pose so they survive the loss of the Unit reference.
        /// </summary>
        readonly List<WavePick>[] savedAttackers = Enumerable.Range(0,20).Select(i=>new List<WavePick>()).ToArray();
        readonly List<WavePick>[] manualDefenders = Enumerable.Range(0,20).Select(i=>new List<WavePick>()).ToArray();
        readonly List<WavePick>[] endlessDefenders = Enumerable.Range(0,20).Select(i=>new List<WavePick>()).ToArray();
        readonly List<WavePick> savedHold = new List<WavePick>();
        /// <summary>
        /// Live units that Reconcile resolved from the saved picks, index-aligned with the pick
        /// arrays; Prepare compares their counts to detect missing units.
        /// </summary>
        readonly List<Unit>[] groups = Enumerable.Range(0,20).Select(i=>new List<Unit>()).ToArray();
        readonly List<Unit>[] defenderGroups = Enumerable.Range(0,20).Select(i=>new List<Unit>()).ToArray();
        /// <summary>
        /// Entries frozen by Prepare for the round; in endless mode slot 0 also serves as the pool
        /// of alternate spawn origins used by TrySpawnPoint.
        /// </summary>
        readonly List<Entry>[] roundDefenderGroups = Enumerable.Range(0,20).Select(i=>new List<Entry>()).ToArray();
        readonly List<Entry>[] roundGroups = Enumerable.Range(0,20).Select(i=>new List<Entry>()).ToArray();
        /// <summary>
        /// Placed units used as spawn templates; they stay deactivated during battle and are
        /// removed from the list once destroyed or once they appear in spawned.
        /// </summary>
        readonly List<Unit> hiddenDeploymentTemplates = new List<Unit>();
        /// <summary>
        /// Units linked by mount to a template (for example crew of a wave cannon), deactivated
        /// with it and reactivated by RestoreMountedCrew.
        /// </summary>
        readonly HashSet<Unit> concealedMountedRiders = new HashSet<Unit>();
        readonly Dictionary<Unit, GameObject> selectionGlows = new Dictionary<Unit, GameObject>();
        /// <summary>
        /// Spawn requests for the wave being dispatched; blocked or capped requests are re-enqueued
        /// at the back, so order within a wave is not guaranteed.
        /// </summary>
        readonly Queue<SpawnRequest> pending = new Queue<SpawnRequest>();
        /// <summary>
        /// Spawned units that were not yet alive when created; Tick counts them once alive and
        /// throws if one is still inactive after its deadline.
        /// </summary>
        readonly List<Activation> activating = new List<Activation>();
        readonly HashSet<Unit> spawned = new HashSet<Unit>();
        /// <summary>
        /// Footprints spawned this tick plus those of units still activating, so one batch does not
        /// place two units in the same spot before physics updates.
        /// </summary>
        readonly List<SpawnSpace> spawnReservations = new List<SpawnSpace>();
        /// <summary>
        /// Largest measured radius and height per blueprint, filled by Prepare and reused by
        /// LiveSpawnSpaces so spacing reflects the biggest instance of a type.
        /// </summary>
        readonly Dictionary<UnitBlueprint, SpawnSpace> footprintByType = new Dictionary<UnitBlueprint, SpawnSpace>();
        /// <summary>
        /// Per-blueprint endless settings set from the Roster page; a missing key means weight 10
        /// and unlock wave 1 (see Weight and FirstWave).
        /// </summary>
        readonly Dictionary<UnitBlueprint,int> typeWeights = new Dictionary<UnitBlueprint,int>();
        readonly Dictionary<UnitBlueprint,int> typeFirstWaves = new Dictionary<UnitBlueprint,int>();
        int previewWave = 1;
        readonly List<RosterType> previewRoster = new List<RosterType>();
        readonly List<RosterType> roundRoster = new List<RosterType>();
        readonly System.Random random = new System.Random();
        /// <summary>
        /// Defenders whose walking is blocked this round, both placed units from savedHold and
        /// reinforcement copies of hold entries; dead non-reserve units are pruned each Tick.
        /// </summary>
        readonly HashSet<Unit> roundHold = new HashSet<Unit>();
        /// <summary>
        /// holdSelection and selectedHoldPicks are the working selection on the Defenders tab;
        /// selectedLive is its rebound live list; boundHold holds the live units behind savedHold,
        /// which Apply writes.
        /// </summary>
        readonly HashSet<Unit> holdSelection = new HashSet<Unit>();
        readonly List<WavePick> selectedHoldPicks = new List<WavePick>();
        readonly List<Unit> selectedLive = new List<Unit>();
        readonly List<Unit> boundHold = new List<Unit>();
        /// <summary>
        /// -1 means no scene handle seen yet, so Update skips the reset on the first scene;
        /// previousPhase lets Update detect a re-entry into placement.
        /// </summary>
        int sceneHandle = -1, previousPhase = -1;
        /// <summary>
        /// Menu tabs are 0 Match, 1 Waves or Roster, 2 Defenders and 3 Advanced; selection painting
        /// is active only on tab 2, or on tab 1 when the current list is editable.
        /// </summary>
        bool EditingHold => menuTab == 2;
        bool EditingPlacementSelection => EditingHold || (menuTab == 1 && CanEditSelection);
        /// <summary>
        /// Drag state captured when an Alt drag starts; UpdateSelectionDrag ends the drag if any of
        /// the wave, hold, defender or team settings no longer match these.
        /// </summary>
        bool dragActive, dragHasMode, dragRemove, dragDefenders, dragHold;
        int dragWave;
        Team dragTeam;
        Vector3 dragPrevious;
        readonly HashSet<Unit> dragVisited = new HashSet<Unit>();
        /// <summary>
        /// Frame on which a suppressed press was released; the placement prefix blocks that frame
        /// too, so the release click does not place a unit.
        /// </summary>
        int selectionReleaseFrame = -1;
        bool suppressPlacementUntilRelease;
        /// <summary>
        /// Endless and custom modes keep separate defender group lists, so switching mode does not
        /// overwrite the other mode's defenders.
        /// </summary>
        List<WavePick>[] savedDefenders => endlessMode != null && endlessMode.Value ? endlessDefenders : manualDefenders;
        /// <summary>
        /// Stored weight clamped to 0..100, default 10; a stored 150 reads as 100 and 0 excludes
        /// the type from draws.
        /// </summary>
        int Weight(UnitBlueprint blueprint) { int value; return typeWeights.TryGetValue(blueprint, out value) ? Mathf.Clamp(value, 0, 100) : 10; }
        int FirstWave(UnitBlueprint blueprint) { int value; return typeFirstWaves.TryGetValue(blueprint, out value) ? Mathf.Clamp(value, 1, 10000) : 1; }
        /// <summary>
        /// A type is eligible only with positive weight and an unlock wave not after the given
        /// wave; with unlocks 1 and 5, wave 4 returns only the first.
        /// </summary>
        static List<RosterType> EligibleRoster(IEnumerable<RosterType> roster, int wave)
        { return roster.Where(t => t.Weight > 0 && t.FirstWave <= wave).ToList(); }
        /// <summary>
        /// Groups the entries of one side by blueprint, so each placed copy of a type becomes one
        /// spawn site of that type; sorting by name case-insensitively keeps the menu order stable
        /// between refreshes.
        /// </summary>
        List<RosterType> BuildRoster(IEnumerable<Entry> entries, Team side)
        { return entries.Where(e => e.Side == side).GroupBy(e=>e.Blueprint)
            .Select(g => { var r = new RosterType { Blueprint = g.Key, Weight = Weight(g.Key), FirstWave = FirstWave(g.Key) }; r.Sites.AddRange(g); return r; })
            .OrderBy(t=>BlueprintName(t.Blueprint), StringComparer.OrdinalIgnoreCase).ToList(); }
        /// <summary>
        /// Weighted draw: with weights A=10 and B=30 (total 40) and random value 25, A fails (25 is
        /// not below 10, value becomes 15) and B is chosen. Within the type, one of the least-used
        /// sites is picked at random and its usage raised, spreading spawns across copies. The
        /// throw is reached only if weightTotal exceeds the sum of eligible weights.
        /// </summary>
        Entry DrawRosterEntry(Dictionary<Entry,int> usage, List<RosterType> eligible, int weightTotal)
        { int value = random.Next(weightTotal);
            foreach (var entry in eligible) { if (value < entry.Weight) { int least = int.MaxValue; var choices = new List<Entry>();
                    foreach (var site in entry.Sites) { int used; usage.TryGetValue(site, out used);
                        // Finding a new minimum discards earlier choices; equal usage adds to
                        // them, so choices ends as every site tied for least use.
                        if (used < least) { least = used; choices.Clear(); } if (used == least) choices.Add(site); }
                    var selected = choices[random.Next(choices.Count)]; usage[selected] = least + 1; return selected; }
                value -= entry.Weight; }
            throw new InvalidOperationException("Weighted roster selection failed."); }
        static BaseGameMode Mode() { var service = ServiceLocator.GetService<GameModeService>(); return service != null ? service.CurrentGameMode : null; }
        /// <summary>
        /// Returns -1 when the state manager service is missing, which keeps all phase checks
        /// false.
        /// </summary>
        static int Phase() { var manager = ServiceLocator.GetService<GameStateManager>(); return manager != null ? (int)manager.GameState : -1; }
        static bool Alive(Unit u) { return u != null && u.gameObject.activeInHierarchy && u.data != null && !u.data.Dead; }
        Team Attack { get { return redAttacks.Value ? Team.Red : Team.Blue; } }
        static Team Other(Team t) { return t == Team.Red ? Team.Blue : Team.Red; }
        /// <summary>
        /// Endless mode edits only slot 0, so it reports a single wave; custom counts are clamped
        /// to the 20 available slots.
        /// </summary>
        int WaveCount { get { return endlessMode.Value ? 1 : Mathf.Clamp(customWaveCount.Value,1,20); } }
        /// <summary>
        /// In endless mode the attacker pool is every placed attacker, so painting is allowed only
        /// when editing defender groups.
        /// </summary>
        bool CanEditSelection { get { return !endlessMode.Value || EditingDefenders; } }
        bool EditingDefenders { get { return defenderReinforcements.Value && editDefenders; } }
        List<Unit>[] EditGroups { get { return EditingDefenders ? defenderGroups : groups; } }
        List<WavePick>[] EditPicks { get { return EditingDefenders ? savedDefenders : savedAttackers; } }
        /// <summary>
        /// Hold selection and defender groups target the defending side; attacker waves target the
        /// attacking side.
        /// </summary>
        Team EditTeam { get { return EditingHold || EditingDefenders ? Other(Attack) : Attack; } }
        /// <summary>
        /// Binds settings, then resolves the state setter, DecideWinner and the placement brush
        /// action, and checks each returns void before patching. Any failure leaves ready false and
        /// removes patches already added; only the input shield is optional and merely warns.
        /// </summary>
        void Awake()
        {
            instance=this;
            enabledMode=Config.Bind("Rules","Enabled",false,"Use Siege in sandbox. Disable other gamemodes first.");
            endlessMode=Config.Bind("Rules","Endless",false,"Generate random waves instead of manually assigned groups.");
            customWaveCount=Config.Bind("Waves","Count",10,"Number of custom waves (1-20).");
            redAttacks=Config.Bind("Rules","RedAttacks",true,"Red attacks; turn off for Blue attacks.");
            defenderReinforcements=Config.Bind("Rules","DefenderReinforcements",false,"Deploy selected defender roster at configured wave intervals.");
            maximumWaves=Config.Bind("Waves","MaximumWaves",0,"0 = endless; otherwise stop after this many waves.");
            startingUnits=Config.Bind("Waves","StartingUnits",10,"Number of random attackers in the first wave.");
            unitsGrowth=Config.Bind("Waves","ExtraUnitsPerWave",2,"Additional attackers per wave; 0 keeps wave size fixed.");
            maxAttackers=Config.Bind("Performance","MaxAttackers",100,"Maximum active attacking units for dispatch; native crew and summoned units can still add to this.");
            reinforceEvery=Config.Bind("Waves","DefenderEvery",3,"Deploy defender roster on every Nth wave.");
            firstDelay=Config.Bind("Waves","FirstDelay",10f,"First wave delay in game seconds.");
            waveInterval=Config.Bind("Waves","Interval",45f,"Delay between complete waves, in game seconds.");
            waitUntilClear=Config.Bind("Waves","WaitUntilClear",true,"Start the next countdown only after all active attackers are gone.");
            spawnBudget=Config.Bind("Performance","UnitsPerTick",4,"Native spawn calls per 0.2 game seconds.");
            try {
                // Patching the GameState setter lets the prefix see the requested state while
                // Phase() still reports the old one, so BeforeState can prepare before the battle
                // state takes effect.
                var set=AccessTools.Method(typeof(GameStateManager),"set_GameState",new[]{typeof(GameState)});
                decide=AccessTools.Method(typeof(BaseGameMode),"DecideWinner",new[]{typeof(Team),typeof(string)});
                if (set==null || decide==null || set.ReturnType != typeof(void) || decide.ReturnType != typeof(void)) throw new InvalidOperationException("Required native game hooks unavailable");
                // The brush type is looked up by name without throwing; a missing type or method
                // aborts setup through the same catch as a missing hook.
                var brush = typeof(BaseGameMode).Assembly.GetType("Landfall.TABS.UnitPlacement.BrushBehaviourBase",false);
                var primaryPlacement = brush == null ? null : AccessTools.Method(brush,"PrimaryActionOnObject",new[]{typeof(GameObject),typeof(Vector3)});
                if (primaryPlacement == null || primaryPlacement.ReturnType != typeof(void)) throw new InvalidOperationException("Required placement input hook unavailable");
                harmony=new Harmony("melsavel.tabs.siege");
                harmony.Patch(set,prefix:new HarmonyMethod(typeof(Plugin),"BeforeState"),postfix:new HarmonyMethod(typeof(Plugin),"AfterState"));
                harmony.Patch(decide,prefix:new HarmonyMethod(typeof(Plugin),"BeforeWinner"));
                harmony.Patch(primaryPlacement,prefix:new HarmonyMethod(typeof(Plugin),"BeforePrimaryPlacement"));
                ready=true;
                try { CreateInputShield(); }
                catch(Exception shieldException) { Logger.LogWarning("[Siege] Input shield: " + shieldException.Message); }
                Logger.LogInfo("[Siege] v0.2.1 ready; custom and endless waves; Alt+S menu; battle movement hooks inactive.");
            }
            catch (Exception e) { ready=false; Logger.LogError(e); if (harmony != null) harmony.UnpatchSelf(); }
        }
        /// <summary>
        /// Idempotent once battleHooksReady is set. Stale hooks left by a release that failed cause
        /// a throw, which reaches Fail through Prepare and BeforeState instead of stacking a second
        /// set of patches.
        /// </summary>
        void InstallBattleHooks()
        {
            if (battleHooksReady) return;
            if (battleHarmony != null || holdStrideHook != null) ReleaseBattleHooks();
            if (battleHarmony != null || holdStrideHook != null) throw new InvalidOperationException("Previous Siege battle hooks could not be removed; restart TABS.");
            battleHarmony = new Harmony("melsavel.tabs.siege.battle");
            try {
                var apiType = typeof(Landfall.TABS.AI.UnitAPI);
                // Priority.Last makes GuardWalk run after other prefixes, so the speed it zeroes
                // is the value passed into the native method.
                battleHarmony.Patch(AccessTools.Method(apiType,"SetMovementSpeed"),prefix:new HarmonyMethod(typeof(Plugin),"GuardWalk"){priority=Priority.Last});
                battleHarmony.Patch(AccessTools.Method(apiType,"SetLookDirection"),prefix:new HarmonyMethod(typeof(Plugin),"GuardLook"));
                battleHarmony.Patch(AccessTools.Method(apiType,"SetAttackTarget"),prefix:new HarmonyMethod(typeof(Plugin),"GuardTarget"));
                battleHarmony.Patch(AccessTools.Method(typeof(Unit),"Attack"),prefix:new HarmonyMethod(typeof(Plugin),"GuardAttack"));
                // The postfix runs after every barrier system update; RepairWaveTargets filters to
                // the pre-update barrier so targets are adjusted once per frame.
                battleHarmony.Patch(AccessTools.Method(typeof(Unity.Entities.BarrierSystem),"OnUpdate"),postfix:new HarmonyMethod(typeof(Plugin),"RepairWaveTargets"));
                // The stride gate is optional: a missing member or IL failure only logs a warning,
                // and the round still runs with the other guards.
                try {
                    MethodInfo moveTarget = AccessTools.Method(typeof(MovementHandler),"Move"); FieldInfo moveDataField = AccessTools.Field(typeof(MovementHandler),"data");
                    if (moveTarget == null || moveTarget.ReturnType != typeof(void) || moveTarget.IsStatic || moveDataField == null || moveDataField.FieldType != typeof(DataHandler)) throw new MissingMemberException("MovementHandler.Move/data");
                    // Inserts at the start of Move: load this.data, call GuardHoldStride, branch
                    // to the untouched body when it returns true, otherwise return immediately, so
                    // a held unit's Move does nothing that call.
                    holdStrideHook = new ILHook(moveTarget, il => {
                        if (il.Body.Instructions.Count==0) throw new InvalidOperationException("Empty native Move body");
                        var c = new ILCursor(il); var ok=c.DefineLabel();
                        c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0); c.Emit(Mono.Cecil.Cil.OpCodes.Ldfld,moveDataField); c.EmitDelegate<Func<DataHandler,bool>>(GuardHoldStride); c.Emit(Mono.Cecil.Cil.OpCodes.Brtrue,ok); c.Emit(Mono.Cecil.Cil.OpCodes.Ret); c.MarkLabel(ok);
                    });
                    holdStrideHookReady = true; Logger.LogInfo("[Siege] Hold Position native stride gate installed (round-scoped IL hook).");
                } catch (Exception e) { Logger.LogWarning("[Siege] Hold Position stride gate unavailable: " + e.Message); }
                // The gait guard is also optional; its failure leaves the speed and stride guards
                // in place.
                try {
                    battleHarmony.Patch(AccessTools.Method(typeof(SetAnimationByInput),"BatchedUpdate"),postfix:new HarmonyMethod(typeof(Plugin),"GuardHoldGait"){priority=Priority.Last});
                    Logger.LogInfo("[Siege] Hold Position input animation guard installed.");
                } catch (Exception e) { Logger.LogWarning("[Siege] Hold gait guard unavailable: " + e.Message); }
                battleHooksReady = true; Logger.LogInfo("[Siege] Battle movement hooks active.");
            } catch { ReleaseBattleHooks(); throw; }
        }
        /// <summary>
        /// Each handle is cleared only after it is released without error, so a failed release
        /// leaves it set and the next InstallBattleHooks refuses to continue. The success log
        /// appears only if something was installed and both handles are now gone.
        /// </summary>
        void ReleaseBattleHooks()
        {
            bool attempted = battleHarmony != null || holdStrideHook != null;
            battleHooksReady = false; holdStrideHookReady = false;
            if (holdStrideHook != null) { try { holdStrideHook.Dispose(); holdStrideHook=null; } catch (Exception e) { Logger.LogError("[Siege] Could not release stride hook: " + e); } }
            if (battleHarmony != null) { try { battleHarmony.UnpatchSelf(); battleHarmony=null; } catch (Exception e) { Logger.LogError("[Siege] Could not release battle patches: " + e); } }
            if (attempted && battleHarmony == null && holdStrideHook == null) Logger.LogInfo("[Siege] Battle movement hooks released; native movement available to other mods.");
        }
        /// <summary>
        /// True only for a live unit not on the attacking side while an enabled round runs, with an
        /// AI API, not possessed and not remotely controlled; player-driven units are never frozen.
        /// </summary>
        static bool AutoDefender(Unit unit) {
            var plugin = instance;
            return plugin != null && plugin.running && plugin.enabledMode.Value && Alive(unit) && unit.Team != plugin.roundAttack
                && unit.api != null && !unit.api.IsPossessed && !unit.IsRemotelyControlled;
        }
        /// <summary>
        /// Between waves, when no attackers are counted, every automatic defender is treated as
        /// idle and frozen.
        /// </summary>
        static bool IdleDefender(Unit unit) { var plugin = instance; return AutoDefender(unit) && plugin.attackersAlive == 0; }
        /// <summary>
        /// Reserve templates are excluded so hidden units in roundHold are not logged or driven by
        /// the hold guards.
        /// </summary>
        static bool AssignedHold(Unit unit) { var plugin = instance; return AutoDefender(unit) && plugin.roundHold.Contains(unit) && !plugin.Reserve(unit); }
        /// <summary>
        /// Prefix on SetMovementSpeed: ___m_unit is the API's unit field and __0 the requested
        /// speed, modified by reference. Held units get speed 0 and nonzero requests are logged;
        /// idle defenders and reserve units also get 0. The native method always runs with the
        /// adjusted value.
        /// </summary>
        static void GuardWalk(Unit ___m_unit,ref float __0) {
            if (AssignedHold(___m_unit)) {
                if (Mathf.Abs(__0) > .0001f) instance.NoteBlock(___m_unit, "speed request");
                __0 = 0;
            }
            else if (IdleDefender(___m_unit) || (instance != null && instance.running && instance.Reserve(___m_unit))) __0 = 0;
        }
        /// <summary>
        /// Throttled per label: a "speed request" logged at t=10 blocks further "speed request"
        /// logs from any unit until t=15 unscaled.
        /// </summary>
        void NoteBlock(Unit u,string guard) {
            float next; if (nextBlockReport.TryGetValue(guard,out next) && Time.unscaledTime < next) return; nextBlockReport[guard]=Time.unscaledTime+5f;
            Logger.LogInfo("[Siege] Hold blocked " + guard + " | " + BlueprintName(u.unitBlueprint) + " #" + u.GetInstanceID());
        }
        /// <summary>
        /// Clears the unit's input direction each call; callers include FixedUpdate, Tick,
        /// StartRound and the movement guards, so direct input cannot accumulate between them.
        /// </summary>
        static void StopAssignedWalk(Unit unit) { if (!AssignedHold(unit) || unit.data.input == null) return; if (unit.data.input.inputDirection != Vector3.zero) { instance.NoteBlock(unit, "direct walk input"); unit.data.input.inputDirection=Vector3.zero; } }
        /// <summary>
        /// Called from the IL stub; returning true lets the native Move run, false skips it after
        /// zeroing input.
        /// </summary>
        static bool GuardHoldStride(DataHandler data) { if (data==null || !AssignedHold(data.unit)) return true; instance.NoteBlock(data.unit,"stride gate"); StopAssignedWalk(data.unit); return false; }
        /// <summary>
        /// Postfix after the animation batch update: for held units it zeroes input and resets
        /// animation states 1 through 3 to state 0.
        /// </summary>
        static void GuardHoldGait(DataHandler ___data,AnimationHandler ___anim) {
            if (___data==null || ___anim==null || !AssignedHold(___data.unit)) return;
            StopAssignedWalk(___data.unit);
            if (___anim.currentState>=1 && ___anim.currentState<=3) { instance.NoteBlock(___data.unit,"input-driven gait"); ___anim.currentState=0; }
        }
        /// <summary>
        /// Returning false skips SetLookDirection only for idle defenders and reserve units; held
        /// defenders can still turn toward enemies.
        /// </summary>
        static bool GuardLook(Unit ___m_unit)
        { return !IdleDefender(___m_unit) && !(instance != null && instance.running && instance.Reserve(___m_unit)); }
        bool Reserve(Unit u) { return u != null && (hiddenDeploymentTemplates.Contains(u) || concealedMountedRiders.Contains(u)); }
        /// <summary>
        /// __2 is the third argument, the target's DataHandler. Targeting is refused, and the
        /// unit's aim cleared, when the unit is a reserve or idle, or when its target is a reserve
        /// or dead.
        /// </summary>
        static bool GuardTarget(Unit ___m_unit, DataHandler __2)
        {
            var plugin = instance;
            if (plugin == null || !plugin.running) return true;
            if (plugin.Reserve(___m_unit) || IdleDefender(___m_unit) || (__2 != null && __2.unit != null && (plugin.Reserve(__2.unit) || !Alive(__2.unit)))) { ClearAim(___m_unit); return false; }
            return true;
        }
        /// <summary>
        /// __1 is the attacked rigidbody; a null body is allowed, and any body is checked through
        /// ValidAttackBody.
        /// </summary>
        static bool GuardAttack(Unit __instance, Rigidbody __1)
        {
            var plugin = instance;
            return plugin == null || !plugin.running || (!plugin.Reserve(__instance) && !IdleDefender(__instance) && (__1 == null || plugin.ValidAttackBody(__1)));
        }
        /// <summary>
        /// Bodies with no owning Unit (scenery or projectiles) are allowed; bodies of hidden
        /// templates or dead units are not.
        /// </summary>
        bool ValidAttackBody(Rigidbody body) { var owner = body.GetComponentInParent<Unit>(); return owner == null || (!Reserve(owner) && Alive(owner)); }
        /// <summary>
        /// Clearing every aim field makes the native AI drop the current target instead of firing
        /// at a stale one.
        /// </summary>
        static void ClearAim(Unit u)
        {
            if (u == null || u.data == null) return;
            u.data.targetMainRig = null; u.data.targetData = null; u.data.inRange = false; u.data.CanSeeTarget = false;
        }
        /// <summary>
        /// Rebuilt from scratch each call; units without an ECS entity or main rig are skipped. Any
        /// team other than the attacking one is filed as a defender.
        /// </summary>
        void RefreshTargets(Unit[] roster)
        {
            actualDefenders.Clear(); actualAttackers.Clear();
            foreach (var unit in roster) if (Alive(unit) && !Reserve(unit) && unit.api != null && unit.data.mainRig != null) {
                var entity = unit.GetComponent<Unity.Entities.GameObjectEntity>(); if (entity == null || entity.Entity == Unity.Entities.Entity.Null) continue;
                if (unit.Team == roundAttack) actualAttackers[entity.Entity]=unit; else actualDefenders[entity.Entity]=unit;
            }
        }
        /// <summary>
        /// Acts only during a running round, on the pre-update barrier and with an active world;
        /// attackers are checked against defenders, then defenders against attackers.
        /// </summary>
        static void RepairWaveTargets(Unity.Entities.BarrierSystem __instance)
        {
            var plugin = instance; if (plugin == null || !plugin.running || !(__instance is EzECS.Barriers.PreUpdateBarrier) || World.Active==null) return;
            var manager = World.Active.GetExistingManager<Unity.Entities.EntityManager>(); if (manager==null) return;
            plugin.RepairSide(manager,plugin.actualAttackers,plugin.actualDefenders);
            plugin.RepairSide(manager,plugin.actualDefenders,plugin.actualAttackers);
        }
        /// <summary>
        /// Only units using EnemyLeastWeightTargeting, under AI control and with a HasTargetTag are
        /// checked. A target that is a live, non-reserve opponent is kept; otherwise the opponent
        /// with the smallest squared main-rig distance is written back. With no candidates best
        /// stays Entity.Null, which clears the target. Aim is cleared only when the tag changed.
        /// </summary>
        void RepairSide(Unity.Entities.EntityManager manager,Dictionary<Unity.Entities.Entity,Unit> actors,Dictionary<Unity.Entities.Entity,Unit> opponents)
        {
            foreach (var pair in actors) {
                var actor = pair.Value;
                if (!Alive(actor) || actor.data.mainRig==null || actor.api==null || !(actor.api.CurrentTargetingType is Landfall.TABS.AI.Components.Tags.EnemyLeastWeightTargeting) || actor.api.IsPossessed || actor.IsRemotelyControlled || !manager.Exists(pair.Key) || !manager.HasComponent<Landfall.TABS.AI.Components.Tags.HasTargetTag>(pair.Key)) continue;
                var tag = manager.GetComponentData<Landfall.TABS.AI.Components.Tags.HasTargetTag>(pair.Key);
                Unit target; if (opponents.TryGetValue(tag.Target,out target) && Alive(target) && !Reserve(target)) continue;
                Unity.Entities.Entity best = Unity.Entities.Entity.Null; float distance=float.PositiveInfinity;
                foreach (var candidate in opponents) {
                    var other = candidate.Value; if (!Alive(other) || Reserve(other) || other.data.mainRig==null || !manager.Exists(candidate.Key)) continue;
                    float d=(actor.data.mainRig.position-other.data.mainRig.position).sqrMagnitude;
                    if (d<distance) { distance=d; best=candidate.Key; }
                }
                if (tag.Target != best) { tag.Target = best; manager.SetComponentData(pair.Key, tag); ClearAim(actor); }
            }
        }
        /// <summary>
        /// Only acts while the unit counts as an idle defender, so reinforcements and held units
        /// resume once attackers reappear.
        /// </summary>
        static void HoldDefender(Unit unit)
        { if (!IdleDefender(unit)) return; unit.data.targetData=null; unit.data.targetMainRig=null; unit.data.inRange=false; unit.data.CanSeeTarget=false; unit.api.SetMovementSpeed(0,true); }
        /// <summary>
        /// Looks for a fixed list of other plugin type names in all loaded assemblies. A found type
        /// counts as active when its static instance is set and its enabledMode is not false (a
        /// missing field counts as enabled); for names containing "Domination", an empty flags
        /// collection counts as inactive. Returns the first dot-separated segment of the name for
        /// messages.
        /// </summary>
        string Conflict()
        {
            foreach (var name in new[]{"MelsavelEndlessSurvival.Plugin","MelsavelDomination.Plugin","MelsavelAttrition.Plugin","Attrition.Plugin","MelsavelHeadquarters.Plugin"})
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name,false); if (type==null) continue;
                var field = type.GetField("instance",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
                var otherPlugin = field==null?null:field.GetValue(null); if (otherPlugin==null) continue;
                var enabled = type.GetField("enabledMode",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
                var value = enabled==null?null:enabled.GetValue(otherPlugin) as ConfigEntry<bool>;
                if (value!=null && !value.Value) continue;
                if (name.Contains("Domination"))
                {
                    var flags = type.GetField("flags",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
                    var selected = flags==null?null:flags.GetValue(otherPlugin) as System.Collections.ICollection;
                    if (selected != null && selected.Count==0) continue;
                }
                return name.Split('.')[0];
            }
            return null;
        }
        /// <summary>
        /// Height is 565 in enabled placement, 92 with Siege disabled and 205 in battle, limited by
        /// the screen. On 1920x1080 in enabled placement: width 470, height 565, x = 1920-470-16 =
        /// 1434, y = min(80, max(16, 1080-565-16)) = 80.
        /// </summary>
        Rect PanelRect()
        { var width=Mathf.Min(470f,Screen.width-24); var height=Mathf.Min(Phase()==PlacementPhase?enabledMode.Value?565f:92f:205f,Screen.height-32);
            return new Rect(Mathf.Max(12,Screen.width-width-16),Mathf.Min(80,Mathf.Max(16,Screen.height-height-16)),width,height); }
        /// <summary>
        /// The menu stays visible after placement only while a round is armed or finished, so it
        /// can show battle progress and the final status.
        /// </summary>
        bool MenuVisible() { return ready && panel && Mode() is SandboxGameMode && (Phase()==PlacementPhase || armed || finished); }
        /// <summary>
        /// Builds an overlay canvas at sorting order 32767 holding a transparent Image that is a
        /// raycast target, covering the panel so UI underneath gets no pointer events there. The
        /// root is built inactive and activated last, and the driver component's Tick is set to
        /// RefreshInputShield.
        /// </summary>
        void CreateInputShield()
        {
            shieldRoot = new GameObject("Siege UI Input Shield", typeof(RectTransform));
            shieldRoot.SetActive(false); shieldRoot.transform.SetParent(transform,false);
            var canvas = shieldRoot.AddComponent<Canvas>(); canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.overrideSorting=true; canvas.sortingOrder=32767; canvas.scaleFactor=1;
            shieldRoot.AddComponent<GraphicRaycaster>();
            shieldTarget = new GameObject("Menu pointer target", typeof(RectTransform)); shieldTarget.transform.SetParent(shieldRoot.transform,false);
            shieldRect=(RectTransform)shieldTarget.transform; shieldRect.anchorMin=shieldRect.anchorMax=new Vector2(0,1); shieldRect.pivot=new Vector2(0,1);
            var image=shieldTarget.AddComponent<Image>(); image.color=Color.clear; image.raycastTarget=true; shieldTarget.AddComponent<SiegeInputShieldTarget>();
            shieldTarget.SetActive(false);
            var driver = shieldRoot.AddComponent<SiegeInputShieldDriver>(); driver.Tick=RefreshInputShield;
            shieldRoot.SetActive(true);
        }
        /// <summary>
        /// Captures while any tracked button is held, and through the frame after its release.
        /// </summary>
        bool ShieldHasCapture() { return capturedButtons != 0 || Time.frameCount <= shieldReleaseFrame; }
        /// <summary>
        /// Mouse y is flipped because Input uses a bottom-left origin and the panel rect a top-left
        /// one. A press over the panel sets its button bit; release, or the button no longer being
        /// held, clears it. While anything is captured the target covers the whole screen, so a
        /// drag started on the menu never reaches the game. Errors disable the target and warn
        /// once.
        /// </summary>
        void RefreshInputShield()
        {
            if (shieldTarget==null) return;
            try {
                bool menuVisible = MenuVisible(), shouldReceive;
                var rect = PanelRect(); var mouse=Input.mousePosition;
                bool overPanel = menuVisible && rect.Contains(new Vector2(mouse.x,Screen.height-mouse.y));
                for (int button=0; button<3; button++) { int mask=1<<button;
                    if (overPanel && Input.GetMouseButtonDown(button)) capturedButtons |= mask;
                    if ((capturedButtons & mask) != 0 && (Input.GetMouseButtonUp(button) || (!Input.GetMouseButton(button) && !Input.GetMouseButtonDown(button)))) { capturedButtons &= ~mask; shieldReleaseFrame=Time.frameCount+1; }
                }
                shouldReceive = ShieldHasCapture();
                if (!menuVisible && !shouldReceive) { if (shieldTarget.activeSelf) shieldTarget.SetActive(false); return; }
                if (shouldReceive) rect = new Rect(0,0,Screen.width,Screen.height);
                // Resizing only when the rect changed avoids rebuilding the canvas every frame;
                // anchoredPosition y is negative because the target is anchored and pivoted at the
                // top-left corner.
                if (!shieldTarget.activeSelf || lastShieldRect != rect) {
                    shieldRect.anchoredPosition = new Vector2(rect.x,-rect.y); shieldRect.sizeDelta = new Vector2(rect.width,rect.height); lastShieldRect=rect;
                    shieldTarget.SetActive(true); Canvas.ForceUpdateCanvases();
                }
            } catch (Exception e) { if (shieldTarget != null) shieldTarget.SetActive(false); if (!shieldErrorReported) { shieldErrorReported=true; Logger.LogWarning("[Siege] Input shield: "+e.Message); } }
        }
        /// <summary>
        /// Markers are deactivated before Destroy because Destroy takes effect at the end of the
        /// frame, and they must vanish at once.
        /// </summary>
        void ClearGlows()
        {
            foreach (var marker in selectionGlows.Values) if (marker != null) { marker.SetActive(false); UnityEngine.Object.Destroy(marker); }
            selectionGlows.Clear();
        }
        /// <summary>
        /// Wipes every saved assignment of both modes plus hold data; used when sides switch, since
        /// picks are side-specific, and on destroy.
        /// </summary>
        void ClearGroups() { EndSelectionDrag(); ClearGlows(); foreach(var g in groups) g.Clear(); foreach(var g in defenderGroups) g.Clear(); foreach(var g in savedAttackers.Concat(manualDefenders).Concat(endlessDefenders)) g.Clear(); savedHold.Clear(); boundHold.Clear(); holdSelection.Clear(); selectedHoldPicks.Clear(); selectedLive.Clear(); }
        /// <summary>
        /// PlacementId and BindReason are not copied, so a copied pick rebinds through its bound
        /// unit or by proximity.
        /// </summary>
        static WavePick CopyPick(WavePick original) { return new WavePick { Bound = original.Bound, BlueprintName = original.BlueprintName, BaseName = original.BaseName, Side = original.Side, Position = original.Position, Rotation = original.Rotation }; }
        /// <summary>
        /// A match needs the same side, the same trimmed blueprint name and the same unit base
        /// name, compared ordinally.
        /// </summary>
        static bool SameBlueprint(WavePick pick, Unit unit)
        { return pick != null && unit != null && unit.unitBlueprint != null && unit.unitBlueprint.UnitBase != null
            && pick.Side == unit.Team && string.Equals(pick.BlueprintName, BlueprintName(unit.unitBlueprint), StringComparison.Ordinal)
            && string.Equals(pick.BaseName, unit.unitBlueprint.UnitBase.name, StringComparison.Ordinal); }
        /// <summary>
        /// Besides an identity match, the placement must lie within 0.75 units (0.5625 squared) and
        /// turned no more than 35 degrees, so a unit moved slightly in the layout still rebinds.
        /// </summary>
        static bool NearOriginalPlacement(WavePick pick, Entry actual)
        {
            if (pick == null || actual == null || actual.Blueprint == null || actual.Blueprint.UnitBase == null || pick.Side != actual.Side
                || !string.Equals(pick.BlueprintName, BlueprintName(actual.Blueprint), StringComparison.Ordinal)
                || !string.Equals(pick.BaseName, actual.Blueprint.UnitBase.name, StringComparison.Ordinal)) return false;
            if ((pick.Position-actual.Position).sqrMagnitude > .5625f) return false;
            return Quaternion.Angle(pick.Rotation,actual.Rotation) <= 35;
        }
        static WavePick MakePick(Unit unit, Entry entry)
        { return new WavePick { Bound=unit,PlacementId=entry.PlacementId,BlueprintName=BlueprintName(entry.Blueprint),BaseName=entry.Blueprint.UnitBase.name,Side=entry.Side,Position=entry.Position,Rotation=entry.Rotation }; }
        /// <summary>
        /// Reads both team layouts and resolves each runtime reference to its unit, skipping
        /// headquarters and blueprints without a base or name. Each entry carries layout position
        /// and rotation plus the reference Guid used by RebindHold.
        /// </summary>
        Dictionary<Unit,Entry> PlacementEntries()
        { var result=new Dictionary<Unit,Entry>(); var mode=Mode(); var references=ServiceLocator.GetService<RuntimeReferenceService>(); if(mode==null || mode.TeamLayouts==null || references==null) return result;
            foreach(var team in new[]{Team.Red,Team.Blue}){ var layout=mode.TeamLayouts.GetTeamLayout(team); if(layout==null) continue;
                foreach(var item in layout){ if(item==null || item.RuntimeReference==null) continue; var unit=references.GetReferenceTarget<Unit>(item.RuntimeReference);
                    if(unit!=null && unit.Team==team && !IsHQ(unit) && ValidWaveBlueprint(unit.unitBlueprint)) { result[unit]=MakeEntry(unit,item.m_position,item.GetRotation()); result[unit].PlacementId=item.RuntimeReference.Guid; } } }
            return result; }
        /// <summary>
        /// Rebinds every saved pick to the current scene: wave picks for both sides, saved hold
        /// picks and the working hold selection. Runs every 0.5 s in placement and after each edit,
        /// and rebuilds the roster preview from current attacker entries.
        /// </summary>
        void Reconcile(Dictionary<Unit,Entry> available=null)
        {
            editWave = Mathf.Clamp(editWave,0,WaveCount-1);
            if (available==null) available=PlacementEntries();
            previewRoster.Clear(); previewRoster.AddRange(BuildRoster(available.Values,Attack));
            foreach (var pair in new[]{new{Saved=savedAttackers,Live=groups},new{Saved=savedDefenders,Live=defenderGroups}}) for(int i=0;i<20;i++) RebindPicks(pair.Saved[i],pair.Live[i],available);
            RebindHold(savedHold,boundHold,available);
            // Picks left over from before a side switch are dropped, so the selection only ever
            // holds current defenders.
            selectedHoldPicks.RemoveAll(p => p.Side != Other(Attack));
            RebindHold(selectedHoldPicks,selectedLive,available);
            holdSelection.Clear(); foreach(var u in selectedLive) holdSelection.Add(u);
        }
        /// <summary>
        /// Keeps an existing binding if the unit is still placed, matches and is unused; otherwise
        /// binds the nearest unused placement within NearOriginalPlacement tolerance. used stops
        /// two picks from sharing a unit, and unmatched picks stay with Bound null, counting as
        /// missing.
        /// </summary>
        static void RebindPicks(List<WavePick> saved,List<Unit> live,Dictionary<Unit,Entry> available)
        {
            live.Clear(); var used=new HashSet<Unit>();
            foreach(var pick in saved){ Entry entry; Unit unit=pick.Bound;
                if(unit!=null && available.TryGetValue(unit,out entry) && SameBlueprint(pick,unit) && !used.Contains(unit)){ pick.Position=entry.Position; pick.Rotation=entry.Rotation; }
                else { unit=null; float nearest=float.MaxValue;
                    foreach(var candidate in available){ if(used.Contains(candidate.Key) || !NearOriginalPlacement(pick,candidate.Value)) continue; float d=(pick.Position-candidate.Value.Position).sqrMagnitude; if(d<nearest){nearest=d;unit=candidate.Key;} }
                    pick.Bound=unit; }
                if(unit!=null){ used.Add(unit); live.Add(unit); }
            }
        }
        void BindHold(List<Unit> live,WavePick pick,Unit unit,Entry entry,string reason){ pick.Bound=unit; pick.PlacementId=entry.PlacementId; pick.Position=entry.Position; pick.Rotation=entry.Rotation; pick.BindReason=reason; live.Add(unit); }

        /// <summary>
        /// First pass keeps valid bindings or matches by placement Guid. Second pass takes the
        /// nearest free unit of the same type but refuses beyond 0.75 units, or when it is
        /// ambiguous: the second nearest within 0.0001 squared, or another unresolved pick equally
        /// close to that unit. BindReason records the outcome for the Prepare log.
        /// </summary>
        void RebindHold(List<WavePick> picks,List<Unit> live,Dictionary<Unit,Entry> available)
        {
            live.Clear(); if(picks.Count==0) return;
            var free=new HashSet<Unit>(available.Keys); var unresolved=new List<WavePick>();
            foreach(var pick in picks){ Unit unit=pick.Bound; if(unit==null || !free.Contains(unit) || !SameBlueprint(pick,unit)) unit=pick.PlacementId!=Guid.Empty?free.FirstOrDefault(u=>available[u].PlacementId==pick.PlacementId && SameBlueprint(pick,u)):null;
                if(unit==null){ pick.Bound=null; unresolved.Add(pick); } else { free.Remove(unit); BindHold(live,pick,unit,available[unit],"placement identity"); } }
            foreach(var pick in unresolved){
                Unit best = null; float nearest = float.PositiveInfinity, second = float.PositiveInfinity;
                foreach(var candidate in free){ if(!SameBlueprint(pick,candidate)) continue; float distance=(available[candidate].Position-pick.Position).sqrMagnitude;
                    if(distance<nearest){ second=nearest; nearest=distance; best=candidate; }
                    else if(distance<second) second=distance; }
                if(best==null) pick.BindReason="no free matching team/blueprint";
                else if(nearest>.5625f) pick.BindReason="nearest matching placement "+Mathf.Sqrt(nearest).ToString("F2")+" units away";
                else if(second-nearest<.0001f || unresolved.Any(other=>other!=pick && other.Bound==null && SameBlueprint(other,best) && (other.Position-available[best].Position).sqrMagnitude<=nearest+.0001f)) pick.BindReason="ambiguous rebuilt placements";
                else { free.Remove(best); BindHold(live,pick,best,available[best],"rebuilt layout position"); }
            }
        }

        /// <summary>
        /// Reconciles first so the selection holds live units, adds or removes savedHold picks for
        /// selected defenders without duplicates, then reconciles again to rebuild boundHold.
        /// </summary>
        void ApplyHoldSelection(bool assign)
        {
            EndSelectionDrag();
            var available=PlacementEntries(); Reconcile(available);
            foreach (var unit in holdSelection.ToArray()) { Entry entry; if(unit==null || unit.Team != Other(Attack) || !available.TryGetValue(unit,out entry)) continue; int found=savedHold.FindIndex(p=>p.Bound==unit);
                if (assign && found < 0) savedHold.Add(MakePick(unit,entry)); else if (!assign && found >= 0) savedHold.RemoveAt(found); }
            Reconcile(null);
        }
        /// <summary>
        /// Lists each wave with unbound picks; saved[2] holding two missing picks with WaveCount 2
        /// gives "3 (2 missing, inactive)". Defender waves are also marked inactive while
        /// reinforcements are off.
        /// </summary>
        string MissingWaveSummary(List<WavePick>[] saved,bool defenders)
        {
            var parts = new List<string>();
            for(int i=0;i<saved.Length;i++) {
                int missing = saved[i].Count(pick => pick.Bound==null);
                if (missing>0) parts.Add((i+1)+" ("+missing+" missing"+((i>=WaveCount || (defenders && !defenderReinforcements.Value))?", inactive":"")+")");
            }
            return string.Join(", ", parts.ToArray());
        }
        /// <summary>
        /// Unit references from a previous scene are dropped, but picks keep their pose and names
        /// so Reconcile can rebind them to the reloaded layout.
        /// </summary>
        void UnbindPicksForSceneReload()
        {
            ClearGlows();
            foreach (var list in savedAttackers.Concat(manualDefenders).Concat(endlessDefenders)) foreach (var pick in list) pick.Bound=null;
            foreach (var list in groups) list.Clear(); foreach (var list in defenderGroups) list.Clear();
            foreach (var pick in savedHold) pick.Bound=null;
            boundHold.Clear(); holdSelection.Clear(); selectedHoldPicks.Clear(); selectedLive.Clear();
        }
        static void CopyWave(List<WavePick> from, List<WavePick> to) { to.Clear(); foreach(var pick in from) to.Add(CopyPick(pick)); }
        /// <summary>
        /// Synchronises markers with the set being edited: markers of units no longer in it are
        /// destroyed, new units get one; markers are children of their unit so they follow it.
        /// </summary>
        void RefreshGlows()
        {
            if(!enabledMode.Value || Conflict()!=null || Phase()!=PlacementPhase) { ClearGlows(); return; }
            var units = EditingHold ? holdSelection.ToList() : EditGroups[editWave];
            foreach(var existing in selectionGlows.ToArray()) if(existing.Key==null || !units.Contains(existing.Key)) { if(existing.Value!=null) { existing.Value.SetActive(false); UnityEngine.Object.Destroy(existing.Value);} selectionGlows.Remove(existing.Key); }
            foreach(var unit in units) if(unit!=null && !selectionGlows.ContainsKey(unit)) { var marker=new GameObject("Siege_Selected_Roster_"+(editWave+1)); marker.transform.SetParent(unit.transform,false); MakeGlow(unit,marker); selectionGlows.Add(unit,marker); }
        }
        static bool AltHeld() { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); }
        /// <summary>
        /// Called each Update and from the placement prefix; true swallows the native placement
        /// click. A press started with Alt selection or over the panel keeps placement suppressed
        /// until release, and the release frame is recorded so the prefix still blocks when the
        /// native action fires on that frame. Outside sandbox placement with the panel open,
        /// suppression is cancelled.
        /// </summary>
        bool BlockNativePlacement()
        {
            if (ShieldHasCapture() || selectionReleaseFrame == Time.frameCount) return true;
            if (!ready || !panel || !(Mode() is SandboxGameMode) || Phase() != PlacementPhase) { suppressPlacementUntilRelease=false; return false; }
            bool down=Input.GetMouseButton(0), altPlacement=enabledMode.Value && EditingPlacementSelection && AltHeld(), overPanel=OverPanel(Input.mousePosition);
            if (!down && suppressPlacementUntilRelease) { selectionReleaseFrame=Time.frameCount; suppressPlacementUntilRelease=false; return true; }
            if (Input.GetMouseButtonDown(0)) suppressPlacementUntilRelease=false;
            if (down && (altPlacement || overPanel)) suppressPlacementUntilRelease=true;
            return altPlacement || overPanel || suppressPlacementUntilRelease;
        }
        /// <summary>
        /// Returning false from a Harmony prefix skips the native brush action.
        /// </summary>
        static bool BeforePrimaryPlacement() { var plugin = instance; return plugin == null || !plugin.BlockNativePlacement(); }
        void EndSelectionDrag() { dragActive=false; dragHasMode=false; dragVisited.Clear(); }
        bool OverPanel(Vector3 mouse) { return panel && PanelRect().Contains(new Vector2(mouse.x,Screen.height-mouse.y)); }
        /// <summary>
        /// Takes the nearest raycast hit, including triggers, on a unit from the layout. If nothing
        /// is hit, it falls back to the unit whose point 1.25 above its rig center projects within
        /// 42 pixels of the cursor; units behind the camera are skipped.
        /// </summary>
        Unit PickAt(Camera camera,Vector3 mouse,Dictionary<Unit,Entry> available)
        {
            Unit chosen=null; float nearest=float.MaxValue;
            var hits = Physics.RaycastAll(camera.ScreenPointToRay(mouse),10000f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Collide);
            foreach(var hit in hits) { if(hit.collider==null) continue; var unit=hit.collider.GetComponentInParent<Unit>(); if(unit!=null && available.ContainsKey(unit) && hit.distance<nearest) { chosen=unit; nearest=hit.distance; } }
            if(chosen==null) {
                float bestDistance=42f*42f;
                foreach(var unit in available.Keys) { if(unit==null) continue; var center=unit.data!=null && unit.data.mainRig!=null ? unit.data.mainRig.position : unit.transform.position;
                    Vector3 screen=camera.WorldToScreenPoint(center+Vector3.up*1.25f); if(screen.z<=0) continue; float distance=new Vector2(screen.x-mouse.x,screen.y-mouse.y).sqrMagnitude;
                    if(distance<bestDistance) { chosen=unit; bestDistance=distance; } }
            }
            return chosen;
        }
        /// <summary>
        /// dragVisited lets each unit change at most once per drag, and the first unit touched
        /// fixes whether the drag adds or removes. For wave picks, an unbound pick near this
        /// placement counts as existing, so reselecting a missing unit does not add a duplicate.
        /// Hold painting only edits the working selection; savedHold changes only through Apply.
        /// </summary>
        bool PaintUnit(Unit chosen,Dictionary<Unit,Entry> available)
        {
            Entry selected; if(chosen==null || chosen.Team!=dragTeam || !dragVisited.Add(chosen) || !available.TryGetValue(chosen,out selected)) return false;
            if(dragHold) { bool alreadySelected=holdSelection.Contains(chosen); if(!dragHasMode) { dragRemove=alreadySelected; dragHasMode=true; } if(dragRemove) { selectedHoldPicks.RemoveAll(p=>p.Bound==chosen); return holdSelection.Remove(chosen); } if(!holdSelection.Add(chosen)) return false; selectedHoldPicks.Add(MakePick(chosen,selected)); return true; }
            var picks = EditPicks[editWave]; int existing=picks.FindIndex(pick=>pick.Bound==chosen); if(existing<0) existing=picks.FindIndex(pick=>pick.Bound==null && NearOriginalPlacement(pick,selected));
            if(!dragHasMode) { dragRemove=existing>=0; dragHasMode=true; }
            if(dragRemove) { if(existing<0) return false; picks.RemoveAt(existing); } else { if(existing>=0) return false; picks.Add(MakePick(chosen,selected)); }
            return true;
        }
        /// <summary>
        /// A drag starts on an Alt press outside the panel and ends when Alt or the button is
        /// released, the edit context changes or the cursor reaches the panel. Moves under one
        /// pixel are ignored; larger ones are sampled every 16 pixels, up to 12 samples: a 100
        /// pixel move gives ceil(6.25) = 7 samples.
        /// </summary>
        void UpdateSelectionDrag(bool alt)
        {
            if(!alt || !Input.GetMouseButton(0)) { EndSelectionDrag(); return; }
            Vector3 mouse=Input.mousePosition; bool mouseDown=Input.GetMouseButtonDown(0);
            if(mouseDown) { EndSelectionDrag(); if(OverPanel(mouse) || Conflict()!=null) return; dragActive=true; dragWave=editWave; dragHold=EditingHold; dragDefenders=EditingDefenders; dragTeam=EditTeam; dragPrevious=mouse; }
            if(!dragActive) return;
            if(dragHold!=EditingHold || dragWave!=editWave || dragDefenders!=EditingDefenders || dragTeam!=EditTeam || OverPanel(mouse) || Conflict()!=null) { EndSelectionDrag(); return; }
            if(!mouseDown && Vector3.Distance(dragPrevious,mouse)<1) return;
            var camera=PlacementCamera(); if(camera==null) { EndSelectionDrag(); return; }
            var available=PlacementEntries(); int steps=Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(dragPrevious,mouse)/16f),1,12); int changed=0;
            for(int s=1;s<=steps;s++) { var sample=Vector3.Lerp(dragPrevious,mouse,s/(float)steps); if(OverPanel(sample)) { EndSelectionDrag(); break; } var chosen=PickAt(camera,sample,available); if(PaintUnit(chosen,available)) changed++; }
            dragPrevious=mouse; if(changed>0) { Reconcile(null); selectionMessage = dragHold ? holdSelection.Count.ToString()+" defenders selected." : (dragDefenders?"Defender":"Attacker")+" roster: "+EditPicks[editWave].Count.ToString()+" assigned."; }
            else if(mouseDown && !dragHasMode) selectionMessage = "Select a placed "+EditTeam+" unit for this group.";
        }
        /// <summary>
        /// Losing focus drops drag and suppression state, because the button release may never be
        /// seen.
        /// </summary>
        void OnApplicationFocus(bool focused) { if (!focused) { EndSelectionDrag(); suppressPlacementUntilRelease=false; } }
        static bool LargeUnitBase(UnitBlueprint bp) { return ((bp != null && bp.UnitBase != null ? bp.UnitBase.name : "") ?? "").IndexOf("Leg_Tank", StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// A unit counts as foot only when it has neither a large base nor an artillery name; foot
        /// copies get their velocities zeroed after spawn.
        /// </summary>
        static Entry MakeEntry(Unit u,Vector3 pos,Quaternion rotation)
        { bool large=LargeUnitBase(u.unitBlueprint); string name=BlueprintName(u.unitBlueprint); bool foot=!large && !IsLargeArtillery(name+" "+u.unitBlueprint.UnitBase.name);
            return new Entry{Blueprint=u.unitBlueprint,Position=pos,Rotation=rotation,LargeBase=large,Foot=foot,Side=u.Team}; }
        /// <summary>
        /// Case-insensitive substring test on the combined blueprint and base name; a match widens
        /// the default footprint in MeasureFootprint.
        /// </summary>
        static bool IsLargeArtillery(string name) { return name.IndexOf("cannon",StringComparison.OrdinalIgnoreCase)>=0 || name.IndexOf("catapult",StringComparison.OrdinalIgnoreCase)>=0 || name.IndexOf("ballista",StringComparison.OrdinalIgnoreCase)>=0; }
        /// <summary>
        /// Runs from BeforeState before the battle state applies, and throws to abort the round. It
        /// resets, checks for conflicting modes, rebinds picks, snapshots clamped settings,
        /// validates that custom waves are fully bound, assigns hold units, measures footprints,
        /// freezes round entries, requires one defender left outside all groups, then installs
        /// battle hooks. Templates are only recorded here; StartRound hides them.
        /// </summary>
        void Prepare(BaseGameMode mode)
        {
            ResetRound();
            var conflict=Conflict(); if(conflict!=null) throw new InvalidOperationException("Disable "+conflict+" before Siege.");
            var units = PlacementEntries();
            Reconcile(units);
            roundEndless = endlessMode.Value;
            roundAttack = Attack;
            // In endless mode 0 means unlimited waves; Tick's final-wave check only applies when
            // roundCount is positive.
            roundCount = roundEndless ? Mathf.Clamp(maximumWaves.Value,0,10000) : WaveCount;
            roundWait = waitUntilClear.Value;
            roundFirst = Mathf.Clamp(firstDelay.Value,0f,180f);
            roundInterval = Mathf.Clamp(waveInterval.Value,1f,300f);
            roundUnits = Mathf.Clamp(startingUnits.Value,1,500);
            roundGrowth = Mathf.Clamp(unitsGrowth.Value,0,100);
            roundCap = roundEndless ? Mathf.Clamp(maxAttackers.Value,1,500) : int.MaxValue;
            roundReinforceEvery = Mathf.Clamp(reinforceEvery.Value,1,100);
            // Endless mode uses only slot 0 for both attackers and defender reinforcements.
            int count = roundEndless ? 1 : roundCount;
            for(int wave=0;wave<count;wave++) {
                if(!roundEndless && savedAttackers[wave].Count!=groups[wave].Count) throw new InvalidOperationException("Missing units in attacker wave "+(wave+1));
                if(defenderReinforcements.Value && savedDefenders[wave].Count!=defenderGroups[wave].Count) throw new InvalidOperationException("Missing units in defender group "+(wave+1));
            }
            var templates = new HashSet<Unit>();
            foreach(var pick in savedHold)
            {
                var current = pick.Bound;
                Entry entry;
                // Marking the entry HoldPosition also carries the hold to reinforcement copies
                // spawned from it.
                if(current!=null && current.Team==Other(roundAttack) && units.TryGetValue(current,out entry)) {
                    entry.HoldPosition = true;
                    roundHold.Add(current);
                    Logger.LogInfo("[Siege] Hold assigned " + pick.BlueprintName + " #" + current.GetInstanceID() + " at " + entry.Position + " by " + pick.BindReason);
                } else Logger.LogWarning("[Siege] Hold unbound " + pick.Side + " " + pick.BlueprintName + " at " + pick.Position + " id=" + pick.PlacementId + " | " + (current == null ? pick.BindReason : "team is attacking"));
            }
            if (savedHold.Count != boundHold.Count) Logger.LogWarning("[Siege] Missing Hold Position assignments: " + (savedHold.Count-boundHold.Count));
            // Each placed unit is measured at its layout position; SpawnSpace is a class, so
            // growing aggregate updates the stored per-type value in place, keeping the largest
            // radius and height seen.
            foreach(var item in units)
            {
                var unit=item.Key; var entry=item.Value;
                var measured=MeasureFootprint(unit,entry.Position,entry.LargeBase);
                entry.Radius=measured.Radius; entry.Height=measured.Height;
                SpawnSpace aggregate;
                if(!footprintByType.TryGetValue(entry.Blueprint,out aggregate)) footprintByType[entry.Blueprint]=measured;
                else { aggregate.Radius=Mathf.Max(aggregate.Radius,measured.Radius); aggregate.Height=Mathf.Max(aggregate.Height,measured.Height); }
            }
            // Every entry of a type is given the type's largest footprint, so spacing never uses a
            // smaller copy's size.
            foreach(var entry in units.Values) { var size=footprintByType[entry.Blueprint]; entry.Radius=size.Radius; entry.Height=size.Height; }
            // Every placed attacker becomes a template and a roster site; at least one
            // positive-weight type must unlock at wave 1, and the first wave size is capped at the
            // attacker cap.
            if (roundEndless) {
                foreach(var entry in units.Where(item=>item.Key.Team==roundAttack)) { roundGroups[0].Add(entry.Value); templates.Add(entry.Key); }
                if(roundGroups[0].Count==0) throw new InvalidOperationException("Place at least one valid attacker roster unit.");
                roundRoster.AddRange(BuildRoster(roundGroups[0],roundAttack).Where(t=>t.Weight>0));
                if(!roundRoster.Any(t=>t.FirstWave==1)) throw new InvalidOperationException("Set a positive-weight attacker type to first wave 1.");
                roundUnits=Math.Min(roundUnits,roundCap);
            } else for(int wave=0;wave<roundCount;wave++) {
                foreach(var unit in groups[wave]) { Entry entry; if(unit!=null && units.TryGetValue(unit,out entry) && entry.Side==roundAttack) { roundGroups[wave].Add(entry); templates.Add(unit); } }
                if(roundGroups[wave].Count==0) throw new InvalidOperationException("Wave "+(wave+1)+" has no attackers. Fill it or reduce wave count.");
            }
            // Only units still on the defending side are used; a unit whose side no longer matches
            // is silently left out.
            if(defenderReinforcements.Value) for(int wave=0;wave<count;wave++) foreach(var unit in defenderGroups[wave]) { Entry entry; if(unit!=null && units.TryGetValue(unit,out entry) && entry.Side==Other(roundAttack)) { roundDefenderGroups[wave].Add(entry); templates.Add(unit); } }
            // Without a visible defender outside the groups, the first Tick would count zero
            // defenders and end the round at once.
            if(!PlacedUnits().Any(u=>u.Team==Other(roundAttack) && !templates.Contains(u))) throw new InvalidOperationException("Leave at least one defender outside the reinforcement groups.");
            InstallBattleHooks(); Logger.LogInfo("[Siege] Hold Position assignments: " + roundHold.Count + " | native stride gate=" + holdStrideHookReady);
            hiddenDeploymentTemplates.AddRange(templates);
            armed=true; status = (roundEndless ? "Endless" : "Custom")+" siege prepared: "+roundAttack+" attacks.";
            Logger.LogInfo("[Siege] "+status+". Starting units="+roundUnits+"; extra per wave="+roundGrowth+"; cap="+roundCap);
        }

        /// <summary>
        /// Prefix on the state setter with __0 as the new state. Entering placement resets the
        /// round; entering battle in an enabled sandbox prepares it unless already armed or a
        /// conflicting mode is active. Exceptions go to Fail so the state change itself continues.
        /// </summary>
        static void BeforeState(GameState __0)
        {
            var plugin = instance; if(plugin==null || !plugin.ready) return;
            try {
                var next=(int)__0; var current=Phase();
                if(next==current) return;
                if(next==PlacementPhase) { plugin.ResetRound(); plugin.previousPhase=PlacementPhase; return; }
                if(next==BattlePhase && Mode() is SandboxGameMode && plugin.enabledMode.Value && !plugin.armed && plugin.Conflict()==null) { plugin.Prepare(Mode()); plugin.ClearGlows(); }
            } catch(Exception e) { plugin.Fail(e); }
        }
        /// <summary>
        /// Starts the round right after the battle state is set; Update also starts it if this did
        /// not.
        /// </summary>
        static void AfterState(GameState __0)
        {
            var plugin = instance; if(plugin==null || !plugin.ready || !plugin.armed || plugin.running || (int)__0!=BattlePhase || Phase()!=BattlePhase) return;
            try { plugin.StartRound(); } catch(Exception e) { plugin.Fail(e); }
        }
        /// <summary>
        /// Returning false suppresses the native winner decision for an armed, unfinished sandbox
        /// round, so only Finish, which sets nativeFinish, can end it.
        /// </summary>
        static bool BeforeWinner(BaseGameMode __instance)
        {
            var plugin = instance; return plugin == null || !plugin.ready || plugin.nativeFinish || !plugin.armed || plugin.finished || !(__instance is SandboxGameMode);
        }
        /// <summary>
        /// Templates are hidden before counting, so attackersAlive covers only attackers left in
        /// play; defenders are frozen and held units stopped before the first wave timer starts.
        /// </summary>
        void StartRound()
        {
            Conceal(); running=true; var units=UnityEngine.Object.FindObjectsOfType<Unit>();
            RefreshTargets(units);
            attackersAlive=units.Count(u=>Alive(u) && !Reserve(u) && u.Team==roundAttack);
            foreach(var unit in units) { HoldDefender(unit); StopAssignedWalk(unit); }
            roundStart=Time.time;
            nextWave=Time.time+roundFirst; nextTick=Time.time+.5f; status="Siege running | Wave templates hidden.";
            Logger.LogInfo("[Siege] Battle started; first wave after "+roundFirst+" seconds.");
        }
        FieldInfo mountOwnerData;
        FieldInfo mountRiderData;
        FieldInfo mountDataUnit;
        Type nativeMountType;
        bool mountLinkResolved;
        bool mountLinkUnavailable;
        bool mountLinkWarned;
        float nextMountScan;
        /// <summary>
        /// Resolves the mount links by reflection once per component; if any member is missing,
        /// crew concealment is skipped for good and a warning is logged.
        /// </summary>
        void ResolveNativeMountFields()
        {
            if(mountLinkResolved) return;
            mountLinkResolved=true;
            var assembly=typeof(Unit).Assembly;
            nativeMountType=assembly.GetType("Mount",false);
            if(nativeMountType==null) { mountLinkUnavailable=true; return; }
            mountOwnerData=AccessTools.Field(nativeMountType,"data");
            mountRiderData=AccessTools.Field(nativeMountType,"otherData");
            var dataType=assembly.GetType("DataHandler",false);
            mountDataUnit=dataType==null?null:AccessTools.Field(dataType,"unit");
            mountLinkUnavailable=mountOwnerData==null || mountRiderData==null || mountDataUnit==null;
            if(mountLinkUnavailable) Logger.LogWarning("[Siege] Native mounted-unit links unavailable. Cannon crew may need a compatibility patch for this TABS version.");
        }
        Unit MountUnit(FieldInfo side,object mount)
        {
            var data=side.GetValue(mount);
            return data==null?null:mountDataUnit.GetValue(data) as Unit;
        }
        /// <summary>
        /// Records an undirected link between two units of the same team; self-links and cross-team
        /// links are ignored.
        /// </summary>
        static void LinkUnits(Dictionary<Unit,HashSet<Unit>> links,Unit a,Unit b)
        {
            if(a==null || b==null || a==b || a.Team!=b.Team) return;
            HashSet<Unit> left; if(!links.TryGetValue(a,out left)) links[a]=left=new HashSet<Unit>();
            HashSet<Unit> right; if(!links.TryGetValue(b,out right)) links[b]=right=new HashSet<Unit>();
            left.Add(b); right.Add(a);
        }
        /// <summary>
        /// Builds a link graph from every loaded scene Mount (owner and rider) plus nested rider
        /// units under each template, then walks it breadth-first from each unspawned template. Any
        /// linked unit that is not itself a template and is active gets deactivated and recorded.
        /// Errors warn once and leave crew visible.
        /// </summary>
        void ConcealMountedCrew()
        {
            if(hiddenDeploymentTemplates.Count==0) return;
            try {
                ResolveNativeMountFields(); if(mountLinkUnavailable) return;
                var links=new Dictionary<Unit,HashSet<Unit>>();
                // Resources.FindObjectsOfTypeAll covers Mounts inactivated by concealment. Some
                // returned objects are assets/prefabs; only currently loaded scene instances count.
                foreach(UnityEngine.Object mount in Resources.FindObjectsOfTypeAll(nativeMountType)) {
                    var component=mount as Component; if(component==null || !component.gameObject.scene.IsValid() || !component.gameObject.scene.isLoaded) continue;
                    LinkUnits(links,MountUnit(mountOwnerData,mount),MountUnit(mountRiderData,mount));
                }
                int confirmed=0;
                foreach(var template in hiddenDeploymentTemplates) {
                    if(template==null || spawned.Contains(template)) continue;
                    var family=new HashSet<Unit>{template}; var queue=new Queue<Unit>(new[]{template});
                    foreach(var nested in template.GetComponentsInChildren<Unit>(true)) if(nested!=null && nested!=template && (nested.IsRider || nested.IsRiderWithLinkedMount)) LinkUnits(links,template,nested);
                    while(queue.Count>0) {
                        var current=queue.Dequeue(); HashSet<Unit> linked;
                        if(!links.TryGetValue(current,out linked)) continue;
                        foreach(var unit in linked) {
                            if(unit==null || !family.Add(unit)) continue;
                            queue.Enqueue(unit);
                            // Linked units that are templates are still walked through but left to
                            // Conceal, so they are not recorded as riders.
                            if(hiddenDeploymentTemplates.Contains(unit) || !unit.gameObject.activeSelf) continue;
                            unit.gameObject.SetActive(false); concealedMountedRiders.Add(unit); confirmed++;
                        }
                    }
                }
                if(confirmed>0) Logger.LogInfo("[Siege] Concealed "+confirmed+" mounted crew unit(s) alongside their assigned wave cannon(s).");
            } catch (Exception e) { if(!mountLinkWarned) { mountLinkWarned=true; Logger.LogWarning("[Siege] Native cannon crew concealment error: "+e.Message); } }
        }
        /// <summary>
        /// Resetting nextMountScan makes the next Conceal rescan mounts immediately.
        /// </summary>
        void RestoreMountedCrew()
        {
            foreach(var unit in concealedMountedRiders) if(unit!=null && !unit.gameObject.activeSelf) unit.gameObject.SetActive(true);
            concealedMountedRiders.Clear(); nextMountScan=0f;
        }
        /// <summary>
        /// Mounts are rescanned at most every 0.35 unscaled seconds. Templates are dropped once
        /// destroyed or spawned; any others found active are deactivated again. Called from
        /// StartRound, Update, LateUpdate and Tick.
        /// </summary>
        void Conceal()
        {
            if(Time.unscaledTime>=nextMountScan) { nextMountScan=Time.unscaledTime+.35f; ConcealMountedCrew(); }
            for(int i=hiddenDeploymentTemplates.Count-1;i>=0;i--)
            {
                var unit=hiddenDeploymentTemplates[i];
                if(unit==null) { hiddenDeploymentTemplates.RemoveAt(i); continue; }
                if(spawned.Contains(unit)) { hiddenDeploymentTemplates.RemoveAt(i); continue; }
                if(unit.gameObject.activeSelf) unit.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Reactivates remaining templates and concealed crew, then forgets them, so placed units
        /// reappear after a reset or failure.
        /// </summary>
        void Restore()
        {
            foreach(var unit in hiddenDeploymentTemplates)
                if(unit!=null && !unit.gameObject.activeSelf) unit.gameObject.SetActive(true);
            RestoreMountedCrew();
            hiddenDeploymentTemplates.Clear();
        }

        /// <summary>
        /// Clears all round state and releases battle hooks but keeps saved picks, weights and
        /// unlocks for the next battle.
        /// </summary>
        void ResetRound()
        {
            actualAttackers.Clear(); actualDefenders.Clear();
            roundHold.Clear(); holdSelection.Clear(); selectedHoldPicks.Clear(); selectedLive.Clear();
            armed=running=finished=nativeFinish=false; clearing=dispatching=false;
            ReleaseBattleHooks();
            Restore(); pending.Clear(); activating.Clear(); spawned.Clear(); spawnReservations.Clear(); footprintByType.Clear(); relocatedThisWave=0; deferredThisWave=0; waitingForSpace=false; nextBlockedLog=0;
            roundDefenderGroups.Concat(roundGroups).ToList().ForEach(g=>g.Clear()); roundRoster.Clear(); attackersAlive=defendersAlive=0; completedWaves=defenderUnitsSent=unitsSent=waveMembers=wavesSent=0; nextWave=nextTick=roundStart=survivedSeconds=0; status="Enable Siege for the next sandbox battle.";
        }
        /// <summary>
        /// finished stays true so the menu keeps showing the error, and BeforeWinner no longer
        /// blocks the native winner decision.
        /// </summary>
        void Fail(Exception e)
        {
            Logger.LogError("[Siege] "+e); roundHold.Clear(); armed=running=false; finished=true; pending.Clear(); activating.Clear(); ReleaseBattleHooks(); Restore();
            status="Siege stopped: "+e.Message+" | Native victory restored.";
        }
        /// <summary>
        /// Starting size: radius 3 for a large base, 1.8 for artillery, 0.6 otherwise; height 2.5
        /// or 1.8. Enabled solid colliders can only grow it, then 0.15 is added. An infantry unit
        /// whose colliders reach 0.4 in x and 0.3 in z gives 0.5, below 0.6, so the result is 0.75.
        /// </summary>
        static SpawnSpace MeasureFootprint(Unit unit,Vector3 origin,bool largeBase)
        {
            string name=unit.unitBlueprint==null?"":BlueprintName(unit.unitBlueprint);
            string baseName=unit.unitBlueprint==null || unit.unitBlueprint.UnitBase==null?"":unit.unitBlueprint.UnitBase.name;
            bool artillery=largeBase || IsLargeArtillery(name+" "+baseName);
            var size=new SpawnSpace{Point=origin,Radius=largeBase?3f:artillery?1.8f:.6f,Height=artillery?2.5f:1.8f};
            foreach(var collider in unit.GetComponentsInChildren<Collider>(true))
                if(collider!=null && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy && collider.name!="CursorCollisionCheck") GrowFootprint(size,collider.bounds,origin);
            size.Radius+=.15f;
            return size;
        }
        /// <summary>
        /// Uses the horizontal distance from the origin to the farthest corner of the bounds;
        /// height counts from the origin to the top of the bounds plus 0.15. Near-zero bounds are
        /// ignored.
        /// </summary>
        static void GrowFootprint(SpawnSpace size,Bounds bounds,Vector3 origin)
        {
            if(bounds.size.sqrMagnitude<=.0001f) return;
            float x=Mathf.Max(Mathf.Abs(bounds.min.x-origin.x),Mathf.Abs(bounds.max.x-origin.x));
            float z=Mathf.Max(Mathf.Abs(bounds.min.z-origin.z),Mathf.Abs(bounds.max.z-origin.z));
            size.Radius=Mathf.Max(size.Radius,Mathf.Sqrt(x*x+z*z));
            size.Height=Mathf.Max(size.Height,bounds.max.y-origin.y+.15f);
        }
        /// <summary>
        /// Footprints of every visible live unit, centered 0.5 below its main rig; units without a
        /// cached type footprint are measured on the spot.
        /// </summary>
        List<SpawnSpace> LiveSpawnSpaces()
        {
            var result=new List<SpawnSpace>();
            foreach(var unit in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                if(!Alive(unit) || hiddenDeploymentTemplates.Contains(unit) || concealedMountedRiders.Contains(unit)) continue;
                var point=unit.transform.position;
                if(unit.data!=null && unit.data.mainRig!=null) { var rig=unit.data.mainRig.position; point=new Vector3(rig.x,rig.y-.5f,rig.z); }
                SpawnSpace size; if(unit.unitBlueprint==null || !footprintByType.TryGetValue(unit.unitBlueprint,out size)) size=MeasureFootprint(unit,point,LargeUnitBase(unit.unitBlueprint));
                result.Add(new SpawnSpace{Point=point,Radius=size.Radius,Height=size.Height});
            }
            return result;
        }
        /// <summary>
        /// Vertical spans must overlap, then horizontal circles are compared with a 0.2 gap: two
        /// radii of 0.75 give a reach of 1.7, so centers 1.6 apart intersect.
        /// </summary>
        static bool Intersects(SpawnSpace a,SpawnSpace b)
        {
            if(a.Point.y+a.Height<=b.Point.y || b.Point.y+b.Height<=a.Point.y) return false;
            var offset=a.Point-b.Point; offset.y=0; float reach=a.Radius+b.Radius+.2f;
            return offset.sqrMagnitude<reach*reach;
        }
        /// <summary>
        /// Checks in order: live units and this batch's reservations within 0.5 height, floor
        /// support, the same footprints at the snapped point, then a physics box lifted 0.35 above
        /// the floor. Colliders of hidden templates or concealed riders are ignored; any other
        /// blocks. Rejection keeps the last reason for the log.
        /// </summary>
        bool TryCandidate(SpawnRequest request,Vector3 candidate,List<SpawnSpace> live,out SpawnSpace result)
        {
            var entry=request.Entry; result=null;
            var probe=new SpawnSpace{Point=candidate,Radius=entry.Radius,Height=entry.Height};
            foreach(var space in live) if(Mathf.Abs(candidate.y-space.Point.y)<.5f && Intersects(probe,space)) { request.Rejection="live footprint"; return false; }
            foreach(var space in spawnReservations) if(Mathf.Abs(candidate.y-space.Point.y)<.5f && Intersects(probe,space)) { request.Rejection="batch reservation"; return false; }
            Vector3 safe; if(!TrySupportedPoint(candidate,candidate.y,entry.Radius,out safe)) { request.Rejection="floor support"; return false; }
            var placed=new SpawnSpace{Point=safe,Radius=entry.Radius,Height=entry.Height};
            foreach(var space in live) if(Intersects(placed,space)) { request.Rejection="occupied footprint"; return false; }
            foreach(var space in spawnReservations) if(Intersects(placed,space)) { request.Rejection="occupied footprint"; return false; }
            var center=safe+Vector3.up*(.35f+entry.Height*.5f); var extents=new Vector3(entry.Radius,entry.Height*.5f,entry.Radius);
            foreach(var collider in Physics.OverlapBox(center,extents,Quaternion.identity,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))
            {
                if(collider==null || collider.name=="CursorCollisionCheck") continue;
                var owner=collider.GetComponentInParent<Unit>();
                if(owner==null || (!hiddenDeploymentTemplates.Contains(owner) && !concealedMountedRiders.Contains(owner))) { request.Rejection="collider "+collider.name; return false; }
            }
            result=placed; return true;
        }
        /// <summary>
        /// On even passes from 2 the origin moves to another roster site, cycling pass 2 to site 0
        /// and pass 4 to site 1. If the origin fails, rings are searched: for radius 0.75, step
        /// 1.5, range 18 on pass 0 and 10 rings, the first at distance 1.8 with 8 points. By pass
        /// 10 the range grows to 48.
        /// </summary>
        bool TrySpawnPoint(SpawnRequest request,List<SpawnSpace> live,out SpawnSpace space)
        {
            var entry=request.Entry; int pass=request.Pass; var origin=entry.Position;
            if(pass>=2 && pass%2==0) { var sites=entry.Side==roundAttack?roundGroups[0]:roundDefenderGroups[0]; if(sites.Count>0) origin=sites[(pass/2-1)%sites.Count].Position; }
            if(TryCandidate(request,origin,live,out space)) return true;
            float step=Mathf.Max(1.5f,entry.Radius*1.3f);
            float baseRange=Mathf.Max(step,Mathf.Clamp(entry.Radius*4f,18f,36f));
            float range=Mathf.Max(baseRange,Mathf.Min(48f,baseRange+Mathf.Min(pass,10)*3f));
            // Offsetting the starting angle by the pass number makes retries test points not tried
            // on earlier passes.
            float phase=pass*2.399963f;
            int rings=Mathf.Clamp(Mathf.CeilToInt(range/step),1,10);
            for(int ring=1;ring<=rings;ring++) {
                float distance=range*ring/rings; int points=Mathf.Clamp(Mathf.CeilToInt(6.2831855f*distance/step),8,24);
                for(int point=0;point<points;point++) {
                    float angle=phase+6.2831855f*point/points;
                    var candidate=origin+new Vector3(Mathf.Cos(angle)*distance,0,Mathf.Sin(angle)*distance);
                    if(TryCandidate(request,candidate,live,out space)) return true;
                }
            }
            space=null; return false;
        }
        /// <summary>
        /// Reserves the space before spawning so later requests in the same tick avoid it, and
        /// counts a relocation when the copy lands more than 0.5 units from its template. The first
        /// returned unit with the template's blueprint and side is taken as the copy. A copy not
        /// yet alive is tracked in activating with a 2 second deadline instead of being counted.
        /// </summary>
        void SpawnOne(Entry entry,SpawnSpace space)
        {
            spawnReservations.Add(space);
            if((space.Point-entry.Position).sqrMagnitude>.25f) relocatedThisWave++;
            var objects=entry.Blueprint.Spawn(space.Point,entry.Rotation,entry.Side,1f,null);
            Unit unit=null;
            if(objects!=null) foreach(var root in objects) {
                if(root==null) continue;
                foreach(var candidate in root.GetComponentsInChildren<Unit>(true)) if(candidate!=null && candidate.unitBlueprint==entry.Blueprint && candidate.Team==entry.Side) { unit=candidate; break; }
                if(unit!=null) break;
            }
            if(unit==null) throw new InvalidOperationException("Spawn returned no matching unit: "+BlueprintName(entry.Blueprint));
            // Marking the copy as spawned keeps Conceal from ever hiding it.
            hiddenDeploymentTemplates.Remove(unit); spawned.Add(unit);
            if(entry.HoldPosition && entry.Side==Other(roundAttack)) { roundHold.Add(unit); StopAssignedWalk(unit); Logger.LogInfo("[Siege] Reinforcement hold assigned "+BlueprintName(entry.Blueprint)+" #"+unit.GetInstanceID()); }
            if(entry.Foot) StabilizeNewInfantry(unit);
            if(Alive(unit)) {
                CountSpawn(entry.Side); if(entry.Side==roundAttack) attackersAlive++;
                var gameObjectEntity=unit.GetComponent<Unity.Entities.GameObjectEntity>();
                if(gameObjectEntity!=null && gameObjectEntity.Entity!=Unity.Entities.Entity.Null && unit.data.mainRig!=null) (entry.Side==roundAttack?actualAttackers:actualDefenders)[gameObjectEntity.Entity]=unit;
            }
            else activating.Add(new Activation{Unit=unit,Deadline=Time.time+2f,Side=entry.Side,Space=space});
        }
        void CountSpawn(Team team) { if(team==roundAttack) unitsSent++; else defenderUnitsSent++; }
        /// <summary>
        /// Records survival time and ends the round, then calls the native DecideWinner with reason
        /// "Siege"; nativeFinish lets BeforeWinner pass that single call and is cleared in finally
        /// even if the call throws.
        /// </summary>
        void Finish(BaseGameMode mode,Team winner)
        {
            survivedSeconds=Mathf.Max(0f,Time.time-roundStart);
            status=winner+" wins! Waves deployed: "+wavesSent+" | Waves survived: "+completedWaves;
            Logger.LogInfo("[Siege] "+status+" | Time="+survivedSeconds.ToString("F1"));
            nativeFinish=true; armed=running=false; finished=true; pending.Clear(); activating.Clear(); ReleaseBattleHooks();
            try { decide.Invoke(mode,new object[]{winner,"Siege"}); } finally { nativeFinish=false; }
        }
        /// <summary>
        /// Runs every 0.2 game seconds. It re-hides templates, recounts sides, freezes defenders
        /// when no attackers remain and ends the round if no defenders remain. It then settles
        /// activating units, drains the pending queue within budget while dispatching, or else
        /// decides whether the next wave starts.
        /// </summary>
        void Tick(BaseGameMode mode)
        {
            Conceal();
            int attackers=0, defenders=0; var units=UnityEngine.Object.FindObjectsOfType<Unit>();
            RefreshTargets(units);
            foreach(var unit in units) {
                if(!Alive(unit) || hiddenDeploymentTemplates.Contains(unit) || concealedMountedRiders.Contains(unit)) continue;
                if(unit.Team==roundAttack) attackers++; else if(unit.Team==Other(roundAttack)) defenders++;
            }
            attackersAlive=attackers; defendersAlive=defenders; survivedSeconds=Mathf.Max(0f,Time.time-roundStart);
            if(attackers==0) foreach(var unit in units) HoldDefender(unit);
            roundHold.RemoveWhere(u=>u==null || (u.data!=null && u.data.Dead && !Reserve(u)));
            foreach(var unit in roundHold) StopAssignedWalk(unit);
            if(defenders==0) { Finish(mode,roundAttack); return; }
            // Alive copies are counted, dead or destroyed ones dropped, and one still inactive
            // past its deadline throws, which Update routes to Fail.
            for(int i=activating.Count-1;i>=0;i--) {
                var item=activating[i];
                if(Alive(item.Unit)) { CountSpawn(item.Side); activating.RemoveAt(i); }
                else if(item.Unit==null || (item.Unit.data!=null && item.Unit.data.Dead)) activating.RemoveAt(i);
                else if(Time.time>=item.Deadline) throw new InvalidOperationException("Wave unit did not activate.");
            }
            // Reservations are rebuilt each tick from units still activating, since earlier spawns
            // now appear in the live footprints.
            if(dispatching) {
                Physics.SyncTransforms(); spawnReservations.Clear();
                foreach(var item in activating) if(item.Space!=null) spawnReservations.Add(item.Space);
                var live=LiveSpawnSpaces();
                int budget=Math.Min(Mathf.Clamp(spawnBudget.Value,1,16),pending.Count), blocked=0, attackersSpawned=0; string lastBlocked="";
                int activatingAttackers=activating.Count(a=>a.Side==roundAttack);
                while(budget-- > 0 && pending.Count>0) {
                    var request=pending.Dequeue(); var entry=request.Entry;
                    // Attackers beyond the cap are rotated to the back of the queue, still using
                    // up budget, so defender requests behind them can still spawn.
                    if(entry.Side==roundAttack && attackers+activatingAttackers+attackersSpawned>=roundCap) { pending.Enqueue(request); continue; }
                    SpawnSpace space;
                    if(!TrySpawnPoint(request,live,out space)) {
                        request.Pass++;
                        lastBlocked=BlueprintName(entry.Blueprint)+" team="+entry.Side+" pass="+request.Pass+" radius="+entry.Radius.ToString("F1")+" last rejection="+request.Rejection;
                        pending.Enqueue(request); blocked++; deferredThisWave++;
                        // Two blocked requests end the tick's loop, limiting ring searches per
                        // tick when the area is crowded.
                        if(blocked<2) continue; break;
                    }
                    SpawnOne(entry,space); Physics.SyncTransforms();
                    if(entry.Side==roundAttack) attackersSpawned++;
                }
                waitingForSpace=blocked>0;
                if(blocked>0 && Time.time>=nextBlockedLog) { nextBlockedLog=Time.time+5f; Logger.LogInfo("[Siege] Waiting for safe spawn space: wave="+(wavesSent+1)+" blocked attempts="+blocked+" pending="+pending.Count+" | "+lastBlocked); }
                // A wave completes only when nothing is pending or activating; endless size then
                // grows, clearing follows WaitUntilClear and the interval timer restarts.
                if(pending.Count>0 || activating.Count>0) return;
                dispatching=false; wavesSent++;
                Logger.LogInfo("[Siege] Wave "+wavesSent+" deployed; planned units="+waveMembers+"; relocated="+relocatedThisWave+"; deferred attempts="+deferredThisWave);
                if(roundEndless) roundUnits=Math.Min(roundCap,roundUnits+roundGrowth);
                clearing=roundWait; nextWave=Time.time+roundInterval;
                return;
            }
            // completedWaves only catches up to wavesSent on a tick with no attackers left.
            if(attackers==0) completedWaves=wavesSent;
            // Once the last wave has been sent, the defenders win when attackers reach zero; with
            // roundCount 0 this never applies.
            if(roundCount>0 && wavesSent>=roundCount) { if(attackers==0) Finish(mode,Other(roundAttack)); return; }
            // Waiting to clear, the interval timer restarts from the moment the last attacker
            // dies.
            if(clearing) { if(attackers>0) return; clearing=false; nextWave=Time.time+roundInterval; }
            if(Time.time<nextWave || (roundWait && attackers>0 && wavesSent>0)) return;
            // Custom waves queue that wave's defender group before its attackers, so
            // reinforcements get first pick of space.
            if(!roundEndless) {
                foreach(var entry in roundDefenderGroups[wavesSent]) pending.Enqueue(new SpawnRequest(entry));
                foreach(var entry in roundGroups[wavesSent]) pending.Enqueue(new SpawnRequest(entry));
                waveMembers=roundGroups[wavesSent].Count; dispatching=true; spawnReservations.Clear();
                relocatedThisWave=deferredThisWave=0; waitingForSpace=false; nextBlockedLog=0;
                Logger.LogInfo("[Siege] Dispatching custom wave "+(wavesSent+1)+" with "+waveMembers+" attackers.");
                return;
            }
            // Wave size is limited by free room under the cap: cap 100 with 95 attackers alive and
            // a target of 20 gives 5.
            int room=Math.Max(0,roundCap-attackers); if(room==0) return;
            int size=Math.Min(room,roundUnits); int upcomingWave=wavesSent+1;
            var eligible=EligibleRoster(roundRoster,upcomingWave); int weightTotal=eligible.Sum(t=>t.Weight);
            if(weightTotal<=0) throw new InvalidOperationException("No eligible attacker types for wave "+upcomingWave+".");
            var usage=new Dictionary<Entry,int>();
            // Defenders come every Nth wave: with N = 3 they join waves 3, 6 and 9.
            if(roundReinforceEvery>0 && (wavesSent+1)%roundReinforceEvery==0) foreach(var entry in roundDefenderGroups[0]) pending.Enqueue(new SpawnRequest(entry));
            for(int i=0;i<size;i++) pending.Enqueue(new SpawnRequest(DrawRosterEntry(usage,eligible,weightTotal)));
            waveMembers=size; dispatching=true; spawnReservations.Clear();
            relocatedThisWave=deferredThisWave=0; waitingForSpace=false; nextBlockedLog=0;
            Logger.LogInfo("[Siege] Dispatching wave "+upcomingWave+" | attackers="+size+" | target units="+roundUnits+" | eligible types="+eligible.Count+" | newly unlocked="+eligible.Count(t=>t.FirstWave==upcomingWave));
        }
        /// <summary>
        /// Each frame: handles scene changes and non-sandbox modes, toggles the menu on Alt+S and
        /// tracks placement suppression. In placement it reconciles every 0.5 unscaled seconds and
        /// runs selection painting; in battle it starts the round if needed, re-hides templates and
        /// ticks only while game time runs. Any exception ends the round through Fail.
        /// </summary>
        void Update()
        {
            if(!ready) return;
            try {
                int handle=SceneManager.GetActiveScene().handle;
                if(handle!=sceneHandle) {
                    EndSelectionDrag();
                    // The first scene seen only records its handle; later scene changes reset the
                    // round and drop every hold assignment.
                    if(sceneHandle!=-1) { ResetRound(); UnbindPicksForSceneReload(); savedHold.Clear(); boundHold.Clear(); }
                    sceneHandle=handle; nextValidation=0;
                }
                var mode=Mode(); int phase=Phase();
                if(!(mode is SandboxGameMode)) {
                    EndSelectionDrag();
                    if(armed || finished || battleHarmony!=null || holdStrideHook!=null) ResetRound();
                    UnbindPicksForSceneReload(); previousPhase=phase; return;
                }
                bool alt=AltHeld(); BlockNativePlacement();
                if(alt && Input.GetKeyDown(KeyCode.S)) { panel=!panel; EndSelectionDrag(); }
                // Disabling Siege from the menu mid-round resets it, restoring hidden units and
                // native movement.
                if(!enabledMode.Value && (armed || running || battleHooksReady || battleHarmony!=null || holdStrideHook!=null)) ResetRound();
                if(phase==PlacementPhase) {
                    // Coming back to placement from another phase restores templates and releases
                    // hooks from the last battle.
                    if(previousPhase!=PlacementPhase) { EndSelectionDrag(); ResetRound(); nextValidation=0; }
                    previousPhase=phase;
                    if(!enabledMode.Value) { EndSelectionDrag(); ClearGlows(); return; }
                    if(Time.unscaledTime>=nextValidation) { nextValidation=Time.unscaledTime+.5f; Reconcile(null); }
                    if(panel && EditingPlacementSelection) { UpdateSelectionDrag(alt); RefreshGlows(); } else { EndSelectionDrag(); ClearGlows(); }
                    return;
                }
                EndSelectionDrag(); previousPhase=phase; ClearGlows();
                if(phase!=BattlePhase || !armed || finished) return;
                if(!running) StartRound();
                Conceal();
                if(Time.timeScale>0 && Time.time>=nextTick) { nextTick=Time.time+.2f; Tick(mode); }
            } catch(Exception e) { Fail(e); }
        }
        /// <summary>
        /// Repeats the walk stop on every physics step, between the hooked calls, so held units
        /// gain no input-driven movement.
        /// </summary>
        void FixedUpdate()
        {
            if(!ready || !running || finished || Phase()!=BattlePhase) return;
            foreach(var unit in roundHold) StopAssignedWalk(unit);
        }
        /// <summary>
        /// Runs after other scripts' Update, hiding any template they reactivated this frame.
        /// </summary>
        void LateUpdate()
        {
            if(!ready || !armed || !running || finished || Phase()!=BattlePhase) return;
            try { Conceal(); } catch(Exception e) { Fail(e); }
        }
        /// <summary>
        /// Adjusts a seconds setting in steps of 5 within the given limits.
        /// </summary>
        void Seconds(string name,ConfigEntry<float> value,float min,float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name+": "+value.Value.ToString("F0")+"s");
            if(GUILayout.Button("-5",GUILayout.Width(45))) value.Value=Mathf.Clamp(value.Value-5f,min,max);
            if(GUILayout.Button("+5",GUILayout.Width(45))) value.Value=Mathf.Clamp(value.Value+5f,min,max);
            GUILayout.EndHorizontal();
        }
        void NumberSetting(string name,ConfigEntry<int> setting,int step,int min,int max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name+": "+setting.Value);
            if(GUILayout.Button("-",GUILayout.Width(36))) setting.Value=Mathf.Clamp(setting.Value-step,min,max);
            if(GUILayout.Button("+",GUILayout.Width(36))) setting.Value=Mathf.Clamp(setting.Value+step,min,max);
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Returns the adjusted wave number, kept within 1..10000.
        /// </summary>
        int WaveNumberRow(string name,int wave)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name+": "+wave);
            if(GUILayout.Button("-10",GUILayout.Width(40))) wave=Math.Max(1,wave-10);
            if(GUILayout.Button("-1",GUILayout.Width(36))) wave=Math.Max(1,wave-1);
            if(GUILayout.Button("+1",GUILayout.Width(36))) wave=Math.Min(10000,wave+1);
            if(GUILayout.Button("+10",GUILayout.Width(40))) wave=Math.Min(10000,wave+10);
            GUILayout.EndHorizontal();
            return wave;
        }
        /// <summary>
        /// Each texture is kept in textures so OnDestroy can free it.
        /// </summary>
        Texture2D Tint(Color color)
        { var texture=new Texture2D(1,1,TextureFormat.RGBA32,false); texture.SetPixel(0,0,color); texture.Apply(); textures.Add(texture); return texture; }
        GUIStyle Surface(GUIStyle source,Color color,int pad)
        { var style=new GUIStyle(source); style.normal.background=Tint(color); style.border=new RectOffset(0,0,0,0); style.padding=new RectOffset(pad,pad,pad,pad); return style; }
        /// <summary>
        /// Built once from OnGUI, where GUI.skin is readable; the skin is copied so the game's own
        /// skin is not modified.
        /// </summary>
        void EnsureStyles()
        {
            if(styledSkin!=null) return;
            styledSkin=UnityEngine.Object.Instantiate(GUI.skin);
            var text=new Color(.94f,.96f,.99f); var muted=new Color(.68f,.73f,.8f);
            styledSkin.label.fontSize=13; styledSkin.label.normal.textColor=text; styledSkin.label.wordWrap=true;
            styledSkin.button.fontSize=13; styledSkin.button.border=new RectOffset(0,0,0,0); styledSkin.button.padding=new RectOffset(8,8,5,5); styledSkin.button.fixedHeight=0;
            styledSkin.button.normal.background=Tint(new Color(.19f,.22f,.27f));
            styledSkin.button.hover.background=Tint(new Color(.26f,.3f,.37f));
            styledSkin.button.active.background=Tint(new Color(.32f,.39f,.49f));
            styledSkin.button.normal.textColor=styledSkin.button.hover.textColor=styledSkin.button.active.textColor=styledSkin.button.focused.textColor=text;
            styledSkin.toggle.fontSize=13;
            styledSkin.toggle.normal.textColor=styledSkin.toggle.onNormal.textColor=text;
            panelStyle=Surface(GUI.skin.box,new Color(.09f,.11f,.14f,.98f),12);
            cardStyle=Surface(GUI.skin.box,new Color(.14f,.16f,.2f),9);
            redStyle=Surface(GUI.skin.box,new Color(.25f,.15f,.17f),9);
            blueStyle=Surface(GUI.skin.box,new Color(.14f,.19f,.29f),9);
            titleStyle=new GUIStyle(styledSkin.label){fontSize=20,fontStyle=FontStyle.Bold};
            helpStyle=new GUIStyle(styledSkin.label){fontSize=12,wordWrap=true}; helpStyle.normal.textColor=muted;
            tabStyle=new GUIStyle(styledSkin.button);
            activeTabStyle=new GUIStyle(tabStyle); activeTabStyle.normal.background=Tint(new Color(.32f,.39f,.51f));
        }
        void Help(string value) { GUILayout.Label(value,helpStyle); }
        /// <summary>
        /// Leaving a tab ends any drag and removes markers, since each tab edits a different set.
        /// </summary>
        void SwitchTab(int tab)
        { if(menuTab==tab) return; menuTab=tab; scroll=Vector2.zero; EndSelectionDrag(); ClearGlows(); }
        /// <summary>
        /// Changing mode resets wave and defender editing to slot 0 and rebinds, because the two
        /// modes use different defender lists.
        /// </summary>
        void SwitchMode(bool endless)
        { if(endlessMode.Value==endless) return; endlessMode.Value=endless; editWave=0; editDefenders=false; scroll=Vector2.zero; EndSelectionDrag(); ClearGlows(); Reconcile(null); }
        void MatchPage()
        {
            GUILayout.BeginHorizontal();
            if(GUILayout.Button("Custom Siege",!endlessMode.Value?activeTabStyle:tabStyle)) SwitchMode(false);
            if(GUILayout.Button("Endless Siege",endlessMode.Value?activeTabStyle:tabStyle)) SwitchMode(true);
            GUILayout.EndHorizontal();
            Help(endlessMode.Value?"Random waves from placed attacker types. Set weights and unlocks in Roster.":"Assign placed attackers to numbered waves in Waves. Unassigned units start normally.");
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(Attack==Team.Red?redStyle:blueStyle); GUILayout.Label(Attack+" ATTACKS"); GUILayout.EndVertical();
            GUILayout.BeginVertical(Attack==Team.Red?blueStyle:redStyle); GUILayout.Label(Other(Attack)+" DEFENDS"); GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            // Picks are side-specific, so switching sides clears every assignment.
            if(GUILayout.Button("Switch sides")) { redAttacks.Value=!redAttacks.Value; ClearGroups(); Reconcile(null); selectionMessage="Sides changed; assignments cleared."; }
            GUILayout.BeginVertical(cardStyle);
            if(endlessMode.Value) {
                NumberSetting("Starting wave size",startingUnits,1,1,500);
                NumberSetting("Extra units per wave",unitsGrowth,1,0,100);
                NumberSetting("Maximum waves (0 = endless)",maximumWaves,1,0,10000);
            }
            else NumberSetting("Number of waves",customWaveCount,1,1,20);
            Seconds("First wave delay",firstDelay,0f,180f);
            Seconds("Between waves",waveInterval,1f,300f);
            waitUntilClear.Value=GUILayout.Toggle(waitUntilClear.Value,"Wait until attackers are eliminated");
            GUILayout.EndVertical();
            GUILayout.BeginVertical(cardStyle);
            defenderReinforcements.Value=GUILayout.Toggle(defenderReinforcements.Value,"Defender reinforcements");
            if(!defenderReinforcements.Value) editDefenders=false;
            if(endlessMode.Value && defenderReinforcements.Value) NumberSetting("Reinforce every N waves",reinforceEvery,1,1,100);
            Help("Leave at least one defender unselected. No casualty respawns.");
            GUILayout.EndVertical();
            if(GUILayout.Button(endlessMode.Value?"Configure roster":"Configure waves")) SwitchTab(1);
        }
        /// <summary>
        /// In endless attacker editing this page shows per-type weights and unlocks; otherwise it
        /// edits the wave or defender group lists. Chance per draw is weight over the total of
        /// unlocked types: weights 10 and 30 give 25.0% and 75.0%.
        /// </summary>
        void RosterPage()
        {
            if(defenderReinforcements.Value) {
                GUILayout.BeginHorizontal();
                if(GUILayout.Button(endlessMode.Value?"Attacker pool":"Attackers",!editDefenders?activeTabStyle:tabStyle)) { editDefenders=false; EndSelectionDrag(); }
                if(GUILayout.Button("Defenders",editDefenders?activeTabStyle:tabStyle)) { editDefenders=true; EndSelectionDrag(); }
                GUILayout.EndHorizontal();
            }
            else editDefenders=false;
            if(endlessMode.Value && !EditingDefenders) {
                Help("All placed attackers are hidden templates. Extra copies add spawn positions, not selection weight.");
                previewWave=WaveNumberRow("Preview wave",previewWave);
                int total=previewRoster.Where(t=>FirstWave(t.Blueprint)<=previewWave).Sum(t=>Weight(t.Blueprint));
                foreach(var type in previewRoster) {
                    GUILayout.BeginVertical(cardStyle);
                    int weight=Weight(type.Blueprint), first=FirstWave(type.Blueprint);
                    string chance=weight==0?"Excluded":first>previewWave?"Locked until "+first:(total==0?0f:100f*weight/total).ToString("F1")+"% per draw";
                    GUILayout.Label(BlueprintName(type.Blueprint)+" | "+chance);
                    Help(type.Sites.Count+" spawn sites");
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Weight",GUILayout.Width(65));
                    if(GUILayout.Button("-",GUILayout.Width(28))) weight=Math.Max(0,weight-1);
                    weight=Mathf.RoundToInt(GUILayout.HorizontalSlider(weight,0f,100f));
                    if(GUILayout.Button("+",GUILayout.Width(28))) weight=Math.Min(100,weight+1);
                    GUILayout.Label(weight.ToString(),GUILayout.Width(32));
                    GUILayout.EndHorizontal();
                    // Written on every repaint, so a type shown with defaults gets explicit stored
                    // values.
                    typeWeights[type.Blueprint]=weight;
                    typeFirstWaves[type.Blueprint]=WaveNumberRow("Unlock wave",first);
                    if(maximumWaves.Value>0 && first>maximumWaves.Value && weight>0) Help("Unlock is after final wave.");
                    GUILayout.EndVertical();
                }
                if(previewRoster.Count==0) Help("Place attackers to populate the roster.");
                else if(!previewRoster.Any(t=>Weight(t.Blueprint)>0 && FirstWave(t.Blueprint)==1)) Help("WARNING: at least one positive-weight type must unlock at wave 1.");
                if(GUILayout.Button("Reset weights")) typeWeights.Clear();
                if(GUILayout.Button("Reset unlocks")) typeFirstWaves.Clear();
                return;
            }
            // Custom wave buttons are laid out four to a row, each showing its pick count.
            editWave=Mathf.Clamp(editWave,0,WaveCount-1);
            var picks=EditPicks;
            if(!endlessMode.Value) {
                string missingAttackers=MissingWaveSummary(savedAttackers,false), missingDefenders=MissingWaveSummary(savedDefenders,true);
                if(missingAttackers.Length>0) Help("Missing attacker waves: "+missingAttackers);
                if(missingDefenders.Length>0) Help("Missing defender waves: "+missingDefenders);
                for(int row=0;row<WaveCount;row+=4) {
                    GUILayout.BeginHorizontal();
                    for(int wave=row;wave<Math.Min(row+4,WaveCount);wave++)
                        if(GUILayout.Button((wave+1)+": "+picks[wave].Count,wave==editWave?activeTabStyle:tabStyle)) { editWave=wave; EndSelectionDrag(); }
                    GUILayout.EndHorizontal();
                }
                Help("Empty attacker waves: "+savedAttackers.Take(WaveCount).Count(g=>g.Count==0));
            }
            GUILayout.BeginVertical(cardStyle);
            GUILayout.Label((EditingDefenders?"Defender":"Attacker")+(endlessMode.Value?" roster":" wave "+(editWave+1))+" | "+picks[editWave].Count+" units");
            Help("Alt+click or drag across units. Start on a selected unit to remove it.");
            Help(selectionMessage);
            foreach(var group in picks[editWave].GroupBy(p=>p.BlueprintName)) GUILayout.Label(group.Count()+" x "+group.Key);
            int missing=picks[editWave].Count(p=>p.Bound==null);
            if(missing>0) Help("WARNING: "+missing+" missing placements.");
            GUILayout.BeginHorizontal();
            if(GUILayout.Button(endlessMode.Value?"Clear roster":"Clear wave")) { EndSelectionDrag(); picks[editWave].Clear(); Reconcile(null); }
            if(!endlessMode.Value && editWave>0 && GUILayout.Button("Copy previous")) { EndSelectionDrag(); CopyWave(picks[editWave-1],picks[editWave]); Reconcile(null); }
            GUILayout.EndHorizontal();
            if(!endlessMode.Value) {
                if(GUILayout.Button("Copy to all waves")) { EndSelectionDrag(); for(int wave=0;wave<WaveCount;wave++) if(wave!=editWave) CopyWave(picks[editWave],picks[wave]); Reconcile(null); }
                // The first press arms a five-second confirmation and the second clears custom
                // attacker and manual defender lists; endless defender lists are untouched.
                bool confirm=Time.unscaledTime<confirmClearUntil;
                if(GUILayout.Button(confirm?"CONFIRM clear custom waves":"Clear all custom waves...")) {
                    if(confirm) { EndSelectionDrag(); foreach(var list in savedAttackers.Concat(manualDefenders)) list.Clear(); Reconcile(null); confirmClearUntil=0; }
                    else confirmClearUntil=Time.unscaledTime+5f;
                }
            }
            GUILayout.EndVertical();
        }
        /// <summary>
        /// Edits the working hold selection; Apply and Remove are disabled with an empty selection,
        /// and GUI.enabled is restored in finally even if a button throws.
        /// </summary>
        void DefendersPage()
        {
            GUILayout.BeginVertical(Attack==Team.Red?blueStyle:redStyle); GUILayout.Label(Other(Attack).ToString().ToUpperInvariant()+" DEFENDERS"); GUILayout.EndVertical();
            GUILayout.BeginVertical(cardStyle);
            GUILayout.Label("Hold Position");
            Help("Alt+click or drag across placed defenders to select them. Click Apply to make the selected units stationary during combat.");
            GUILayout.Label("Selected: "+holdSelection.Count+"  |  Assigned: "+boundHold.Count);
            int alreadyAssigned=holdSelection.Count(u=>boundHold.Contains(u));
            Help(alreadyAssigned+" selected already assigned. Selected units are highlighted in placement.");
            if(savedHold.Count>boundHold.Count) Help((savedHold.Count-boundHold.Count)+" saved assignments missing from this layout.");
            Help("Hold movement hooks activate only during a Siege battle. See the battle log for stride-gate status.");
            bool wasEnabled=GUI.enabled;
            GUI.enabled=wasEnabled && holdSelection.Count>0;
            try {
                if(GUILayout.Button("Apply hold position")) ApplyHoldSelection(true);
                GUILayout.BeginHorizontal();
                if(GUILayout.Button("Remove hold")) ApplyHoldSelection(false);
                if(GUILayout.Button("Deselect all")) { EndSelectionDrag(); holdSelection.Clear(); selectedHoldPicks.Clear(); selectedLive.Clear(); ClearGlows(); }
                GUILayout.EndHorizontal();
            } finally { GUI.enabled=wasEnabled; }
            Help("Unassigned defenders move normally during combat. Assigned defenders can aim, rotate and attack; their ordinary walking is blocked. Between waves all defenders wait automatically.");
            GUILayout.EndVertical();
        }
        void AdvancedPage()
        {
            GUILayout.BeginVertical(cardStyle);
            NumberSetting("Spawns per tick",spawnBudget,1,1,16);
            if(endlessMode.Value) { NumberSetting("Active attacker cap",maxAttackers,10,10,500); Help("Mounted crew and summoned units may exceed this cap."); }
            Help("Spawns use original template positions or nearby safe space. Defenders wait when no active attackers remain.");
            GUILayout.EndVertical();
            Help("Disable other gamemode mods before starting. Alt+S opens or hides this menu.");
        }
        /// <summary>
        /// Draws the panel with the styled skin, restoring the previous skin in finally. Mouse and
        /// scroll events inside the panel are consumed so they are not handled further; a drawing
        /// error hides the panel.
        /// </summary>
        void OnGUI()
        {
            if(!MenuVisible()) return;
            var previousSkin=GUI.skin; var rect=PanelRect(); int phase=Phase();
            try {
                EnsureStyles(); GUI.skin=styledSkin;
                GUILayout.BeginArea(rect,panelStyle);
                try {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("SIEGE",titleStyle); GUILayout.FlexibleSpace();
                    if(GUILayout.Button("Hide",GUILayout.Width(64))) { panel=false; EndSelectionDrag(); }
                    GUILayout.EndHorizontal();
                    if(phase==PlacementPhase) {
                        enabledMode.Value=GUILayout.Toggle(enabledMode.Value,"Enable Siege");
                        // Returning here still runs the finally blocks, so the area is closed and
                        // the skin restored.
                        if(!enabledMode.Value) return;
                        GUILayout.BeginHorizontal();
                        var tabs=new[]{"Match",endlessMode.Value?"Roster":"Waves","Defenders","Advanced"};
                        for(int i=0;i<tabs.Length;i++) if(GUILayout.Button(tabs[i],menuTab==i?activeTabStyle:tabStyle)) SwitchTab(i);
                        GUILayout.EndHorizontal();
                        scroll=GUILayout.BeginScrollView(scroll);
                        try {
                            var conflict=Conflict(); if(conflict!=null) Help("Disable "+conflict+" first.");
                            if(menuTab==0) MatchPage(); else if(menuTab==1) RosterPage(); else if(menuTab==2) DefendersPage(); else AdvancedPage();
                        } finally { GUILayout.EndScrollView(); }
                        Help("Alt + S: show / hide  |  v0.2.1");
                    } else {
                        // Battle view: an unlimited endless round shows ∞ as its wave total.
                        GUILayout.Label((roundEndless?"ENDLESS":"CUSTOM")+" | Wave "+wavesSent+" / "+(roundCount==0?"∞":roundCount.ToString()));
                        GUILayout.BeginHorizontal();
                        GUILayout.BeginVertical(roundAttack==Team.Red?redStyle:blueStyle); GUILayout.Label("ATTACKERS  "+attackersAlive); GUILayout.EndVertical();
                        GUILayout.BeginVertical(roundAttack==Team.Red?blueStyle:redStyle); GUILayout.Label("DEFENDERS  "+defendersAlive); GUILayout.EndVertical();
                        GUILayout.EndHorizontal();
                        Help(finished?status:dispatching?(waitingForSpace?"Waiting for safe space | ":"")+"Deploying wave "+(wavesSent+1)+" | "+(pending.Count+activating.Count)+" pending":roundCount>0 && wavesSent>=roundCount?"Final wave: clear remaining attackers":clearing?"Waiting for attackers to be eliminated":"Next wave: "+Mathf.Max(0f,nextWave-Time.time).ToString("F0")+"s");
                        Help("Sent: "+unitsSent+" attackers / "+defenderUnitsSent+" defenders | Survived: "+completedWaves+" waves");
                        Help("Time: "+TimeSpan.FromSeconds(survivedSeconds).ToString("mm\\:ss")+(roundEndless?" | Next target: "+roundUnits:"")+" | Alt + S");
                    }
                } finally { GUILayout.EndArea(); }
            } catch(Exception e) { Logger.LogWarning("[Siege] Menu: "+e.Message); panel=false; EndSelectionDrag(); }
            finally {
                GUI.skin=previousSkin;
                var current=Event.current;
                if(current!=null && rect.Contains(current.mousePosition) && (current.isMouse || current.type==EventType.ScrollWheel)) current.Use();
            }
        }
        /// <summary>
        /// Reverses setup: releases battle hooks, destroys the shield, textures and skin, restores
        /// hidden units, clears selections and removes the permanent patches; the static instance
        /// is cleared only if it still points here.
        /// </summary>
        void OnDestroy()
        {
            ready=false; armed=running=false; ReleaseBattleHooks();
            if(shieldRoot!=null) { shieldRoot.SetActive(false); UnityEngine.Object.Destroy(shieldRoot); }
            foreach(var texture in textures) if(texture!=null) UnityEngine.Object.Destroy(texture);
            if(styledSkin!=null) UnityEngine.Object.Destroy(styledSkin);
            Restore(); ClearGroups();
            if(harmony!=null) harmony.UnpatchSelf();
            if(instance==this) instance=null;
        }
        /// <summary>
        /// Headquarters are matched by exact trimmed name, ignoring case, and are never offered as
        /// wave units.
        /// </summary>
        static bool IsHQ(Unit unit)
        {
            if(unit==null || unit.unitBlueprint==null || unit.unitBlueprint.Entity==null) return false;
            var name=(unit.unitBlueprint.Entity.Name??"").Trim();
            return string.Equals(name,"Headquarters",StringComparison.OrdinalIgnoreCase) || string.Equals(name,"Melsavel Headquarters",StringComparison.OrdinalIgnoreCase);
        }
        static string BlueprintName(UnitBlueprint bp) { return bp==null || bp.Entity==null ? "?" : ((bp.Entity.Name??"?").Trim()); }
        /// <summary>
        /// Requires a unit base and a non-empty name that is not a headquarters name;
        /// PlacementEntries and PlacedUnits both filter on it.
        /// </summary>
        static bool ValidWaveBlueprint(UnitBlueprint bp) { return bp!=null && bp.UnitBase!=null && bp.Entity!=null && !string.IsNullOrEmpty(bp.Entity.Name)
            && !string.Equals(bp.Entity.Name.Trim(),"Headquarters",StringComparison.OrdinalIgnoreCase) && !string.Equals(bp.Entity.Name.Trim(),"Melsavel Headquarters",StringComparison.OrdinalIgnoreCase); }
        static Camera PlacementCamera() { var camera=Camera.main; if(camera==null) camera=Camera.allCameras.FirstOrDefault(x=>x!=null && x.enabled); return camera; }
        /// <summary>
        /// Same filters as PlacementEntries, used by Prepare to check that a visible defender
        /// remains.
        /// </summary>
        HashSet<Unit> PlacedUnits()
        {
            var result=new HashSet<Unit>(); var mode=Mode(); var refs=ServiceLocator.GetService<RuntimeReferenceService>();
            if(mode==null || mode.TeamLayouts==null || refs==null) return result;
            foreach(var team in new[]{Team.Red,Team.Blue})
            {
                var layout=mode.TeamLayouts.GetTeamLayout(team); if(layout==null) continue;
                foreach(var item in layout) if(item!=null && item.RuntimeReference!=null)
                {
                    var unit=refs.GetReferenceTarget<Unit>(item.RuntimeReference);
                    if(unit!=null && unit.Team==team && !IsHQ(unit) && ValidWaveBlueprint(unit.unitBlueprint)) result.Add(unit);
                }
            }
            return result;
        }
        /// <summary>
        /// A flat cylinder tinted by team with its collider disabled so it does not catch selection
        /// or placement raycasts, plus a shadowless point light above the unit.
        /// </summary>
        static void MakeGlow(Unit unit,GameObject marker)
        {
            var color = unit.Team == Team.Red ? new Color(1f,.69f,.16f) : new Color(.23f,.74f,1f);
            var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder); ring.name="Reinforcement selection ring";
            ring.transform.SetParent(marker.transform,false); ring.transform.localPosition=new Vector3(0,.12f,0); ring.transform.localScale=new Vector3(1.65f,.025f,1.65f);
            var collider=ring.GetComponent<Collider>(); if(collider!=null) collider.enabled=false;
            var renderer=ring.GetComponent<Renderer>();
            if(renderer!=null) { var shader=Shader.Find("Standard") ?? Shader.Find("Unlit/Color"); if(shader!=null) { var material=new Material(shader); material.color=color;
                if(material.HasProperty("_EmissionColor")) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor",color*2f); } renderer.material=material; } }
            var lightObject=new GameObject("Reinforcement glow light"); lightObject.transform.SetParent(marker.transform,false); lightObject.transform.localPosition=Vector3.up*1.2f;
            var light=lightObject.AddComponent<Light>(); light.type=LightType.Point; light.color=color; light.intensity=1.4f; light.range=3f; light.shadows=LightShadows.None;
        }
        /// <summary>
        /// Casts down from 4.5 above the reference height over 8.5 units. Accepted hits are
        /// near-horizontal (normal y of at least 0.78), static or kinematic, belong to no unit and
        /// lie within +1 to -2 of the reference; the closest in height wins. With reference 10 and
        /// hits at 10.4 and 8.7, 10.4 is chosen.
        /// </summary>
        static bool TryStableFloor(Vector3 at,float originalHeight,out float height)
        {
            height=originalHeight;
            var hits=Physics.RaycastAll(new Vector3(at.x,originalHeight+4.5f,at.z),Vector3.down,8.5f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
            float best=float.PositiveInfinity; bool found=false;
            foreach(var hit in hits) { var collider=hit.collider; if(collider==null || collider.name=="CursorCollisionCheck" || collider.GetComponentInParent<Unit>()!=null || hit.normal.y<.78f) continue;
                var body=collider.attachedRigidbody; if(body!=null && !body.isKinematic) continue;
                float delta=hit.point.y-originalHeight; if(delta>1f || delta<-2f) continue; float distance=Mathf.Abs(delta);
                if(distance<best) { best=distance; height=hit.point.y; found=true; }
            }
            return found;
        }

        /// <summary>
        /// The center and four neighbours at max(0.45, 0.8 x radius) must all have floor within 0.6
        /// of the center height; radius 0.75 gives neighbours 0.6 away. The result sits 0.18 above
        /// the floor.
        /// </summary>
        static bool TrySupportedPoint(Vector3 candidate,float referenceHeight,float radius,out Vector3 safe)
        {
            safe=candidate; float height; if(!TryStableFloor(candidate,referenceHeight,out height)) return false;
            float step=Mathf.Max(.45f,radius*.8f);
            foreach(var offset in new[]{new Vector3(step,0,0),new Vector3(-step,0,0),new Vector3(0,0,step),new Vector3(0,0,-step)})
            { float neighbor; if(!TryStableFloor(candidate+offset,referenceHeight,out neighbor) || Mathf.Abs(neighbor-height)>.6f) return false; }
            safe=new Vector3(candidate.x,height+.18f,candidate.z); return true;
        }

        /// <summary>
        /// Zeroes every non-kinematic body's velocity so a new foot unit does not start with
        /// motion.
        /// </summary>
        static void StabilizeNewInfantry(Unit unit)
        {
            if(unit==null) return;
            foreach(var body in unit.GetComponentsInChildren<Rigidbody>(true)) if(body!=null && !body.isKinematic) { body.velocity=Vector3.zero; body.angularVelocity=Vector3.zero; }
        }

        /// <summary>
        /// Snapshot of one placed unit for the round; Radius and Height are filled in by Prepare,
        /// and HoldPosition passes the hold to copies spawned from it.
        /// </summary>
        sealed class Entry
        {
            public Guid PlacementId; public UnitBlueprint Blueprint; public Vector3 Position; public Quaternion Rotation;
            public bool LargeBase, Foot, HoldPosition; public float Radius, Height; public Team Side;
        }
        /// <summary>
        /// Pass counts failed placement attempts and widens or moves the search in TrySpawnPoint;
        /// Rejection keeps the last failure reason for logs.
        /// </summary>
        sealed class SpawnRequest
        {
            public Entry Entry; public int Pass; public string Rejection;
            public SpawnRequest(Entry entry) { Entry=entry; }
        }
        sealed class Activation { public Unit Unit; public float Deadline; public Team Side; public SpawnSpace Space; }
        /// <summary>
        /// A class, so one footprint object can be shared between spawnReservations, Activation and
        /// footprintByType and changed in place.
        /// </summary>
        sealed class SpawnSpace { public Vector3 Point; public float Radius; public float Height; }
        /// <summary>
        /// Saved selection that outlives the Unit reference: identity, side and pose let Reconcile
        /// rebind it after layout changes or scene reloads.
        /// </summary>
        sealed class WavePick
        {
            public Guid PlacementId; public string BindReason; public Unit Bound; public string BlueprintName; public string BaseName;
            public Team Side; public Vector3 Position; public Quaternion Rotation;
        }
        /// <summary>
        /// One blueprint in a roster; Sites lists every placed copy, and extra copies add spawn
        /// positions, not weight.
        /// </summary>
        sealed class RosterType
        {
            public UnitBlueprint Blueprint; public int Weight; public int FirstWave;
            public readonly List<Entry> Sites = new List<Entry>();
        }
    }
}
