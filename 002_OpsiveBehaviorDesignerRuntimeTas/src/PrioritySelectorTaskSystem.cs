/*
 * Runs the priority selector composite for behavior tree entities. When a selector is first queued
 * it orders its immediate children by descending priority value and queues the highest one. On
 * later updates it either finishes or moves on to the next child in that order. Two jobs run in a
 * chain each update: one for entities that carry priority values, and one that fails queued
 * selectors on entities without them. Each selector caches its child list in a persistent blob
 * asset, which OnDestroy disposes, and keeps its sorted child task indices in a slice of the
 * entity's sorted-order buffer.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Utility;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Composites
{
    /// <summary>
    /// Executes the Task when it is evaluated.
    /// </summary>
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct PrioritySelectorTaskSystem : ISystem
    {
        /// <summary>
        /// The two queries split evaluated selector entities by whether they have a
        /// PriorityValueComponent buffer, so each entity is handled by exactly one of the two jobs.
        /// </summary>
        private EntityQuery m_WithValuesQuery;
        private EntityQuery m_WithoutValuesQuery;

        /// <summary>
        /// Called after the system has been created.
        /// </summary>
        /// <param name="state">The state of the system.</param>
        private void OnCreate(ref SystemState state)
        {
            // Matches entities that hold every buffer the sorting path reads or writes, including
            // the sorted-order buffer that stores each selector's ordered child slice.
            m_WithValuesQuery = SystemAPI.QueryBuilder().WithAllRW<BranchComponent>().WithAllRW<TaskComponent>().WithAllRW<PrioritySelectorComponent>().WithAllRW<PrioritySelectorSortedOrderComponent>().WithAllRW<PriorityValueComponent>().WithAll<PrioritySelectorFlag, EvaluateFlag>().Build();
            // Matches the same flagged entities but excludes any with priority values; their
            // selectors can only be failed, never sorted.
            m_WithoutValuesQuery = SystemAPI.QueryBuilder().WithAllRW<PrioritySelectorComponent>().WithAllRW<TaskComponent>().WithAllRW<BranchComponent>().WithAll<PrioritySelectorFlag, EvaluateFlag>().WithNone<PriorityValueComponent>().Build();
        }

        /// <summary>
        /// Updates the system.
        /// </summary>
        /// <param name="state">The state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // The second job is chained on the first job's handle. Both jobs write the task and
            // branch buffers, so they must not run at the same time.
            state.Dependency = new PrioritySelectorWithValuesJob().ScheduleParallel(m_WithValuesQuery, state.Dependency);
            state.Dependency = new PrioritySelectorWithoutValuesJob().ScheduleParallel(m_WithoutValuesQuery, state.Dependency);
        }

        /// <summary>
        /// The system is destroyed.
        /// </summary>
        /// <param name="state">The state of the system.</param>
        private void OnDestroy(ref SystemState state)
        {
            // Each selector's blob was allocated with Allocator.Persistent inside the job, so it
            // is released here. The IsCreated check skips selectors that never ran.
            foreach (var prioritySelectorComponent in SystemAPI.Query<DynamicBuffer<PrioritySelectorComponent>>()) {
                for (int i = 0; i < prioritySelectorComponent.Length; ++i)
                {
                    var component = prioritySelectorComponent[i];
                    if (component.PriorityItems.IsCreated) {
                        component.PriorityItems.Dispose();
                    }
                }
            }
        }

        [BurstCompile]
        private partial struct PrioritySelectorWithValuesJob : IJobEntity
        {         
            /// <summary>
            /// Walks every priority selector stored on the entity and advances only those whose
            /// task is Running or Queued on a branch that is not being interrupted and can execute.
            /// </summary>
            [BurstCompile]
            private void Execute(ref DynamicBuffer<BranchComponent> branchComponents, 
                                 ref DynamicBuffer<TaskComponent> taskComponents,
                                 ref DynamicBuffer<PrioritySelectorComponent> prioritySelectorComponents,
                                 ref DynamicBuffer<PrioritySelectorSortedOrderComponent> prioritySelectorSortedOrderComponents,
                                 ref DynamicBuffer<PriorityValueComponent> priorityValueComponents)
            {
                for (int j = 0; j < prioritySelectorComponents.Length; ++j) {
                    var prioritySelectorComponent = prioritySelectorComponents[j];
                    var taskComponent = taskComponents[prioritySelectorComponent.Index];
                    var status = taskComponent.Status;
                    if (status == TaskStatus.Running || status == TaskStatus.Queued) {
                        var branchComponent = branchComponents[taskComponent.BranchIndex];
                        if (branchComponent.InterruptType == InterruptType.None && branchComponent.CanExecute) {
                            // A Queued status marks the first evaluation of this run. The selector
                            // becomes Running, its child order is rebuilt from the current
                            // priority values, and the top child is queued. The Running path only
                            // checks the active child's result.
                            if (status == TaskStatus.Queued)
                            {
                                taskComponent.Status = TaskStatus.Running;
                                taskComponents[taskComponent.Index] = taskComponent;

                                // The child list is built once and cached in the blob. Later runs
                                // reuse it, so changes to the tree's child structure after the
                                // first run are not picked up.
                                if (!prioritySelectorComponent.PriorityItems.IsCreated) {
                                    var immediateChildCount = TraversalUtility.GetImmediateChildCount(ref taskComponent, ref taskComponents);
                                    var items = new BlobBuilder(Allocator.Temp, 65536);
                                    ref PriorityItemsBlob root = ref items.ConstructRoot<PriorityItemsBlob>();
                                    var itemsArray = items.Allocate(ref root.Items, immediateChildCount);
                                    // The first child sits directly after its parent, at Index +
                                    // 1. Each further child is reached by following SiblingIndex
                                    // from the previous one.
                                    var siblingTaskIndex = (ushort)(taskComponent.Index + 1);
                                    for (ushort i = 0; i < immediateChildCount; ++i) {

                                        // ushort.MaxValue marks a child with no priority value.
                                        // GetPriorityValue turns that into float.MinValue, so such
                                        // children sort after every valued child.
                                        itemsArray[i] = new PriorityItemBlobEntry() { TaskIndex = siblingTaskIndex, PriorityValueIndex = ushort.MaxValue };

                                        // Linear search for the PriorityValueComponent whose Index
                                        // is this child's task index. The first match wins.
                                        for (ushort o = 0; o < priorityValueComponents.Length; ++o)
                                        {
                                            if (priorityValueComponents[o].Index == siblingTaskIndex)
                                            {
                                                itemsArray[i].PriorityValueIndex = o;
                                                break;
                                            }
                                        }
                                        siblingTaskIndex = taskComponents[siblingTaskIndex].SiblingIndex;
                                    }
                                    // The blob is copied out into persistent memory, so the
                                    // temporary builder can be disposed right after.
                                    prioritySelectorComponent.PriorityItems = items.CreateBlobAssetReference<PriorityItemsBlob>(Allocator.Persistent);
                                    items.Dispose();
                                }

                                ref BlobArray<PriorityItemBlobEntry> priorityItems = ref prioritySelectorComponent.PriorityItems.Value.Items;
                                var childCount = priorityItems.Length;
                                // A selector with no children fails at once and hands control back
                                // to its parent.
                                if (childCount == 0) {
                                    taskComponent.Status = TaskStatus.Failure;
                                    taskComponents[prioritySelectorComponent.Index] = taskComponent;
                                    branchComponent.NextIndex = taskComponent.ParentIndex;
                                    branchComponents[taskComponent.BranchIndex] = branchComponent;
                                    prioritySelectorComponents[j] = prioritySelectorComponent;
                                    continue;
                                }

                                // The selector's slice of the sorted-order buffer is reused only
                                // if it exists, matches the child count and lies within the
                                // buffer. Otherwise a new slice of childCount entries is appended
                                // at the end, and the old entries stay in the buffer unused.
                                if (prioritySelectorComponent.SortedOrderStartIndex < 0 || prioritySelectorComponent.SortedOrderLength != childCount || prioritySelectorComponent.SortedOrderStartIndex + prioritySelectorComponent.SortedOrderLength > prioritySelectorSortedOrderComponents.Length)
                                {
                                    prioritySelectorComponent.SortedOrderStartIndex = prioritySelectorSortedOrderComponents.Length;
                                    prioritySelectorComponent.SortedOrderLength = (ushort)childCount;
                                    for (int i = 0; i < childCount; ++i) {                                    
                                        prioritySelectorSortedOrderComponents.Add(new PrioritySelectorSortedOrderComponent());
                                    }
                                }

                                // The slice first holds relative indices 0..n-1 into
                                // priorityItems. It is sorted by value and only then mapped to
                                // task indices.
                                for (ushort i = 0; i < childCount; ++i)
                                {
                                    prioritySelectorSortedOrderComponents[prioritySelectorComponent.SortedOrderStartIndex + i] = new PrioritySelectorSortedOrderComponent() { Index = i };
                                }
                                // Exchange sort into descending priority: a later entry is swapped
                                // forward whenever its value is strictly greater. Example:
                                // children A=2, B=no value, C=5 start as [0,1,2]. i=0 swaps with
                                // l=2, giving [2,1,0]. i=1 swaps with l=2 because 2 > MinValue,
                                // giving [2,0,1], which is C, A, B.
                                for (int i = 0; i < childCount; ++i)
                                {
                                    for (int l = i + 1; l < childCount; ++l)
                                    {
                                        var indexInSortedOrder1 = prioritySelectorComponent.SortedOrderStartIndex + i;
                                        var indexInSortedOrder2 = prioritySelectorComponent.SortedOrderStartIndex + l;
                                        var item1 = priorityItems[prioritySelectorSortedOrderComponents[indexInSortedOrder1].Index];
                                        var item2 = priorityItems[prioritySelectorSortedOrderComponents[indexInSortedOrder2].Index];
                                        var value1 = GetPriorityValue(ref item1, ref priorityValueComponents);
                                        var value2 = GetPriorityValue(ref item2, ref priorityValueComponents);
                                        if (value2 > value1)
                                        {
                                            var temp = prioritySelectorSortedOrderComponents[indexInSortedOrder1];
                                            prioritySelectorSortedOrderComponents[indexInSortedOrder1] = prioritySelectorSortedOrderComponents[indexInSortedOrder2];
                                            prioritySelectorSortedOrderComponents[indexInSortedOrder2] = temp;
                                        }
                                    }
                                }
                                // Replaces each relative index with the child's task index, so
                                // later lookups can index taskComponents directly.
                                for (int i = 0; i < childCount; ++i)
                                {
                                    var indexInSortedOrder = prioritySelectorComponent.SortedOrderStartIndex + i;
                                    var index = prioritySelectorSortedOrderComponents[indexInSortedOrder].Index;
                                    prioritySelectorSortedOrderComponents[indexInSortedOrder] = new PrioritySelectorSortedOrderComponent() { Index = priorityItems[index].TaskIndex };
                                }

                                // Starts at the highest-priority child, queues it, and points the
                                // branch at it.
                                prioritySelectorComponent.ActiveRelativeChildIndex = 0;
                                prioritySelectorComponents[j] = prioritySelectorComponent;

                                branchComponent.NextIndex = prioritySelectorSortedOrderComponents[prioritySelectorComponent.SortedOrderStartIndex + prioritySelectorComponent.ActiveRelativeChildIndex].Index;
                                branchComponents[taskComponent.BranchIndex] = branchComponent;
                                var sortedTaskComponent = taskComponents[branchComponent.NextIndex];
                                sortedTaskComponent.Status = TaskStatus.Queued;
                                taskComponents[branchComponent.NextIndex] = sortedTaskComponent;
                            }

                            // On the first-evaluation path the active child was just set to
                            // Queued, so this check does not finish it in the same update. It only
                            // sees the child's result on a later update.
                            var childTaskComponent = taskComponents[prioritySelectorSortedOrderComponents[prioritySelectorComponent.SortedOrderStartIndex + prioritySelectorComponent.ActiveRelativeChildIndex].Index];
                            if (childTaskComponent.Status != TaskStatus.Queued && childTaskComponent.Status != TaskStatus.Running)
                            {
                                // Completed.
                                if (prioritySelectorComponent.ActiveRelativeChildIndex == prioritySelectorComponent.SortedOrderLength - 1 || childTaskComponent.Status == TaskStatus.Success) 
                                {
                                    // The selector returns the last child's result, either Success
                                    // or the final Failure, and resets the active index to 0 for
                                    // its next run.
                                    taskComponent.Status = childTaskComponent.Status;
                                    prioritySelectorComponent.ActiveRelativeChildIndex = 0;
                                    taskComponents[prioritySelectorComponent.Index] = taskComponent;
                                    branchComponent.NextIndex = taskComponent.ParentIndex;
                                    branchComponents[taskComponent.BranchIndex] = branchComponent;
                                }
                                // Choose the next child.
                                else
                                {
                                    // Reached only after a non-success result with children left.
                                    // The next child in sorted order is queued and becomes the
                                    // branch target.
                                    prioritySelectorComponent.ActiveRelativeChildIndex++;
                                    var nextIndex = prioritySelectorSortedOrderComponents[prioritySelectorComponent.SortedOrderStartIndex + prioritySelectorComponent.ActiveRelativeChildIndex].Index;
                                    var nextTaskComponent = taskComponents[nextIndex];
                                    nextTaskComponent.Status = TaskStatus.Queued;
                                    taskComponents[nextIndex] = nextTaskComponent;
                                    branchComponent.NextIndex = nextIndex;
                                    branchComponents[taskComponent.BranchIndex] = branchComponent;
                                }
                                prioritySelectorComponents[j] = prioritySelectorComponent;
                            }
                        }
                    }
                }
            }
        }

        [BurstCompile]
        private partial struct PrioritySelectorWithoutValuesJob : IJobEntity
        {
            /// <summary>
            /// Handles selectors on entities without priority values. Any selector that is Queued
            /// and has no cached child list fails and returns control to its parent. Interrupt and
            /// CanExecute are not checked here.
            /// </summary>
            [BurstCompile]
            private void Execute(ref DynamicBuffer<PrioritySelectorComponent> prioritySelectorComponents, 
                                 ref DynamicBuffer<TaskComponent> taskComponents,
                                 ref DynamicBuffer<BranchComponent> branchComponents)
            {
                for (int i = 0; i < prioritySelectorComponents.Length; ++i) {
                    var prioritySelectorComponent = prioritySelectorComponents[i];
                    var taskComponent = taskComponents[prioritySelectorComponent.Index];
                    // A selector that already has a blob, or that is not Queued, is left unchanged
                    // by this job.
                    if (taskComponent.Status == TaskStatus.Queued && !prioritySelectorComponent.PriorityItems.IsCreated) {
                        taskComponent.Status = TaskStatus.Failure;
                        taskComponents[prioritySelectorComponent.Index] = taskComponent;

                        var branchComponent = branchComponents[taskComponent.BranchIndex];
                        branchComponent.NextIndex = taskComponent.ParentIndex;
                        branchComponents[taskComponent.BranchIndex] = branchComponent;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the priority value for the specified item.
        /// </summary>
        /// <param name="entry">The blob entry.</param>
        /// <param name="priorityValueComponents">The priority values.</param>
        /// <returns>THe priority value for the specified item.</returns>
        [BurstCompile]
        private static float GetPriorityValue(ref PriorityItemBlobEntry entry, ref DynamicBuffer<PriorityValueComponent> priorityValueComponents)
        {
            // The sentinel index means the child had no matching priority value. float.MinValue
            // ranks it below any real value.
            if (entry.PriorityValueIndex == ushort.MaxValue) {
                return float.MinValue;
            }
            return priorityValueComponents[entry.PriorityValueIndex].Value;
        }
    }
}
