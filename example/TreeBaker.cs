namespace BehaviorTreeExample
{
    using System;
    using System.Linq;
    using Opsive.BehaviorDesigner.Runtime.Components;
    using Opsive.BehaviorDesigner.Runtime.Utility;
    using Opsive.GraphDesigner.Runtime.Variables;
    using Unity.Entities;

    /// <summary>
    /// Does the engine's baking: leaves a tree entity as the start system expects to find it.
    /// </summary>
    public static class TreeBaker
    {
        /// <summary>
        /// Creates the entity of a tree: its tasks and branches, the flags (disabled) and the baked data that names the systems.
        /// </summary>
        /// <param name="world">The world of the entity.</param>
        /// <param name="tasks">The tasks depth first: the parent index (-1 for the root), the branch index and the flag type.</param>
        /// <param name="traversalTaskSystems">The task systems that traverse the tree.</param>
        /// <param name="interruptTaskSystems">The task systems that move an active child after an interrupt.</param>
        /// <returns>The entity of the tree.</returns>
        public static Entity Bake(World world, (int Parent, int Branch, Type Flag)[] tasks, Type[] traversalTaskSystems, Type[] interruptTaskSystems = null)
        {
            var entityManager = world.EntityManager;
            var entity = entityManager.CreateEntity();
            var taskComponents = entityManager.AddBuffer<TaskComponent>(entity);
            for (int i = 0; i < tasks.Length; ++i) {
                var siblingIndex = Array.FindIndex(tasks, i + 1, task => task.Parent == tasks[i].Parent);
                taskComponents.Add(new TaskComponent {
                    Index = (ushort)i,
                    ParentIndex = tasks[i].Parent < 0 ? BehaviorTreeUtility.InvalidIndex : (ushort)tasks[i].Parent,
                    SiblingIndex = siblingIndex < 0 ? BehaviorTreeUtility.InvalidIndex : (ushort)siblingIndex,
                    BranchIndex = (ushort)tasks[i].Branch,
                    Enabled = true,
                });
            }

            var branchComponents = entityManager.AddBuffer<BranchComponent>(entity);
            for (int i = 0; i <= tasks.Max(task => task.Branch); ++i) {
                branchComponents.Add(new BranchComponent {
                    ActiveIndex = BehaviorTreeUtility.InvalidIndex,
                    NextIndex = BehaviorTreeUtility.InvalidIndex,
                    InterruptIndex = BehaviorTreeUtility.InvalidIndex,
                    CanExecute = true,
                });
            }

            foreach (var flag in tasks.Select(task => task.Flag).Concat(new[] { typeof(EvaluateFlag), typeof(InterruptFlag), typeof(InterruptedFlag) }).Distinct()) {
                var componentType = ComponentType.FromTypeIndex(TypeManager.GetTypeIndex(flag));
                entityManager.AddComponent(entity, componentType);
                entityManager.SetComponentEnabled(entity, componentType, false);
            }
            entityManager.AddBuffer<SharedVariableElement>(entity);

            entityManager.AddComponentData(entity, new BakedBehaviorTree {
                StartEventConnectedIndex = 0,
                StartEvaluation = true,
                StartWhenEnabled = true,
                TraversalTaskSystems = traversalTaskSystems.Select(system => system.FullName).ToArray(),
                InterruptTaskSystems = interruptTaskSystems?.Select(system => system.FullName).ToArray(),
                TagStableTypeHashes = tasks.Select(task => StableTypeHash(task.Flag)).ToArray(),
            });
            return entity;
        }

        /// <summary>
        /// Returns the stable type hash that baking stores for a component type.
        /// </summary>
        public static ulong StableTypeHash(Type type) => TypeManager.GetTypeInfo(TypeManager.GetTypeIndex(type)).StableTypeHash;

        /// <summary>
        /// Adds the element to the entity's buffer of its type, creating the buffer first when the entity has none.
        /// </summary>
        public static void AddElement<T>(World world, Entity entity, T element) where T : struct, IBufferElementData
        {
            var entityManager = world.EntityManager;
            (entityManager.HasBuffer<T>(entity) ? entityManager.GetBuffer<T>(entity) : entityManager.AddBuffer<T>(entity)).Add(element);
        }
    }
}
