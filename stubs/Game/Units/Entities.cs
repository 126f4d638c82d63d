// Stand-in for Unity.Entities (ECS; not available here), the game's AI component AttackThickness and the
// Sirenix.Serialization namespace: an entity per GameObjectEntity and a manager that stores component data.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public bool Equals(Entity other) { return Index == other.Index && Version == other.Version; }
        public override bool Equals(object obj) { return obj is Entity && Equals((Entity)obj); }
        public override int GetHashCode() { return Index * 31 + Version; }
    }

    public class GameObjectEntity : MonoBehaviour
    {
        static int s_next;
        public Entity Entity { get; private set; }

        void Awake() { Entity = new Entity { Index = ++s_next, Version = 1 }; }
    }

    public class EntityManager
    {
        readonly Dictionary<Entity, Dictionary<Type, object>> m_data = new Dictionary<Entity, Dictionary<Type, object>>();

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct
        {
            Dictionary<Type, object> d;
            if (!m_data.TryGetValue(entity, out d)) m_data[entity] = d = new Dictionary<Type, object>();
            d[typeof(T)] = componentData;
        }
    }

    public class World
    {
        public static World Active = new World();
        readonly Dictionary<Type, object> m_managers = new Dictionary<Type, object>();

        public T GetOrCreateManager<T>() where T : class, new()
        {
            object m;
            if (!m_managers.TryGetValue(typeof(T), out m)) m_managers[typeof(T)] = m = new T();
            return (T)m;
        }
    }
}

namespace Landfall.TABS.AI.Components
{
    public struct AttackThickness
    {
        public float Value;
    }
}

namespace Sirenix.Serialization
{
    internal static class SerializationNamespace { }
}
