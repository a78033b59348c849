// Stand-in for Unity's Entities package: the entity manager, dynamic buffers, component types and their stable
// hashes, kept in managed collections. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Unity.Entities
{
    /// <summary>A handle to an entity's buffer; copies read and write the same elements.</summary>
    public readonly struct DynamicBuffer<T> where T : struct
    {
        private readonly List<T> m_Elements;

        internal DynamicBuffer(List<T> elements) { m_Elements = elements; }
        public int Length => m_Elements.Count;
        public T this[int index] { get => m_Elements[index]; set => m_Elements[index] = value; }
        public int Add(T element) { m_Elements.Add(element); return m_Elements.Count - 1; }
    }

    /// <summary>The index of a component type in the type manager.</summary>
    public struct TypeIndex
    {
        public int Value;
    }

    /// <summary>A component type.</summary>
    public struct ComponentType
    {
        public TypeIndex TypeIndex;

        public static ComponentType FromTypeIndex(TypeIndex typeIndex) => new ComponentType { TypeIndex = typeIndex };
    }

    /// <summary>
    /// Numbers the component types and knows each one's stable hash, which baked data stores in place of a type.
    /// </summary>
    public static class TypeManager
    {
        /// <summary>What the type manager knows of a type.</summary>
        public struct TypeInfo
        {
            public ulong StableTypeHash;
        }

        private static readonly List<Type> s_Types = new List<Type> { null };
        private static readonly Dictionary<Type, int> s_Indices = new Dictionary<Type, int>();
        private static readonly Dictionary<ulong, int> s_IndicesByHash = new Dictionary<ulong, int>();

        public static TypeIndex GetTypeIndex(Type type)
        {
            lock (s_Types) {
                if (!s_Indices.TryGetValue(type, out var index)) {
                    index = s_Types.Count;
                    s_Types.Add(type);
                    s_Indices.Add(type, index);
                    s_IndicesByHash.Add(StableHash(type), index);
                }
                return new TypeIndex { Value = index };
            }
        }

        public static TypeInfo GetTypeInfo(TypeIndex typeIndex) => new TypeInfo { StableTypeHash = StableHash(GetType(typeIndex)) };

        /// <summary>The type with that stable hash among the components of the loaded assemblies; index 0 when none has it.</summary>
        public static TypeIndex GetTypeIndexFromStableTypeHash(ulong stableTypeHash)
        {
            lock (s_Types) {
                if (!s_IndicesByHash.ContainsKey(stableTypeHash)) {
                    foreach (var type in StandInAssemblies.Types().Where(t => typeof(IComponentData).IsAssignableFrom(t) || typeof(IBufferElementData).IsAssignableFrom(t))) {
                        GetTypeIndex(type);
                    }
                }
                return new TypeIndex { Value = s_IndicesByHash.TryGetValue(stableTypeHash, out var index) ? index : 0 };
            }
        }

        internal static Type GetType(TypeIndex typeIndex)
        {
            lock (s_Types) {
                return s_Types[typeIndex.Value];
            }
        }

        /// <summary>FNV-1a of the type's full name: the same in every run.</summary>
        private static ulong StableHash(Type type)
        {
            var hash = 14695981039346656037ul;
            foreach (var character in type.FullName) {
                hash = (hash ^ character) * 1099511628211ul;
            }
            return hash;
        }
    }

    /// <summary>
    /// Creates entities and holds their components and buffers. An enableable component can be disabled; queries skip it then.
    /// </summary>
    public sealed class EntityManager
    {
        private sealed class EntityData
        {
            public readonly Dictionary<Type, object> Components = new Dictionary<Type, object>();
            public readonly HashSet<Type> Disabled = new HashSet<Type>();
        }

        private readonly List<EntityData> m_Entities = new List<EntityData>();

        public Entity CreateEntity()
        {
            m_Entities.Add(new EntityData());
            return new Entity { Index = m_Entities.Count - 1, Version = 1 };
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            var buffer = new DynamicBuffer<T>(new List<T>());
            m_Entities[entity.Index].Components[typeof(T)] = buffer;
            return buffer;
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct, IBufferElementData => Get<DynamicBuffer<T>>(entity);
        public bool HasBuffer<T>(Entity entity) where T : struct, IBufferElementData => HasComponent<T>(entity);
        public void AddComponentData<T>(Entity entity, T component) where T : IComponentData => m_Entities[entity.Index].Components[typeof(T)] = component;
        public T GetComponentData<T>(Entity entity) where T : IComponentData => Get<T>(entity);
        public bool HasComponent<T>(Entity entity) => m_Entities[entity.Index].Components.ContainsKey(typeof(T));

        /// <summary>Adds a component of that type with default values.</summary>
        public void AddComponent(Entity entity, ComponentType componentType)
        {
            var type = TypeManager.GetType(componentType.TypeIndex);
            m_Entities[entity.Index].Components.TryAdd(type, Activator.CreateInstance(type));
        }

        public void RemoveComponent<T>(Entity entity)
        {
            m_Entities[entity.Index].Components.Remove(typeof(T));
            m_Entities[entity.Index].Disabled.Remove(typeof(T));
        }

        public void SetComponentEnabled<T>(Entity entity, bool value) where T : IEnableableComponent => SetEnabled(entity, typeof(T), value);
        public void SetComponentEnabled(Entity entity, ComponentType componentType, bool value) => SetEnabled(entity, TypeManager.GetType(componentType.TypeIndex), value);
        public bool IsComponentEnabled<T>(Entity entity) where T : IEnableableComponent => IsEnabled(m_Entities[entity.Index], typeof(T));

        private void SetEnabled(Entity entity, Type type, bool value)
        {
            var data = m_Entities[entity.Index];
            if (!data.Components.ContainsKey(type)) {
                throw new ArgumentException($"{entity} has no {type?.Name} component.");
            }
            if (value) {
                data.Disabled.Remove(type);
            } else {
                data.Disabled.Add(type);
            }
        }

        private static bool IsEnabled(EntityData data, Type type) => data.Components.ContainsKey(type) && !data.Disabled.Contains(type);

        /// <summary>The entities, in creation order, that have every type of all enabled and none of none enabled.</summary>
        internal List<Entity> Matching(IEnumerable<Type> all, IEnumerable<Type> none)
        {
            var entities = new List<Entity>();
            for (int i = 0; i < m_Entities.Count; ++i) {
                if (all.All(type => IsEnabled(m_Entities[i], type)) && !none.Any(type => IsEnabled(m_Entities[i], type))) {
                    entities.Add(new Entity { Index = i, Version = 1 });
                }
            }
            return entities;
        }

        /// <summary>A component, or the buffer when T is a DynamicBuffer.</summary>
        internal T Get<T>(Entity entity) => (T)Get(entity, typeof(T));
        internal object Get(Entity entity, Type type) => m_Entities[entity.Index].Components[Key(type)];

        /// <summary>The type a component is stored under: the element type for a DynamicBuffer.</summary>
        internal static Type Key(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(DynamicBuffer<>) ? type.GetGenericArguments()[0] : type;
    }

    /// <summary>The assemblies that can hold components and systems: this one and the loaded ones that use it.</summary>
    internal static class StandInAssemblies
    {
        internal static IEnumerable<Type> Types()
        {
            var self = typeof(StandInAssemblies).Assembly;
            var seen = new HashSet<string>();
            var pending = new Stack<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            var found = new List<Assembly>();
            while (pending.Count > 0) {
                var assembly = pending.Pop();
                if (assembly.IsDynamic || !seen.Add(assembly.FullName) ||
                    (assembly != self && !assembly.GetReferencedAssemblies().Any(reference => reference.Name == self.GetName().Name))) {
                    continue;
                }
                found.Add(assembly);
                foreach (var reference in assembly.GetReferencedAssemblies()) {
                    pending.Push(Assembly.Load(reference));
                }
            }
            return found.SelectMany(assembly => assembly.GetTypes()).OrderBy(type => type.FullName, StringComparer.Ordinal);
        }
    }
}
