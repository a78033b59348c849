namespace BehaviorTreeExample
{
    using Opsive.BehaviorDesigner.Runtime.Components;
    using Opsive.BehaviorDesigner.Runtime.Tasks;
    using Unity.Burst;
    using Unity.Entities;

    /// <summary>
    /// A leaf task, written as a user writes one: it runs for a number of updates and then succeeds.
    /// </summary>
    public struct WaitComponent : IBufferElementData
    {
        public ushort Index;
        public int Duration;        // The number of updates that the task runs.
        public int ElapsedUpdates;
    }

    /// <summary>The tree has Wait tasks that run.</summary>
    public struct WaitFlag : IComponentData, IEnableableComponent { }

    /// <summary>
    /// Runs the Wait tasks.
    /// </summary>
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct WaitTaskSystem : ISystem
    {
        private EntityQuery m_Query;

        /// <summary>
        /// Builds the query used by the system.
        /// </summary>
        /// <param name="state">The current state of the system.</param>
        private void OnCreate(ref SystemState state)
        {
            m_Query = SystemAPI.QueryBuilder().WithAllRW<BranchComponent, TaskComponent>().WithAllRW<WaitComponent>().WithAll<WaitFlag, EvaluateFlag>().Build();
        }

        /// <summary>
        /// Schedules the wait job.
        /// </summary>
        /// <param name="state">The current state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            state.Dependency = new WaitJob().ScheduleParallel(m_Query, state.Dependency);
        }

        /// <summary>
        /// Counts the updates of each running Wait task and ends it with success after its duration.
        /// </summary>
        [BurstCompile]
        private partial struct WaitJob : IJobEntity
        {
            public void Execute(ref DynamicBuffer<BranchComponent> branchComponents, ref DynamicBuffer<TaskComponent> taskComponents, ref DynamicBuffer<WaitComponent> waitComponents)
            {
                for (int i = 0; i < waitComponents.Length; ++i) {
                    var waitComponent = waitComponents[i];
                    var taskComponent = taskComponents[waitComponent.Index];
                    var branchComponent = branchComponents[taskComponent.BranchIndex];
                    if ((taskComponent.Status != TaskStatus.Queued && taskComponent.Status != TaskStatus.Running) ||
                        branchComponent.InterruptType != InterruptType.None || !branchComponent.CanExecute) {
                        continue;
                    }

                    if (taskComponent.Status == TaskStatus.Queued) {
                        taskComponent.Status = TaskStatus.Running;
                        waitComponent.ElapsedUpdates = 0;
                    }
                    waitComponent.ElapsedUpdates++;
                    if (waitComponent.ElapsedUpdates >= waitComponent.Duration) {
                        taskComponent.Status = TaskStatus.Success;
                        branchComponent.NextIndex = taskComponent.ParentIndex;
                        branchComponents[taskComponent.BranchIndex] = branchComponent;
                    }
                    taskComponents[taskComponent.Index] = taskComponent;
                    waitComponents[i] = waitComponent;
                }
            }
        }
    }
}
