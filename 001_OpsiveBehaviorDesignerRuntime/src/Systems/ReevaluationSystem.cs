using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Tasks;
using Unity.Burst;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Systems
{
    /// <summary>
    /// Reevaluates the tasks that have ended while their parent runs: a change of their status interrupts their branch.
    /// </summary>
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct ReevaluationSystem : ISystem
    {
        /// <summary>
        /// Update the system.
        /// </summary>
        /// <param name="state">Reference to the current state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            foreach (var (reevaluateTaskComponents, taskComponents, branchComponents, entity) in SystemAPI.Query<DynamicBuffer<ReevaluateTaskComponent>,
                         DynamicBuffer<TaskComponent>, DynamicBuffer<BranchComponent>>().WithAll<EvaluateFlag>().WithEntityAccess()) {
                // A task that was reevaluated and whose status has changed since the last update interrupts its branch.
                for (int i = 0; i < reevaluateTaskComponents.Length; ++i) {
                    var reevaluateTaskComponent = reevaluateTaskComponents[i];
                    var taskComponent = taskComponents[reevaluateTaskComponent.Index];
                    if (taskComponent.Reevaluate && taskComponent.Status != reevaluateTaskComponent.OriginalStatus) {
                        var branchComponent = branchComponents[taskComponent.BranchIndex];
                        branchComponent.InterruptType = InterruptType.Conditional;
                        branchComponent.InterruptIndex = taskComponent.Index;
                        branchComponents[taskComponent.BranchIndex] = branchComponent;
                        state.EntityManager.SetComponentEnabled<InterruptFlag>(entity, true);
                    }
                    state.EntityManager.SetComponentEnabled(entity, reevaluateTaskComponent.ReevaluateFlagComponentType, false);
                }

                // The tasks that have ended while their parent runs are reevaluated, and their status is kept to be compared.
                for (int i = 0; i < reevaluateTaskComponents.Length; ++i) {
                    var reevaluateTaskComponent = reevaluateTaskComponents[i];
                    var taskComponent = taskComponents[reevaluateTaskComponent.Index];
                    taskComponent.Reevaluate = (taskComponent.Status == TaskStatus.Success || taskComponent.Status == TaskStatus.Failure) &&
                                               taskComponents[taskComponent.ParentIndex].Status == TaskStatus.Running;
                    taskComponents[taskComponent.Index] = taskComponent;
                    reevaluateTaskComponent.OriginalStatus = taskComponent.Status;
                    reevaluateTaskComponents[i] = reevaluateTaskComponent;
                    if (taskComponent.Reevaluate) {
                        // The reevaluate task systems only see the trees whose flags are enabled.
                        state.EntityManager.SetComponentEnabled(entity, reevaluateTaskComponent.ReevaluateFlagComponentType, true);
                    }
                }
            }
        }
    }
}
