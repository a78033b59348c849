/*
 * Runs the parallel selector composite for behavior tree entities. On each update, a job walks
 * every parallel selector on each matching entity. When a selector is first queued, the job starts
 * all of its direct children together, then checks their statuses. The first succeeded child found
 * makes the selector succeed, and every still-active task under it is forced to Failure, with the
 * entity's InterruptedFlag enabled. If no child succeeded and none is active, the selector fails.
 * Control is passed between tasks by setting BranchComponent NextIndex values, and the flag change
 * is deferred through an end-of-simulation command buffer.
 */
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.GraphDesigner.Runtime.ECS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Composites
{
    /// <summary>
    /// The Parallel Selector Task execute all child tasks in parallel, will return success as soon as one child succeeds,
    /// will fail when all children fails.
    /// </summary>
    [DisableAutoCreation, BurstCompile]
    public partial struct ParallelSelectorTaskSystem : ISystem
    {
        /// <summary>
        /// Matches entities holding all three buffers writable plus both ParallelSelectorFlag and
        /// EvaluateFlag; only those entities are handed to the job.
        /// </summary>
        private EntityQuery m_Query;

        /// <summary>
        /// Called when this system is created.
        /// </summary>
        /// <param name="state">The system.</param>
        private void OnCreate(ref SystemState state) { m_Query = SystemAPI.QueryBuilder().WithAllRW<BranchComponent>().WithAllRW<TaskComponent>().WithAllRW<ParallelSelectorComponent>().WithAll<ParallelSelectorFlag, EvaluateFlag>().Build(); }

        /// <summary>
        /// Called every update to run the system logic.
        /// </summary>
        /// <param name="state">The system.</param>
        [BurstCompile] private void OnUpdate(ref SystemState state)
        {
            // The buffer is played back by the end-of-simulation system, so the InterruptedFlag
            // change made by the job appears only after that playback, not during this job.
            var ecb                      = SystemAPI.GetSingleton<EndSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);
            // Chaining onto state.Dependency orders the job after earlier work on these components
            // and lets later systems wait on it.
            state.Dependency = new ParallelSelectorJob() { EntityCommandBuffer = ecb.AsParallelWriter() }.ScheduleParallel(m_Query, state.Dependency);
        }

        /// <summary>
        /// Only gets scheduled if the entity has a Branch, Task & ParallelSelectorComponent buffer array.
        /// </summary>
        [BurstCompile, WithAll(typeof(ParallelSelectorFlag))] private partial struct ParallelSelectorJob : IJobEntity
        {
            /// <summary>
            /// A parallel writer is needed because entities are processed across worker threads;
            /// each command is keyed by the entity's query index.
            /// </summary>
            [Tooltip("CommandBuffer which sets the component data.")]
            public EntityCommandBuffer.ParallelWriter EntityCommandBuffer;

            /// <summary>
            /// Executes the task.
            /// </summary>
            /// <param name="entity">The current entity being iterated on.</param>
            /// <param name="entityIndex">Index of the query in the chunk.</param>
            /// <param name="branchComponents">The branch components.</param>
            /// <param name="taskComponents">The task components.</param>
            /// <param name="parallelSelectorComponents">The Parallel Selector components.</param>
            [BurstCompile] public void Execute(Entity entity, [EntityIndexInQuery] int entityIndex, ref DynamicBuffer<BranchComponent> branchComponents, ref DynamicBuffer<TaskComponent> taskComponents, ref DynamicBuffer<ParallelSelectorComponent> parallelSelectorComponents)
            {
                // ushort.MaxValue marks an absent index: the end of a sibling chain, or a branch
                // with no next or active task.
                const ushort noIndex   = ushort.MaxValue;
                // An entity can hold several parallel selectors; each entry's Index points at the
                // selector's own task in taskComponents.
                var          taskLength        = parallelSelectorComponents.Length;
                for (var i = 0; i < taskLength; i++)
                {
                    var parallelSelectorComponent = parallelSelectorComponents[i];
                    var taskComponent                  = taskComponents[parallelSelectorComponent.Index];
                    var status                         = taskComponent.Status;
                    // Only active selectors are processed; finished ones keep their Success or
                    // Failure.
                    if(status != TaskStatus.Queued && status != TaskStatus.Running)
                        continue;
                    var branchComponent                = branchComponents[taskComponent.BranchIndex];
                    // An interrupted branch, or one that may not execute, leaves the selector
                    // untouched this update.
                    if(branchComponent.InterruptType != InterruptType.None || !branchComponent.CanExecute)
                        continue;
                    // On the first update after queueing, the selector becomes Running and every
                    // direct child is queued at once, which is what makes the children run in
                    // parallel.
                    if(status == TaskStatus.Queued)
                    {
                        taskComponent.Status                    = TaskStatus.Running;
                        taskComponents[taskComponent.Index] = taskComponent;
                        // The first child sits directly after the parent in the task array; later
                        // children are reached through SiblingIndex until noIndex.
                        var childIndex             = (ushort)(parallelSelectorComponent.Index + 1);
                        while (childIndex != noIndex)
                        {
                            var childTaskComponent = taskComponents[childIndex];
                            if (childTaskComponent.Status != TaskStatus.Queued)
                            {
                                childTaskComponent.Status = TaskStatus.Queued;
                                taskComponents[childIndex]     = childTaskComponent;
                            }
                            // Prepare branch so executing it does execute this task.
                            var childBranch          = branchComponents[childTaskComponent.BranchIndex];
                            // Pointing each child's branch at the child makes that branch run it
                            // next; the write is skipped when the value already matches.
                            if (childBranch.NextIndex != childTaskComponent.Index)
                            {
                                childBranch.NextIndex = childTaskComponent.Index;
                                branchComponents[childTaskComponent.BranchIndex] = childBranch;
                            }
                            childIndex = childTaskComponent.SiblingIndex;
                        }
                    }

                    // Process children.
                    {
                        // loop records that some child succeeded, running that some child is still
                        // Queued or Running.
                        var loop                                       = false;
                        var running                                    = false;
                        var childIndex                                 = (ushort)(parallelSelectorComponent.Index + 1);
                        while (childIndex != noIndex)
                        {
                            var childTaskComponent = taskComponents[childIndex];
                            if (childTaskComponent.Status == TaskStatus.Queued || childTaskComponent.Status == TaskStatus.Running)
                            {
                                running = true;
                            }
                            else if (childTaskComponent.Status == TaskStatus.Failure)
                            {
                                var childBranch = branchComponents[childTaskComponent.BranchIndex];
                                // A failed child whose branch still has an active task and a
                                // pending next task has that next task cleared, so the branch
                                // stops.
                                if (childBranch.ActiveIndex != noIndex && childBranch.NextIndex != noIndex)
                                {
                                    childBranch.NextIndex          = noIndex;
                                    branchComponents[childTaskComponent.BranchIndex] = childBranch;
                                }
                            }
                            else if (childTaskComponent.Status == TaskStatus.Success)
                            {
                                // One success is enough, so the scan breaks here and siblings
                                // after this child are not inspected; the child's branch NextIndex
                                // is cleared first if set.
                                loop = true;
                                var childBranch              = branchComponents[childTaskComponent.BranchIndex];
                                if (childBranch.NextIndex == noIndex)
                                    break;
                                childBranch.NextIndex = noIndex;
                                branchComponents[childTaskComponent.BranchIndex] = childBranch;
                                break;
                            }
                            childIndex = childTaskComponent.SiblingIndex;
                        }

                        // With no success, any child still active keeps the selector Running and
                        // skips cleanup; otherwise every child ended without success and the
                        // selector fails.
                        if (loop)
                        {
                            // The subtree occupies the contiguous range Index + 1 to
                            // ChildUpperIndex, grandchildren included; for example Index 3 with
                            // ChildUpperIndex 7 visits 4 to 7, while an upper index not above
                            // Index gives an empty range.
                            var lastChildIndex = taskComponent.ChildUpperIndex > taskComponent.Index ? taskComponent.ChildUpperIndex : taskComponent.Index;
                            var flagged        = false;
                            for (var child = (ushort)(taskComponent.Index + 1); child <= lastChildIndex; child += 1)
                            {
                                var childTaskComponent = taskComponents[child];
                                if (childTaskComponent.Status != TaskStatus.Queued && childTaskComponent.Status != TaskStatus.Running)
                                    continue;
                                childTaskComponent.Status              = TaskStatus.Failure;
                                taskComponents[child]          = childTaskComponent;
                                // This reuses the selector's branch variable; the cleanup step
                                // reloads the selector's own branch before relying on it.
                                branchComponent                        = branchComponents[childTaskComponent.BranchIndex];
                                // The flag is requested at most once per selector per update,
                                // however many tasks are stopped.
                                if (!flagged)
                                {
                                    EntityCommandBuffer.SetComponentEnabled<InterruptedFlag>(entityIndex, entity, true);
                                    flagged = true;
                                }
                                // Only a branch whose active task is this child and that still has
                                // a next task gets that next task cleared.
                                if (branchComponent.ActiveIndex != childTaskComponent.Index || branchComponent.NextIndex == noIndex)
                                    continue;
                                branchComponent.NextIndex          = noIndex;
                                branchComponents[childTaskComponent.BranchIndex] = branchComponent;
                            }
                        }
                        else if(running)
                            continue;

                        // Cleanup.
                        {
                            // Success only when a child succeeded; reaching here without one means
                            // every inspected child ended in Failure.
                            taskComponent.Status                    = loop ? TaskStatus.Success : TaskStatus.Failure;
                            taskComponents[taskComponent.Index] = taskComponent;
                            branchComponent                         = branchComponents[taskComponent.BranchIndex];
                            // Setting NextIndex to the parent hands control back up the tree on
                            // the selector's branch; the write is skipped if it already points
                            // there.
                            if (branchComponent.NextIndex == taskComponent.ParentIndex)
                                continue;
                            branchComponent.NextIndex                        = taskComponent.ParentIndex;
                            branchComponents[taskComponent.BranchIndex] = branchComponent;
                        }
                    }
                }
            }
        }
    }
}
