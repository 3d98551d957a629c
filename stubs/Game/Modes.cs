// Stand-in for the game's match: services, game state, sandbox game mode with its team layouts, the
// placement brush, the native win condition, and the battle frame that drives the units.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.GameState;
using Landfall.TABS.WinConditions;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS
{
    public static class ServiceLocator
    {
        static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        public static T GetService<T>() where T : class { object service; return services.TryGetValue(typeof(T), out service) ? (T)service : null; }
        public static void RegisterService<T>(T service) where T : class { services[typeof(T)] = service; }
    }

    public class RuntimeReference { public Guid Guid { get; } = Guid.NewGuid(); }

    public class RuntimeReferenceService
    {
        readonly Dictionary<Guid, GameObject> targets = new Dictionary<Guid, GameObject>();
        public RuntimeReference Register(GameObject target) { var reference = new RuntimeReference(); targets[reference.Guid] = target; return reference; }
        public T GetReferenceTarget<T>(RuntimeReference reference) where T : Component
        { GameObject target; return targets.TryGetValue(reference.Guid, out target) && target != null ? target.GetComponent<T>() : null; }
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState = 0, BattleState = 1 }

    public class GameStateManager
    {
        GameState state;
        public GameState GameState { get { return state; } [MethodImpl(MethodImplOptions.NoInlining)] set { state = value; } }
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeService { public BaseGameMode CurrentGameMode { get; set; } }

    public class UnitLayoutItem
    {
        public RuntimeReference RuntimeReference;
        public Vector3 m_position;
        public Quaternion m_rotation;
        public Quaternion GetRotation() { return m_rotation; }
    }

    /// <summary>The units each team has placed, in order.</summary>
    public class TeamLayouts
    {
        readonly Dictionary<Team, List<UnitLayoutItem>> layouts = new Dictionary<Team, List<UnitLayoutItem>> { { Team.Red, new List<UnitLayoutItem>() }, { Team.Blue, new List<UnitLayoutItem>() } };
        public List<UnitLayoutItem> GetTeamLayout(Team team) { return layouts[team]; }
        public Unit Place(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation)
        {
            var roots = blueprint.Spawn(position, rotation, team, 1f, null);
            layouts[team].Add(new UnitLayoutItem { RuntimeReference = ServiceLocator.GetService<RuntimeReferenceService>().Register(roots[0]), m_position = position, m_rotation = rotation });
            return roots[0].GetComponent<Unit>();
        }
        public Unit PlacedUnit(Team team, int index) { return ServiceLocator.GetService<RuntimeReferenceService>().GetReferenceTarget<Unit>(layouts[team][index].RuntimeReference); }
        static IEnumerable<Unit> Family(Unit unit) { return new[] { unit }.Concat(unit.GetComponentsInChildren<Mount>(true).Select(m => m.otherData.unit)).Where(u => u != null); }
        /// <summary>Moves a placed unit and its crew.</summary>
        public void Move(Team team, int index, Vector3 position)
        {
            var item = layouts[team][index]; var offset = position - item.m_position; item.m_position = position;
            foreach (var unit in Family(PlacedUnit(team, index))) unit.transform.position += offset;
        }
        /// <summary>Deletes a placed unit and its crew.</summary>
        public void Remove(Team team, int index)
        {
            foreach (var unit in Family(PlacedUnit(team, index)).ToArray()) UnityEngine.Object.Destroy(unit.gameObject);
            layouts[team].RemoveAt(index);
        }
    }

    public class BaseGameMode : MonoBehaviour
    {
        const float Reach = 1.5f;
        readonly EliminationCondition winCondition = new EliminationCondition();
        public TeamLayouts TeamLayouts { get; set; } = new TeamLayouts();
        public Team? Winner { get; private set; }
        /// <summary>Ends the battle with this winner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecideWinner(Team winner, string reason)
        {
            if (Winner != null) return;
            Winner = winner; Console.WriteLine("Winner: " + winner + " (" + reason + ")");
        }
        void Update()
        {
            if (ServiceLocator.GetService<GameModeService>()?.CurrentGameMode != this) return;
            if (ServiceLocator.GetService<GameStateManager>().GameState != Landfall.TABS.GameState.GameState.BattleState) { Winner = null; return; }
            if (Winner == null) BattleFrame();
        }
        /// <summary>Targeting, the barrier, each unit's aim, look, speed, walk and blows, movement, gait, then the win condition.</summary>
        void BattleFrame()
        {
            var world = World.Active; var entities = world.GetExistingManager<EntityManager>(); var barrier = world.GetExistingManager<EzECS.Barriers.PreUpdateBarrier>();
            var units = Resources.FindObjectsOfTypeAll(typeof(Unit)).Cast<Unit>().ToArray();
            var byEntity = units.ToDictionary(u => u.GetComponent<GameObjectEntity>().Entity);
            // The ECS knows nothing of hidden objects: inactive units are targeted like the rest.
            foreach (var unit in units.Where(u => !u.data.Dead)) {
                var nearest = units.Where(o => o.Team != unit.Team && !o.data.Dead).OrderBy(o => (o.data.mainRig.position - unit.data.mainRig.position).sqrMagnitude).FirstOrDefault();
                var self = unit.GetComponent<GameObjectEntity>().Entity; var target = nearest == null ? Entity.Null : nearest.GetComponent<GameObjectEntity>().Entity;
                barrier.Enqueue(manager => manager.SetComponentData(self, new HasTargetTag { Target = target }));
            }
            barrier.OnUpdate();
            var acting = units.Where(u => u.gameObject.activeInHierarchy && !u.data.Dead).ToArray();
            foreach (var unit in acting) {
                if (unit.data.Dead) continue;
                Unit target; var tag = entities.GetComponentData<HasTargetTag>(unit.GetComponent<GameObjectEntity>().Entity);
                if (!byEntity.TryGetValue(tag.Target, out target)) { unit.data.input.inputDirection = Vector3.zero; continue; }
                var towards = target.data.mainRig.position - unit.data.mainRig.position; towards.y = 0; var direction = towards.normalized;
                unit.api.SetAttackTarget(tag.Target, target.data.mainRig, target.data);
                unit.api.SetLookDirection(direction);
                unit.api.SetMovementSpeed(unit.unitBlueprint.Speed, false);
                unit.data.inRange = towards.magnitude <= Reach;
                unit.data.input.inputDirection = unit.data.inRange ? Vector3.zero : direction;
                if (unit.data.inRange) unit.Attack(direction, target.data.mainRig);
            }
            foreach (var unit in acting) unit.GetComponent<MovementHandler>().Move();
            foreach (var unit in acting) unit.GetComponent<SetAnimationByInput>().BatchedUpdate();
            winCondition.Check(this, units);
        }
    }

    public class SandboxGameMode : BaseGameMode { }
}

namespace Landfall.TABS.UnitPlacement
{
    /// <summary>Places its blueprint for its team where the player clicks.</summary>
    public class BrushBehaviourBase
    {
        public UnitBlueprint Blueprint;
        public Team Team;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrimaryActionOnObject(GameObject target, Vector3 point)
        { ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>().CurrentGameMode.TeamLayouts.Place(Blueprint, Team, point, Quaternion.identity); }
    }
}

namespace Landfall.TABS.WinConditions
{
    /// <summary>A team with no active, live unit loses.</summary>
    public class EliminationCondition
    {
        public void Check(Landfall.TABS.GameMode.BaseGameMode mode, IEnumerable<Unit> units)
        {
            foreach (var team in new[] { Team.Red, Team.Blue })
                if (!units.Any(u => u.Team == team && u.gameObject.activeInHierarchy && !u.data.Dead)) { mode.DecideWinner(team == Team.Red ? Team.Blue : Team.Red, "Elimination"); return; }
        }
    }
}
