/*
 * Runs repeater decorators as a Burst-compiled ECS job that is scheduled in parallel over every
 * entity matching the query. Each repeater, the task directly after it and their branches pass
 * control through task Status values and branch NextIndex fields. A queued repeater becomes
 * Running, resets its count and queues its child on the parent branch. On later updates, once the
 * child has finished, the job either re-queues the child and raises the count, or copies the
 * child's result onto the repeater and points the branch back at the repeater's parent.
 */
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Systems;
using Opsive.BehaviorDesigner.Runtime.Tasks.Composites;
using Opsive.GraphDesigner.Runtime;
using Opsive.GraphDesigner.Runtime.ECS.Jobs;
using Opsive.GraphDesigner.Runtime.Variables;
using Opsive.Shared.Utility;
using Unity.Burst;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Decorators
{
    /// <summary>
    /// A job which will service the repeater task entity.
    /// </summary>
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct RepeaterTaskSystem : ISystem
    {
        /// <summary>
        /// Built once in OnCreate and reused by every OnUpdate to select the entities the job runs
        /// on.
        /// </summary>
        private EntityQuery m_Query;

        /// <summary>
        /// Builds the query used by the system.
        /// </summary>
        /// <param name="state">The current state of the system.</param>
        private void OnCreate(ref SystemState state)
        {
            // The branch, task and repeater buffers are read-write because the job writes them
            // back; shared variables are only read, and entities need both the repeater and
            // evaluate flags.
            m_Query = SystemAPI.QueryBuilder().WithAllRW<BranchComponent, TaskComponent>().WithAllRW<RepeaterComponent>()
                .WithAll<RepeaterFlag, EvaluateFlag, SharedVariableElement>().Build();
        }

        /// <summary>
        /// Schedules the repeater job.
        /// </summary>
        /// <param name="state">The current state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // Chaining onto state.Dependency makes the job wait for earlier scheduled work on
            // these components, and later systems then wait for it.
            state.Dependency = new RepeaterJob().ScheduleParallel(m_Query, state.Dependency);
        }

        /// <summary>
        /// The repeater task system job.
        /// </summary>
        [BurstCompile]
        private partial struct RepeaterJob : IJobEntity
        {
            // Execute the job.
            [BurstCompile]
            public void Execute(ref DynamicBuffer<BranchComponent> branchComponents, ref DynamicBuffer<TaskComponent> taskComponents, ref DynamicBuffer<RepeaterComponent> repeaterComponents,
                DynamicBuffer<SharedVariableElement> sharedVariables)
            {
                // One entity can hold several repeaters, and each buffer element is handled on its
                // own in the same pass.
                for (int i = 0; i < repeaterComponents.Length; ++i) {
                    // Populate the local variables.
                    var repeaterComponent = repeaterComponents[i];
                    // The settings are read from shared variables on every pass, so a change takes
                    // effect at the next check.
                    bool repeatForever = sharedVariables.Get<bool>(repeaterComponent.RepeatForeverVariableIndex);
                    int repeatCount = sharedVariables.Get<int>(repeaterComponent.RepeatCountVariableIndex);
                    bool endOnFailure = sharedVariables.Get<bool>(repeaterComponent.EndOnFailureVariableIndex);

                    // Tick the repeater task if the child isn't running.
                    var repeaterTask = taskComponents[repeaterComponent.Index];
                    // Only Queued and Running repeaters are driven; finished or inactive ones are
                    // left as they are.
                    var taskStatus = repeaterTask.Status;
                    // If the task is already running then it needs to be evaluated in the child branch.
                    if (taskStatus != TaskStatus.Running && taskStatus != TaskStatus.Queued) {
                        continue;
                    }
                    var parentBranch = branchComponents[repeaterTask.BranchIndex];
                    // When the branch cannot execute or is being interrupted, this repeater is
                    // left unchanged for this pass.
                    if (!parentBranch.CanExecute || parentBranch.InterruptType != InterruptType.None) {
                        continue;
                    }

                    // The child is taken to be the task stored directly after the repeater.
                    ushort childIndex = (ushort)(repeaterTask.Index + 1);
                    if (taskStatus == TaskStatus.Queued) {
                        repeaterTask.Status = TaskStatus.Running;
                        taskComponents[repeaterTask.Index] = repeaterTask;

                        // The count is 1 because the run being started is the first; with
                        // repeatCount 3 the checks later see counts 1 and 2 and re-queue, then
                        // count 3 ends the repeat after three child runs.
                        if (repeaterComponent.CurrentCount != 1) {
                            repeaterComponent.CurrentCount = 1;
                            repeaterComponents[i] = repeaterComponent;
                        }

                        if (parentBranch.NextIndex != childIndex) {
                            parentBranch.NextIndex = childIndex;
                            branchComponents[repeaterTask.BranchIndex] = parentBranch;
                        }

                        var childComponent = taskComponents[childIndex];
                        if (childComponent.Status != TaskStatus.Queued) {
                            childComponent.Status = TaskStatus.Queued;
                            taskComponents[childIndex] = childComponent;
                        }
                        continue;
                    }

                    // Update the conditional child.
                    var conditionalComponent = taskComponents[childIndex];
                    // A child that is still queued or running gets another pass before any
                    // decision is made.
                    if (conditionalComponent.Status == TaskStatus.Queued || conditionalComponent.Status == TaskStatus.Running) {
                        continue;
                    }

                    // This is the child's own branch, which is the branch redirected below and
                    // which can differ from the repeater's branch.
                    var conditionalParentBranch = branchComponents[conditionalComponent.BranchIndex];
                    // The child may run again when repeatForever is set or fewer runs than
                    // repeatCount have started; a failure only restarts it when endOnFailure is
                    // off.
                    if (repeatForever || repeaterComponent.CurrentCount < repeatCount) {
                        if (conditionalComponent.Status == TaskStatus.Success ||
                            (!endOnFailure && conditionalComponent.Status == TaskStatus.Failure)) {
                            if (conditionalComponent.Status != TaskStatus.Queued) {
                                conditionalComponent.Status = TaskStatus.Queued;
                                taskComponents[conditionalComponent.Index] = conditionalComponent;
                            }

                            // Counts the run that was just queued, so the limit check on the next
                            // finish includes it.
                            repeaterComponent.CurrentCount++;
                            repeaterComponents[i] = repeaterComponent;

                            if (conditionalParentBranch.NextIndex != conditionalComponent.Index) {
                                conditionalParentBranch.NextIndex = conditionalComponent.Index;
                                branchComponents[conditionalComponent.BranchIndex] = conditionalParentBranch;
                            }
                            continue;
                        }
                    }

                    // The repeat count equals the limit or the conditional child has failed. The repeater task has finished.
                    TaskStatus status;
                    // A child that ended as Inactive is reported as a success for the repeater.
                    if (conditionalComponent.Status == TaskStatus.Inactive) {
                        status = TaskStatus.Success;
                    } else {
                        // Success at the limit, or Failure with endOnFailure on, becomes the
                        // repeater's own result.
                        status = conditionalComponent.Status;
                    }
                    if (repeaterTask.Status != status) {
                        repeaterTask.Status = status;
                        taskComponents[repeaterTask.Index] = repeaterTask;
                    }

                    // Returns execution to the repeater's parent so that it can react to the
                    // repeater's new status.
                    if (conditionalParentBranch.NextIndex != repeaterTask.ParentIndex) {
                        conditionalParentBranch.NextIndex = repeaterTask.ParentIndex;
                        branchComponents[conditionalComponent.BranchIndex] = conditionalParentBranch;
                    }
                }
            }
        }
    }
}
