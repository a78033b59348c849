/*
 * Runs conditional reevaluation for managed Task Objects on entities flagged for both Task Object
 * reevaluation and evaluation. For each entity it finds the managed behavior tree, syncs shared
 * variables to the managed side, asks each reevaluating Task Object for a new status and stores
 * any change in the task buffer. Entities touched by syncing are written back to ECS once, after
 * every entity is processed.
 */
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Tasks;
using Unity.Collections;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Systems
{
    /// <summary>
    /// Calls OnReevaluateUpdate on Task Objects that implement IConditionalReevaluation.
    /// </summary>
    [global::Unity.Entities.DisableAutoCreationAttribute]
    public partial struct TaskObjectReevaluateSystem : ISystem
    {
        private void OnUpdate(ref SystemState state)
        {
            // Shared across all entities in this update so the sync utility can track handled and
            // changed entities; both are disposed when OnUpdate returns.
            using var visitedEntities = new NativeHashSet<Entity>(8, Allocator.Temp);
            using var touchedEntities = new NativeList<Entity>(8, Allocator.Temp);

            foreach (var (tasks, taskObjects, entity) in SystemAPI.Query<DynamicBuffer<TaskComponent>, DynamicBuffer<TaskObjectComponent>>()
                .WithAll<TaskObjectReevaluateFlag, EvaluateFlag>().WithEntityAccess())
            {
                var behaviorTree = BehaviorTree.GetBehaviorTree(entity);
                // Without a managed tree there are no Task Objects to call.
                if (behaviorTree == null)
                {
                    continue;
                }

                // Ensure TaskObject SharedVariable values are synced before reevaluation.
                TaskObjectSharedVariableSyncUtility.SyncToManagedIfNeeded(state.World, entity, behaviorTree, visitedEntities, touchedEntities);

                for (int i = 0; i < taskObjects.Length; ++i)
                {
                    var taskObject = taskObjects[i];
                    // A Task Object finds its task by index into the task buffer.
                    var task = tasks[taskObject.Index];
                    if (!task.Reevaluate)
                    {
                        continue;
                    }

                    // Only call if the Task Object implements IConditionalReevaluation.
                    var reevaluation = behaviorTree.GetConditionalReevaluationTaskObject(taskObject.Index);
                    if (reevaluation == null)
                    {
                        continue;
                    }

                    var status = reevaluation.OnReevaluateUpdate();
                    // The buffer indexer returns a copy, so a changed status is stored back, and
                    // only when it differs.
                    if (status != task.Status)
                    {
                        task.Status = status;
                        tasks[task.Index] = task;
                    }
                }
            }

            // Sync modified entities back to ECS at the end of the system.
            TaskObjectSharedVariableSyncUtility.SyncTouchedEntitiesToECS(state.World, touchedEntities);
        }
    }
}
