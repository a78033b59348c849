namespace Opsive.BehaviorDesigner.Runtime
{
    using System.Collections.Generic;
    using Opsive.BehaviorDesigner.Runtime.Components;
    using Opsive.BehaviorDesigner.Runtime.Tasks;
    using Opsive.BehaviorDesigner.Runtime.Utility;
    using Opsive.GraphDesigner.Runtime.Variables;
    using Unity.Entities;
    using UnityEngine;

    /// <summary>
    /// The authoring component of a behavior tree: the entity that the tree runs on, its task objects and its shared variables.
    /// </summary>
    public class BehaviorTree : MonoBehaviour
    {
        private static readonly Dictionary<Entity, BehaviorTree> s_BehaviorTreeByEntity = new Dictionary<Entity, BehaviorTree>();

        /// <summary>The world of the tree's entity.</summary>
        public World World { get; set; }
        /// <summary>The entity that the tree runs on.</summary>
        public Entity Entity { get; set; }
        /// <summary>The task objects by task index; null where a task has none.</summary>
        public object[] TaskObjects { get; set; }
        /// <summary>The shared variables in the order of the entity's SharedVariableElement buffer.</summary>
        public SharedVariable[] SharedVariables { get; set; }

        /// <summary>
        /// Registers the tree for its entity and starts a baked tree whose start was deferred.
        /// </summary>
        private void OnEnable()
        {
            s_BehaviorTreeByEntity[Entity] = this;

            var entityManager = World.EntityManager;
            if (entityManager.HasComponent<DeferredBakedBehaviorTreeStart>(Entity)) {
                var deferredStart = entityManager.GetComponentData<DeferredBakedBehaviorTreeStart>(Entity);
                StartBranch(World, Entity, deferredStart.StartEventConnectedIndex, deferredStart.StartEvaluation);
                entityManager.RemoveComponent<DeferredBakedBehaviorTreeStart>(Entity);
            }
        }

        /// <summary>
        /// Unregisters the tree.
        /// </summary>
        private void OnDisable()
        {
            s_BehaviorTreeByEntity.Remove(Entity);
        }

        /// <summary>
        /// Returns the tree that runs on the entity.
        /// </summary>
        /// <param name="entity">The entity of the tree.</param>
        /// <returns>The tree that was enabled for the entity, or null.</returns>
        public static BehaviorTree GetBehaviorTree(Entity entity) => s_BehaviorTreeByEntity.TryGetValue(entity, out var behaviorTree) ? behaviorTree : null;

        /// <summary>
        /// Returns the task object at the task index if it can be reevaluated.
        /// </summary>
        /// <param name="index">The index of the task.</param>
        /// <returns>The task object, or null when it does not implement IConditionalReevaluation.</returns>
        public IConditionalReevaluation GetConditionalReevaluationTaskObject(int index) => TaskObjects[index] as IConditionalReevaluation;

        /// <summary>
        /// Starts the branch at the task: the task is queued, its branch moves to it and its systems see it and its descendants.
        /// </summary>
        /// <param name="world">The world of the entity.</param>
        /// <param name="entity">The entity of the tree.</param>
        /// <param name="startIndex">The index of the task that starts, or InvalidIndex when none is connected.</param>
        /// <param name="startEvaluation">Should the tree be evaluated?</param>
        public static void StartBranch(World world, Entity entity, ushort startIndex, bool startEvaluation)
        {
            if (startIndex == BehaviorTreeUtility.InvalidIndex) {
                return;
            }

            var entityManager = world.EntityManager;
            var taskComponents = entityManager.GetBuffer<TaskComponent>(entity);
            var taskComponent = taskComponents[startIndex];
            taskComponent.Status = TaskStatus.Queued;
            taskComponents[startIndex] = taskComponent;

            var branchComponents = entityManager.GetBuffer<BranchComponent>(entity);
            var branchComponent = branchComponents[taskComponent.BranchIndex];
            branchComponent.ActiveIndex = branchComponent.NextIndex = startIndex;
            branchComponent.CanExecute = true;
            branchComponents[taskComponent.BranchIndex] = branchComponent;

            // The task systems only see the trees whose flags are enabled.
            for (int i = startIndex; i <= taskComponent.ChildUpperIndex; ++i) {
                entityManager.SetComponentEnabled(entity, taskComponents[i].FlagComponentType, true);
            }
            if (startEvaluation) {
                entityManager.SetComponentEnabled<EvaluateFlag>(entity, true);
            }
        }
    }
}
