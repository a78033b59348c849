using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Groups;
using Opsive.BehaviorDesigner.Runtime.Tasks;
using Unity.Burst;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Systems
{
    /// <summary>
    /// Runs last in the behavior tree group: each branch's active task becomes its next task, and a tree with no queued or
    /// running task is no longer evaluated.
    /// </summary>
    [DisableAutoCreation]
    [UpdateInGroup(typeof(BehaviorTreeSystemGroup), OrderLast = true)]
    [BurstCompile]
    public partial struct EvaluationCleanupSystem : ISystem
    {
        /// <summary>
        /// Update the system.
        /// </summary>
        /// <param name="state">Reference to the current state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            foreach (var (branchComponents, taskComponents, entity) in SystemAPI.Query<DynamicBuffer<BranchComponent>, DynamicBuffer<TaskComponent>>()
                         .WithAll<EvaluateFlag>().WithEntityAccess()) {
                for (int i = 0; i < branchComponents.Length; ++i) {
                    var branchComponent = branchComponents[i];
                    branchComponent.ActiveIndex = branchComponent.NextIndex;
                    branchComponents[i] = branchComponent;
                }

                var active = false;
                for (int i = 0; i < taskComponents.Length && !active; ++i) {
                    active = taskComponents[i].Status == TaskStatus.Queued || taskComponents[i].Status == TaskStatus.Running;
                }
                if (!active) {
                    state.EntityManager.SetComponentEnabled<EvaluateFlag>(entity, false);
                }
            }
        }
    }
}
