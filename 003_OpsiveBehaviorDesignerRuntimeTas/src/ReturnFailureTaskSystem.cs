using Opsive.BehaviorDesigner.Runtime.Components;
using Unity.Burst;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Decorators
{
    /// <summary>
    /// A job which will service the return failure task entity.
    /// </summary>
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct ReturnFailureTaskSystem : ISystem
    {
        private EntityQuery m_Query;

        /// <summary>
        /// Builds the query used by the system.
        /// </summary>
        /// <param name="state">The current state of the system.</param>
        private void OnCreate(ref SystemState state)
        {
            m_Query = SystemAPI.QueryBuilder().WithAllRW<BranchComponent, TaskComponent>().WithAllRW<ReturnFailureComponent>()
                .WithAll<ReturnFailureFlag, EvaluateFlag>().Build();
        }

        /// <summary>
        /// Schedules the return failure job.
        /// </summary>
        /// <param name="state">The current state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            state.Dependency = new ReturnFailureJob().ScheduleParallel(m_Query, state.Dependency);
        }

        /// <summary>
        /// The return failure task system job.
        /// </summary>
        [BurstCompile]
        private partial struct ReturnFailureJob : IJobEntity
        {
            // Execute the job.
            [BurstCompile]
            public void Execute(ref DynamicBuffer<BranchComponent> branchComponents, ref DynamicBuffer<TaskComponent> taskComponents, ref DynamicBuffer<ReturnFailureComponent> returnFailureComponents)
            {
                for (int i = 0; i < returnFailureComponents.Length; ++i) {
                    var taskComponent = taskComponents[returnFailureComponents[i].Index];
                    if (taskComponent.Status != TaskStatus.Queued && taskComponent.Status != TaskStatus.Running) {
                        continue;
                    }
                    var branchComponent = branchComponents[taskComponent.BranchIndex];
                    if (branchComponent.InterruptType != InterruptType.None || !branchComponent.CanExecute) {
                        continue;
                    }

                    // The single child sits directly after the decorator.
                    var childIndex = (ushort)(taskComponent.Index + 1);
                    var childComponent = taskComponents[childIndex];
                    if (taskComponent.Status == TaskStatus.Queued) {
                        taskComponent.Status = TaskStatus.Running;
                        taskComponents[taskComponent.Index] = taskComponent;
                        childComponent.Status = TaskStatus.Queued;
                        taskComponents[childIndex] = childComponent;
                        branchComponent.NextIndex = childIndex;
                        branchComponents[taskComponent.BranchIndex] = branchComponent;
                        continue;
                    }

                    // Wait while the child runs.
                    if (childComponent.Status == TaskStatus.Queued || childComponent.Status == TaskStatus.Running) {
                        continue;
                    }

                    // The child has ended: the task fails whatever the child returned, and the parent is evaluated again.
                    taskComponent.Status = TaskStatus.Failure;
                    taskComponents[taskComponent.Index] = taskComponent;
                    branchComponent.NextIndex = taskComponent.ParentIndex;
                    branchComponents[taskComponent.BranchIndex] = branchComponent;
                }
            }
        }
    }
}
