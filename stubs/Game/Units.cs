// Stand-in for the game's units: blueprints that spawn them, the Unit, its DataHandler, UnitAPI,
// movement, gait and mount links. Plain data and simple rules, enough for the plug-in's code to run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Tags;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    public class BlueprintEntity { public string Name; }

    public class UnitBlueprint
    {
        static readonly Dictionary<string, Vector3> bodySizes = new Dictionary<string, Vector3> { { "Humanoid", new Vector3(.8f, 1.8f, .8f) }, { "Leg_Tank", new Vector3(4f, 3f, 4f) } };
        UnitBlueprint crewBlueprint;
        /// <summary>A blueprint of a unit with that name, body type and number of crew.</summary>
        public UnitBlueprint(string name, string baseName, int crew)
        {
            Entity = new BlueprintEntity { Name = name }; Crew = crew;
            UnitBase = new GameObject(baseName); UnitBase.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(UnitBase);
        }
        public BlueprintEntity Entity { get; }
        public GameObject UnitBase { get; }
        public int Crew { get; }
        public float Speed { get; } = 4f;
        internal Vector3 BodySize { get { Vector3 size; return bodySizes.TryGetValue(UnitBase.name, out size) ? size : bodySizes["Humanoid"]; } }
        /// <summary>Builds the unit and its crew, each crew unit beside it and linked to it by a Mount; returns their root objects.</summary>
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float scale, Transform parent)
        {
            var main = Unit.Build(this, position, rotation, team, scale); var roots = new List<GameObject> { main.gameObject };
            for (int i = 0; i < Crew; i++) {
                if (crewBlueprint == null) crewBlueprint = new UnitBlueprint(Entity.Name + " Crew", "Humanoid", 0);
                var crew = Unit.Build(crewBlueprint, position + new Vector3(-1.2f * (i + 1), 0, -1.5f), rotation, team, scale); crew.IsRiderWithLinkedMount = true;
                var mount = main.gameObject.AddComponent<Mount>(); mount.data = main.data; mount.otherData = crew.data;
                roots.Add(crew.gameObject);
            }
            if (parent != null) foreach (var root in roots) root.transform.SetParent(parent, true);
            return roots.ToArray();
        }
    }

    public class Unit : MonoBehaviour
    {
        public Team Team;
        public UnitBlueprint unitBlueprint;
        public DataHandler data;
        public UnitAPI api;
        public bool IsRider, IsRiderWithLinkedMount, IsRemotelyControlled;
        internal static Unit Build(UnitBlueprint blueprint, Vector3 position, Quaternion rotation, Team team, float scale)
        {
            var go = new GameObject(blueprint.Entity.Name); go.transform.position = position; go.transform.rotation = rotation; go.transform.localScale = Vector3.one * scale;
            var size = blueprint.BodySize; var collider = go.AddComponent<BoxCollider>(); collider.size = size; collider.center = new Vector3(0, size.y / 2, 0);
            var rig = new GameObject("Hip"); rig.transform.SetParent(go.transform, false); rig.transform.localPosition = Vector3.up;
            var unit = go.AddComponent<Unit>(); unit.Team = team; unit.unitBlueprint = blueprint;
            unit.data = go.AddComponent<DataHandler>(); unit.data.unit = unit; unit.data.mainRig = rig.AddComponent<Rigidbody>();
            unit.api = go.AddComponent<UnitAPI>();
            go.AddComponent<MovementHandler>().data = unit.data;
            var gait = go.AddComponent<SetAnimationByInput>(); gait.data = unit.data; gait.anim = go.AddComponent<AnimationHandler>();
            var entity = go.AddComponent<GameObjectEntity>();
            World.Active.GetExistingManager<EntityManager>().SetComponentData(entity.Entity, new HasTargetTag());
            return unit;
        }
        /// <summary>A blow that kills the unit owning the body struck.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Vector3 direction, Rigidbody target)
        {
            var victim = target == null ? null : target.GetComponentInParent<Unit>();
            if (victim != null) victim.data.Dead = true;
        }
    }
}

namespace Landfall.TABS.AI
{
    public class UnitAPI : MonoBehaviour
    {
        Unit m_unit;
        public bool IsPossessed;
        public object CurrentTargetingType = new EnemyLeastWeightTargeting();
        /// <summary>The speed it was last given.</summary>
        public float MovementSpeed { get; private set; }
        public Vector3 LookDirection { get; private set; }
        void Awake() { m_unit = GetComponent<Unit>(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float speed, bool force) { MovementSpeed = speed; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 direction) { LookDirection = direction; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttackTarget(Entity target, Rigidbody targetMainRig, DataHandler targetData)
        { m_unit.data.targetMainRig = targetMainRig; m_unit.data.targetData = targetData; m_unit.data.CanSeeTarget = targetData != null; }
    }
}

namespace Landfall.TABS.AI.Components.Tags
{
    public struct HasTargetTag : IComponentData { public Entity Target; }
    /// <summary>The targeting type under which a unit goes for its nearest enemy.</summary>
    public class EnemyLeastWeightTargeting { }
}

public class UnitInput { public Vector3 inputDirection; }

public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public bool Dead;
    public Rigidbody mainRig, targetMainRig;
    public DataHandler targetData;
    public bool inRange, CanSeeTarget;
    public UnitInput input = new UnitInput();
}

/// <summary>Links a mount's DataHandler (data) to its rider's or crew's (otherData).</summary>
public class Mount : MonoBehaviour { public DataHandler data, otherData; }

public class AnimationHandler : MonoBehaviour { public int currentState; }

public class MovementHandler : MonoBehaviour
{
    public DataHandler data;
    /// <summary>Moves the unit by its input direction times the speed it was given, over one frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move() { if (!data.Dead) data.unit.transform.position += data.input.inputDirection * data.unit.api.MovementSpeed * Time.deltaTime; }
}

public class SetAnimationByInput : MonoBehaviour
{
    public DataHandler data;
    public AnimationHandler anim;
    /// <summary>Walking (1) while there is input, else idle (0).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedUpdate() { anim.currentState = data.input.inputDirection == Vector3.zero ? 0 : 1; }
}
