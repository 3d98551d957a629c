// Stand-in for the game's ECS layer (Unity.Entities and EzECS.Barriers): entities with component data
// in memory, a world holding its managers, and a barrier that plays back queued component writes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Entities
{
    public interface IComponentData { }

    public struct Entity : IEquatable<Entity>
    {
        /// <summary>
        /// Unity's Entity also has a Version and compares both fields; this stub compares and
        /// hashes the Index alone.
        /// </summary>
        public int Index;
        public static Entity Null { get { return default(Entity); } }
        public bool Equals(Entity other) { return Index == other.Index; }
        public override bool Equals(object other) { return other is Entity e && Equals(e); }
        public override int GetHashCode() { return Index; }
        public static bool operator ==(Entity a, Entity b) { return a.Index == b.Index; }
        public static bool operator !=(Entity a, Entity b) { return a.Index != b.Index; }
    }

    public class EntityManager
    {
        int last;
        readonly Dictionary<Entity, Dictionary<Type, object>> entities = new Dictionary<Entity, Dictionary<Type, object>>();
        internal Entity CreateEntity() { var entity = new Entity { Index = ++last }; entities[entity] = new Dictionary<Type, object>(); return entity; }
        internal void DestroyEntity(Entity entity) { entities.Remove(entity); }
        public bool Exists(Entity entity) { return entities.ContainsKey(entity); }
        public bool HasComponent<T>(Entity entity) { return Exists(entity) && entities[entity].ContainsKey(typeof(T)); }
        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData
        { object value; if (!Exists(entity) || !entities[entity].TryGetValue(typeof(T), out value)) throw new ArgumentException("Entity has no " + typeof(T).Name); return (T)value; }
        /// <summary>Adds the component where the entity lacks it.</summary>
        public void SetComponentData<T>(Entity entity, T value) where T : struct, IComponentData
        { if (!Exists(entity)) throw new ArgumentException("Entity does not exist"); entities[entity][typeof(T)] = value; }
    }

    public class World
    {
        readonly List<object> managers = new List<object>();
        /// <summary>
        /// A Unity World takes a name and starts with no managers; this stub builds its
        /// EntityManager and a PreUpdateBarrier at once, so GetExistingManager finds both.
        /// </summary>
        public World() { var entities = new EntityManager(); managers.Add(entities); managers.Add(new EzECS.Barriers.PreUpdateBarrier(entities)); }
        public static World Active { get; set; }
        public T GetExistingManager<T>() where T : class { return managers.OfType<T>().FirstOrDefault(); }
    }

    /// <summary>Component writes queued during a frame wait here until the barrier updates.</summary>
    public class BarrierSystem
    {
        readonly EntityManager entities;
        readonly List<Action<EntityManager>> commands = new List<Action<EntityManager>>();
        public BarrierSystem(EntityManager entities) { this.entities = entities; }
        internal void Enqueue(Action<EntityManager> command) { commands.Add(command); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal void OnUpdate()
        {
            foreach (var command in commands) command(entities);
            commands.Clear();
        }
    }

    /// <summary>Gives its GameObject an entity in the active world for as long as it lives.</summary>
    public class GameObjectEntity : MonoBehaviour
    {
        public Entity Entity { get; private set; }
        void Awake() { Entity = World.Active.GetExistingManager<EntityManager>().CreateEntity(); }
        void OnDestroy() { World.Active?.GetExistingManager<EntityManager>().DestroyEntity(Entity); }
    }
}

namespace EzECS.Barriers
{
    public class PreUpdateBarrier : Unity.Entities.BarrierSystem
    {
        public PreUpdateBarrier(Unity.Entities.EntityManager entities) : base(entities) { }
    }
}
