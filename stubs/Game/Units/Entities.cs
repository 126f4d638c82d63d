// Stand-in for Unity.Entities (ECS; not available here), the game's AI component AttackThickness and the
// Sirenix.Serialization namespace: a GameObjectEntity with its entity and a manager that takes component data
// (nothing reads it back).
using UnityEngine;

namespace Unity.Entities
{
    public struct Entity
    {
    }

    public class GameObjectEntity : MonoBehaviour
    {
        public Entity Entity { get; }
    }

    public class EntityManager
    {
        public void SetComponentData<T>(Entity entity, T componentData) where T : struct
        {
        }
    }

    public class World
    {
        public static World Active = new World();

        public T GetOrCreateManager<T>() where T : class, new()
        {
            return new T();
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
