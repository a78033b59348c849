using System;
using BehaviorTreeExample;
using Opsive.BehaviorDesigner.Runtime;
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Tasks;
using Unity.Entities;
using Xunit;

// The behavior tree registry is static, as the engine's main thread has it: tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BehaviorTreeRuntime.Tests
{
    /// <summary>The flag of a leaf task whose result a test sets from outside.</summary>
    public struct LeafFlag : IComponentData, IEnableableComponent { }

    /// <summary>
    /// A default world with one baked tree entity, which StartBakedBehaviorTreeSystem picks up on the first update.
    /// </summary>
    internal sealed class TestTree : IDisposable
    {
        public readonly World World = DefaultWorldInitialization.Initialize("Test World");
        public readonly Entity Entity;

        public TestTree(Type[] traversalTaskSystems, Type[] interruptTaskSystems, params (int Parent, int Branch, Type Flag)[] tasks)
        {
            Entity = TreeBaker.Bake(World, tasks, traversalTaskSystems, interruptTaskSystems);
        }

        public EntityManager EntityManager => World.EntityManager;
        public BakedBehaviorTree Baked => EntityManager.GetComponentData<BakedBehaviorTree>(Entity);

        /// <summary>The status of the task at the index.</summary>
        public TaskStatus this[int index]
        {
            get => Buffer<TaskComponent>()[index].Status;
            set {
                var taskComponents = Buffer<TaskComponent>();
                var taskComponent = taskComponents[index];
                taskComponent.Status = value;
                taskComponents[index] = taskComponent;
            }
        }

        public void Add<T>(T element) where T : struct, IBufferElementData => TreeBaker.AddElement(World, Entity, element);
        public DynamicBuffer<T> Buffer<T>() where T : struct, IBufferElementData => EntityManager.GetBuffer<T>(Entity);
        public bool Enabled<T>() where T : IEnableableComponent => EntityManager.IsComponentEnabled<T>(Entity);

        public void Update(int count = 1)
        {
            for (int i = 0; i < count; ++i) {
                World.Update();
            }
        }

        public void Dispose()
        {
            var behaviorTree = BehaviorTree.GetBehaviorTree(Entity);
            if (behaviorTree != null) {
                behaviorTree.enabled = false;
            }
            World.Dispose();
        }
    }
}
