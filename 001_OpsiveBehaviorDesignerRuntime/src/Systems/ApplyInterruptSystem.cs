using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Groups;
using Opsive.BehaviorDesigner.Runtime.Tasks;
using Opsive.BehaviorDesigner.Runtime.Utility;
using Unity.Burst;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Systems
{
    /// <summary>
    /// Carries out the interrupts of the branches: the active tasks beside the interrupting task are stopped and the
    /// interrupting task runs.
    /// </summary>
    [UpdateInGroup(typeof(InterruptSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct ApplyInterruptSystem : ISystem
    {
        /// <summary>
        /// Update the system.
        /// </summary>
        /// <param name="state">Reference to the current state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            foreach (var (branchComponents, taskComponents) in SystemAPI.Query<DynamicBuffer<BranchComponent>, DynamicBuffer<TaskComponent>>().WithAll<InterruptFlag>()) {
                for (int i = 0; i < branchComponents.Length; ++i) {
                    var branchComponent = branchComponents[i];
                    if (branchComponent.InterruptType == InterruptType.None) {
                        continue;
                    }

                    // Stop the queued or running tasks under the target's parent, outside of the target's own subtree.
                    var targetComponent = taskComponents[branchComponent.InterruptIndex];
                    if (targetComponent.ParentIndex != BehaviorTreeUtility.InvalidIndex) {
                        var parentComponent = taskComponents[targetComponent.ParentIndex];
                        for (int j = parentComponent.Index + 1; j <= parentComponent.ChildUpperIndex; ++j) {
                            var taskComponent = taskComponents[j];
                            if (j >= targetComponent.Index && j <= targetComponent.ChildUpperIndex ||
                                (taskComponent.Status != TaskStatus.Queued && taskComponent.Status != TaskStatus.Running)) {
                                continue;
                            }
                            taskComponent.Status = TaskStatus.Failure;
                            taskComponents[j] = taskComponent;
                        }
                    }

                    targetComponent.Status = TaskStatus.Running;
                    taskComponents[targetComponent.Index] = targetComponent;
                    branchComponent.NextIndex = targetComponent.Index;
                    branchComponents[i] = branchComponent;
                }
            }
        }
    }
}
