namespace Opsive.BehaviorDesigner.Runtime.Tasks.Composites
{
    using Opsive.BehaviorDesigner.Runtime.Components;
    using Opsive.GraphDesigner.Runtime.ECS;
    using Unity.Burst;
    using Unity.Entities;
    using Unity.Jobs;
    using Unity.Mathematics;

    /// <summary>
    /// The Sequence task will execute each child and return success only once all of the children have returned success. If any of the children fail then the Sequence
    /// will return failure immediately. If a child returns running then the Sequence will return running as well.
    /// </summary>
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct SequenceTaskSystem : ISystem
    {
        private EntityQuery m_Query;

        /// <summary>
        /// Called when the system is created.
        /// </summary>
        /// <param name="state">System state.</param>
        private void OnCreate(ref SystemState state)
        {
            // Only entities flagged for evaluation are processed.
            m_Query = SystemAPI.QueryBuilder().WithAllRW<BranchComponent, TaskComponent, SequenceComponent>().WithAll<SequenceFlag, EvaluateFlag>().Build();
        }

        /// <summary>
        /// Updates the system state.
        /// </summary>
        /// <param name="state">System state.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // Entities run in parallel, and each Execute call touches only its own entity's
            // buffers.
            state.Dependency = new SequenceJob().ScheduleParallel(m_Query, state.Dependency);
        }

        [BurstCompile]
        private partial struct SequenceJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(ref DynamicBuffer<BranchComponent> branchComponents, ref DynamicBuffer<TaskComponent> taskComponents, ref DynamicBuffer<SequenceComponent> sequenceComponents)
            {
                for (int i = 0; i < sequenceComponents.Length; ++i) {
                    var component = sequenceComponents[i];
                    var taskComponent = taskComponents[component.Index];
                    var status = taskComponent.Status;
                    if (status != TaskStatus.Queued && status != TaskStatus.Running) {
                        continue;
                    }

                    var branchComponent = branchComponents[taskComponent.BranchIndex];
                    // Interrupted or paused branches are left untouched until they can run again.
                    if (branchComponent.InterruptType != InterruptType.None || !branchComponent.CanExecute) {
                        continue;
                    }

                    if (status == TaskStatus.Queued) {
                        // Place the parent into a running state.
                        taskComponent.Status = TaskStatus.Running;
                        // Buffer elements are value copies, so every change must be written back.
                        taskComponents[taskComponent.Index] = taskComponent;

                        // Start the first task.
                        component.ActiveChildIndex = (ushort)(taskComponent.Index + 1);
                        sequenceComponents[i] = component;
                        branchComponent.NextIndex = component.ActiveChildIndex;
                        branchComponents[taskComponent.BranchIndex] = branchComponent;

                        // Queue the task.
                        var childComponent = taskComponents[branchComponent.NextIndex];
                        // Skip the write when the child is already queued.
                        if (childComponent.Status != TaskStatus.Queued) {
                            childComponent.Status = TaskStatus.Queued;
                            taskComponents[branchComponent.NextIndex] = childComponent;
                        }
                    }

                    // Read after the queued block on purpose, so a just-started sequence sees its
                    // first child as Queued and waits instead of finishing in the same pass.
                    var activeChild = taskComponents[component.ActiveChildIndex];
                    // A child that is neither queued nor running has finished. Inactive is
                    // reported as Success, so an inactive last child completes the sequence
                    // successfully.
                    if (activeChild.Status != TaskStatus.Queued && activeChild.Status != TaskStatus.Running) {
                        // Return immediately if a child task fails or all of the children are complete.
                        if (activeChild.SiblingIndex == ushort.MaxValue || activeChild.Status == TaskStatus.Failure) {
                            // The parent is complete.
                            taskComponent.Status = activeChild.Status != TaskStatus.Inactive ? activeChild.Status : TaskStatus.Success;
                            // Reset to the first child so the sequence starts over when queued
                            // again. For example, a sequence at index 5 restarts from child 6.
                            component.ActiveChildIndex = (ushort)(component.Index + 1);
                            taskComponents[component.Index] = taskComponent;

                            // The parent should be evaluated again.
                            branchComponent.NextIndex = taskComponent.ParentIndex;
                            branchComponents[taskComponent.BranchIndex] = branchComponent;

                        } else {
                            // Queue another task.
                            var childComponent = taskComponents[activeChild.SiblingIndex];
                            if (childComponent.Status != TaskStatus.Queued) {
                                childComponent.Status = TaskStatus.Queued;
                                taskComponents[activeChild.SiblingIndex] = childComponent;
                            }
                            // Move on to the next sibling. A SiblingIndex of ushort.MaxValue marks
                            // the last child, which the check above handles.
                            component.ActiveChildIndex = activeChild.SiblingIndex;
                            branchComponent.NextIndex = component.ActiveChildIndex;
                            branchComponents[taskComponent.BranchIndex] = branchComponent;
                        }
                        sequenceComponents[i] = component;
                    }
                }
            }
        }
    }
}
