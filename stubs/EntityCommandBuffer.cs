// Stand-in for Unity's Entities command buffers: recorded changes that are played back later, and the system that plays
// back its buffers at the end of the simulation group. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>Records changes to entities and makes them when played back, in order of their sort keys.</summary>
    public struct EntityCommandBuffer : IDisposable
    {
        private readonly List<(int SortKey, Action<EntityManager> Command)> m_Commands;

        public EntityCommandBuffer(Allocator allocator) { m_Commands = new List<(int, Action<EntityManager>)>(); }

        public void AddComponent<T>(Entity entity, T component) where T : IComponentData => m_Commands.Add((0, entityManager => entityManager.AddComponentData(entity, component)));
        public void RemoveComponent<T>(Entity entity) => m_Commands.Add((0, entityManager => entityManager.RemoveComponent<T>(entity)));
        public ParallelWriter AsParallelWriter() => new ParallelWriter(m_Commands);

        public void Playback(EntityManager entityManager)
        {
            foreach (var command in m_Commands.OrderBy(command => command.SortKey).ToList()) {
                command.Command(entityManager);
            }
            m_Commands.Clear();
        }

        public void Dispose() => m_Commands.Clear();

        /// <summary>Records into the same buffer from a parallel job.</summary>
        public struct ParallelWriter
        {
            private readonly List<(int SortKey, Action<EntityManager> Command)> m_Commands;

            internal ParallelWriter(List<(int, Action<EntityManager>)> commands) { m_Commands = commands; }

            public void SetComponentEnabled<T>(int sortKey, Entity entity, bool value) where T : IEnableableComponent =>
                m_Commands.Add((sortKey, entityManager => entityManager.SetComponentEnabled<T>(entity, value)));
        }
    }

    /// <summary>Plays back, last in the simulation group, the command buffers that were created from its singleton.</summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class EndSimulationEntityCommandBufferSystem : ComponentSystemBase
    {
        private readonly List<EntityCommandBuffer> m_Pending = new List<EntityCommandBuffer>();

        /// <summary>The component through which systems create command buffers of this system.</summary>
        public struct Singleton : IComponentData
        {
            internal List<EntityCommandBuffer> m_Pending;

            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world)
            {
                var commandBuffer = new EntityCommandBuffer(Allocator.TempJob);
                m_Pending.Add(commandBuffer);
                return commandBuffer;
            }
        }

        protected internal override void OnCreate() => EntityManager.AddComponentData(EntityManager.CreateEntity(), new Singleton { m_Pending = m_Pending });

        protected internal override void OnUpdate()
        {
            foreach (var commandBuffer in m_Pending) {
                commandBuffer.Playback(EntityManager);
                commandBuffer.Dispose();
            }
            m_Pending.Clear();
        }
    }
}
