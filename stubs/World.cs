// Stand-in for Unity's Entities worlds and systems: a world creates its systems and calls their OnCreate, OnUpdate and
// OnDestroy as the engine does; groups update their systems in order; the default world creates every system and group
// that is not [DisableAutoCreation] in its [UpdateInGroup] group. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    /// <summary>A system of a world.</summary>
    public struct SystemHandle
    {
        internal SystemRunner m_Runner;
    }

    /// <summary>The world as unmanaged code sees it.</summary>
    public struct WorldUnmanaged
    {
        internal World m_World;
    }

    /// <summary>The state of a system, passed to its OnCreate, OnUpdate and OnDestroy.</summary>
    public struct SystemState
    {
        internal World m_World;
        internal List<Type> m_RequiredForUpdate;
        public JobHandle Dependency;

        public World World => m_World;
        public EntityManager EntityManager => m_World.EntityManager;
        public WorldUnmanaged WorldUnmanaged => m_World.Unmanaged;
        public Allocator WorldUpdateAllocator => Allocator.Temp;

        /// <summary>The system updates only while an entity has the component.</summary>
        public void RequireForUpdate<T>() => m_RequiredForUpdate.Add(EntityManager.Key(typeof(T)));
    }

    /// <summary>A managed system.</summary>
    public abstract class ComponentSystemBase
    {
        internal World m_World;

        public World World => m_World;
        public EntityManager EntityManager => m_World.EntityManager;

        protected internal virtual void OnCreate() { }
        protected internal virtual void OnUpdate() { }
        protected internal virtual void OnDestroy() { }
    }

    /// <summary>
    /// Updates its systems in order: OrderFirst ones, the others, then OrderLast ones, each after those it names in
    /// [UpdateAfter]. A group that had a system added sorts itself before its next update.
    /// </summary>
    [DisableAutoCreation]
    public class ComponentSystemGroup : ComponentSystemBase
    {
        private readonly List<SystemRunner> m_Systems = new List<SystemRunner>();
        private bool m_Unsorted;

        public void AddSystemToUpdateList(SystemHandle system)
        {
            if (!m_Systems.Contains(system.m_Runner)) {
                m_Systems.Add(system.m_Runner);
                m_Unsorted = true;
            }
        }

        public void SortSystems()
        {
            m_Unsorted = false;
            var pending = m_Systems.OrderBy(system => system.Type.GetCustomAttribute<UpdateInGroupAttribute>() is { } attribute ? (attribute.OrderFirst ? 0 : attribute.OrderLast ? 2 : 1) : 1).ToList();
            m_Systems.Clear();
            while (pending.Count > 0) {
                var next = pending.First(system => !system.Type.GetCustomAttributes<UpdateAfterAttribute>().Any(after => pending.Any(other => other.Type == after.SystemType)));
                pending.Remove(next);
                m_Systems.Add(next);
            }
        }

        protected internal override void OnUpdate()
        {
            if (m_Unsorted) {
                SortSystems();
            }
            foreach (var system in m_Systems.ToArray()) {
                system.Update();
            }
        }
    }

    /// <summary>The group that the default world updates each frame.</summary>
    public class SimulationSystemGroup : ComponentSystemGroup { }

    /// <summary>Runs a system's methods with SystemAPI pointing at its world.</summary>
    internal sealed class SystemRunner
    {
        internal readonly Type Type;
        internal readonly object System;
        private SystemState m_State;

        internal SystemRunner(World world, Type type)
        {
            Type = type;
            System = Activator.CreateInstance(type);
            m_State = new SystemState { m_World = world, m_RequiredForUpdate = new List<Type>() };
            if (System is ComponentSystemBase managed) {
                managed.m_World = world;
            }
        }

        internal void Update()
        {
            if (m_State.m_RequiredForUpdate.All(type => m_State.EntityManager.Matching(new[] { type }, Type.EmptyTypes).Count > 0)) {
                Call("OnUpdate");
            }
        }

        internal void Call(string name)
        {
            var method = Type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) {
                return;
            }
            var previous = SystemAPI.s_World;
            SystemAPI.s_World = m_State.World;
            try {
                var arguments = method.GetParameters().Length == 0 ? null : new object[] { m_State };
                method.Invoke(System, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                if (arguments != null) {
                    m_State = (SystemState)arguments[0];
                }
            } finally {
                SystemAPI.s_World = previous;
            }
        }
    }

    /// <summary>Holds entities and systems. Disposing it destroys its systems.</summary>
    public sealed class World : IDisposable
    {
        private readonly Dictionary<Type, SystemRunner> m_Systems = new Dictionary<Type, SystemRunner>();
        private readonly List<SystemRunner> m_CreationOrder = new List<SystemRunner>();

        public World(string name)
        {
            Name = name;
            EntityManager = new EntityManager();
        }

        public string Name { get; }
        public EntityManager EntityManager { get; }
        public WorldUnmanaged Unmanaged => new WorldUnmanaged { m_World = this };

        public T GetOrCreateSystemManaged<T>() where T : ComponentSystemBase => (T)GetOrCreate(typeof(T)).System;
        public SystemHandle GetOrCreateSystem(Type systemType) => new SystemHandle { m_Runner = GetOrCreate(systemType) };

        /// <summary>Updates the simulation group.</summary>
        public void Update() => GetOrCreate(typeof(SimulationSystemGroup)).Update();

        public void Dispose()
        {
            for (int i = m_CreationOrder.Count - 1; i >= 0; --i) {
                m_CreationOrder[i].Call("OnDestroy");
            }
            m_CreationOrder.Clear();
            m_Systems.Clear();
        }

        internal SystemRunner GetOrCreate(Type type)
        {
            if (!m_Systems.TryGetValue(type, out var system)) {
                system = new SystemRunner(this, type);
                m_Systems.Add(type, system);
                m_CreationOrder.Add(system);
                system.Call("OnCreate");
            }
            return system;
        }
    }

    /// <summary>Makes the world that the engine starts with.</summary>
    public static class DefaultWorldInitialization
    {
        /// <summary>
        /// A world with every system and group of the loaded assemblies that is not [DisableAutoCreation], each in its
        /// [UpdateInGroup] group, or in the simulation group when it names none.
        /// </summary>
        public static World Initialize(string worldName)
        {
            var world = new World(worldName);
            foreach (var type in StandInAssemblies.Types().Where(type => !type.IsAbstract && !type.IsDefined(typeof(DisableAutoCreationAttribute), false) &&
                         (type.IsValueType && typeof(ISystem).IsAssignableFrom(type) || typeof(ComponentSystemBase).IsAssignableFrom(type)))) {
                var system = world.GetOrCreate(type);
                if (type != typeof(SimulationSystemGroup)) {
                    var group = type.GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType ?? typeof(SimulationSystemGroup);
                    ((ComponentSystemGroup)world.GetOrCreate(group).System).AddSystemToUpdateList(new SystemHandle { m_Runner = system });
                }
            }
            return world;
        }
    }
}
