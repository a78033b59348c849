/*
 * Runs a utility selector composite over task trees stored in entity buffers. When a selector is
 * queued, it starts the enabled child with the highest utility value, and while the selector runs
 * it keeps checking those values. On first use, each selector builds a persistent blob that lists
 * its immediate children and where each child's value sits in the UtilityValueComponent buffer.
 * The blob reference is written back to the selector element and freed in OnDestroy. Work passes
 * onward through task statuses, the branch's NextIndex, or a conditional interrupt raised with
 * InterruptFlag.
 */
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Utility;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Composites
{
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct UtilitySelectorTaskSystem : ISystem
    {
        /// <summary>
        /// Visits every entity flagged for evaluation and, within it, each selector element in
        /// turn. Selectors on branches that are interrupting or cannot execute are left untouched
        /// this update.
        /// </summary>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // Each entity holds one buffer element per utility selector in its tree. Selectors
            // index into the same TaskComponent and BranchComponent buffers through their task and
            // branch indices.
            foreach (var (utilitySelectorComponents, utilityValueComponents, taskComponents, branchComponents, entity) in SystemAPI.Query<DynamicBuffer<UtilitySelectorComponent>, DynamicBuffer<UtilityValueComponent>, DynamicBuffer<TaskComponent>, DynamicBuffer<BranchComponent>>().WithAll<EvaluateFlag>().WithEntityAccess()) {
                for (int j = 0; j < utilitySelectorComponents.Length; j++) {
                    var utilitySelectorComponent = utilitySelectorComponents[j];
                    var taskComponent = taskComponents[(int)utilitySelectorComponent.Index];
                    var branchComponent = branchComponents[(int)taskComponent.BranchIndex];
                    // A pending interrupt or a branch that may not run means another system owns
                    // this branch for now.
                    if (branchComponent.InterruptType != InterruptType.None || !branchComponent.CanExecute) {
                        continue;
                    }

                    // These local copies are the ones passed by ref to TraversalUtility and
                    // GetHighestUtility and written through below, which foreach iteration
                    // variables do not allow.
                    var utilitySelectorComponents2 = utilitySelectorComponents;
                    var utilityValueComponents2 = utilityValueComponents;
                    var taskComponents2 = taskComponents;
                    var branchComponents2 = branchComponents;
                    // A queued selector picks its first child, and a running one watches the
                    // active child and re-ranks the children.
                    if (taskComponent.Status == TaskStatus.Queued) {
                        // Initialize the blob asset if it does not already exist.
                        if (!utilitySelectorComponent.UtilityItems.IsCreated) {
                            // Children are laid out after their parent: the first child sits at
                            // Index + 1 and each later child is reached through SiblingIndex.
                            var immediateChildCount = TraversalUtility.GetImmediateChildCount(ref taskComponent, ref taskComponents2);
                            BlobBuilder blobBuilder = new BlobBuilder(Allocator.Temp);
                            ref UtilityItemsBlob utilityItemsBlob = ref blobBuilder.ConstructRoot<UtilityItemsBlob>();
                            // Blob entry i stands for the i-th immediate child. That position, not
                            // the task index, is what ActiveChildIndex and the mask bits refer to.
                            var entries = blobBuilder.Allocate(ref utilityItemsBlob.Items, immediateChildCount);
                            var childIndex = (ushort)(taskComponent.Index + 1);
                            for (ushort i = 0; i < immediateChildCount; ++i) {
                                entries[i] = new UtilityItemBlobEntry {
                                    TaskIndex = childIndex,
                                    UtilityValueIndex = ushort.MaxValue,
                                };

                                // Only the first value whose Index matches the child is used. If
                                // no value matches, UtilityValueIndex stays ushort.MaxValue and
                                // GetHighestUtility never picks that child.
                                for (ushort k = 0; k < utilityValueComponents2.Length; k++) {
                                    if (utilityValueComponents2[k].Index == childIndex) {
                                        entries[i].UtilityValueIndex = k;
                                        break;
                                    }
                                }

                                childIndex = taskComponents2[childIndex].SiblingIndex;
                            }

                            utilitySelectorComponent.UtilityItems = blobBuilder.CreateBlobAssetReference<UtilityItemsBlob>(Allocator.Persistent);
                            blobBuilder.Dispose();
                        }

                        // Determine which tasks can be executed.
                        ref var items = ref utilitySelectorComponent.UtilityItems.Value.Items;
                        var candidateChildIndex = (ushort)(taskComponent.Index + 1);
                        // Bit i is set when child i is enabled. For example, with three children
                        // where the second is disabled, the mask is 0b101, which is 5.
                        var canExecuteMask = 0ul;
                        for (int i = 0; i < items.Length; ++i) {
                            if (taskComponents2[candidateChildIndex].Enabled) {
                                canExecuteMask |= (1ul << i);
                            }
                            candidateChildIndex = taskComponents2[candidateChildIndex].SiblingIndex;
                        }

                        utilitySelectorComponent.CanExecuteMask = canExecuteMask;
                        // ActiveChildIndex receives a blob position, or ushort.MaxValue when no
                        // enabled child has a utility value.
                        utilitySelectorComponent.ActiveChildIndex = GetHighestUtility(utilitySelectorComponent.UtilityItems, utilitySelectorComponent.CanExecuteMask, ref utilityValueComponents2);
                        // Written back now so the new blob reference, mask and active child
                        // persist even on the failure path.
                        utilitySelectorComponents2[j] = utilitySelectorComponent;

                        // Failing returns control to the parent through NextIndex.
                        if (utilitySelectorComponent.ActiveChildIndex == ushort.MaxValue) {
                            // No child task was found to utilize. Do not call any of the children.
                            taskComponent.Status = TaskStatus.Failure;
                            branchComponent.NextIndex = taskComponent.ParentIndex;
                        } else {
                            taskComponent.Status = TaskStatus.Running;

                            // Start the child task with the highest utility.
                            ref var items2 = ref utilitySelectorComponent.UtilityItems.Value.Items;
                            // The blob position is converted to the child's task index. That child
                            // is queued so it starts when the branch moves to it.
                            branchComponent.NextIndex = items2[utilitySelectorComponent.ActiveChildIndex].TaskIndex;
                            var childTask = taskComponents2[branchComponent.NextIndex];
                            childTask.Status = TaskStatus.Queued;
                            taskComponents2[branchComponent.NextIndex] = childTask;
                        }

                        // The selector task is written after the child; the two indices differ, so
                        // the child's Queued status is kept.
                        taskComponents2[taskComponent.Index] = taskComponent;
                        branchComponents2[taskComponent.BranchIndex] = branchComponent;
                    } else if (taskComponent.Status == TaskStatus.Running) {
                        // Check to see if the task should complete.
                        ref var childBlobEntries = ref utilitySelectorComponent.UtilityItems.Value.Items;
                        // The child being watched is the one at the blob position chosen earlier.
                        var childTask = taskComponents2[childBlobEntries[utilitySelectorComponent.ActiveChildIndex].TaskIndex];
                        // On success the selector succeeds too and skips re-ranking, so a finished
                        // selector never switches children.
                        if (childTask.Status == TaskStatus.Success) {
                            taskComponent.Status = childTask.Status;
                            taskComponents2[utilitySelectorComponent.Index] = taskComponent;
                            // The child task has succeeded.
                            branchComponent.NextIndex = taskComponent.ParentIndex;
                            branchComponents2[taskComponent.BranchIndex] = branchComponent;
                            continue;
                        }

                        // Clearing the failed child's bit keeps it from being picked again. For
                        // example, ActiveChildIndex 2 turns mask 0b111 into 0b011.
                        if (childTask.Status == TaskStatus.Failure) {
                            // The child task has failed. Remove the task from the available tasks.
                            utilitySelectorComponent.CanExecuteMask &= ~(1ul << utilitySelectorComponent.ActiveChildIndex);
                            utilitySelectorComponents2[j] = utilitySelectorComponent;
                        }

                        // Re-ranking runs on every update while the selector runs, so a change in
                        // utility values can pre-empt a child that is still running.
                        var nextChildIndex = GetHighestUtility(utilitySelectorComponent.UtilityItems, utilitySelectorComponent.CanExecuteMask, ref utilityValueComponents2);
                        if (nextChildIndex != utilitySelectorComponent.ActiveChildIndex) {
                            // This holds the task index of the previously active child, read
                            // before ActiveChildIndex is overwritten.
                            var newHighPriorityChildIndex = childBlobEntries[utilitySelectorComponent.ActiveChildIndex].TaskIndex;
                            utilitySelectorComponent.ActiveChildIndex = nextChildIndex;
                            utilitySelectorComponents2[j] = utilitySelectorComponent;

                            // The highest priority child has changed. Run the child if it has started or start a new task.
                            var originalChildTask = taskComponents2[newHighPriorityChildIndex];
                            // A child that is still running is not stopped here. A conditional
                            // interrupt aimed at the new best child is raised instead, and
                            // InterruptFlag is enabled on the entity.
                            if (originalChildTask.Status == TaskStatus.Running) {
                                branchComponent.InterruptType = InterruptType.Conditional;
                                branchComponent.InterruptIndex = childBlobEntries[nextChildIndex].TaskIndex;
                                var entityManager = state.EntityManager;
                                entityManager.SetComponentEnabled<InterruptFlag>(entity, true);
                                branchComponents2[taskComponent.BranchIndex] = branchComponent;
                            } else {
                                // The old child is no longer running, for example because it
                                // failed. Either no candidate is left and the selector fails, or
                                // the new best child is queued directly.
                                if (nextChildIndex == ushort.MaxValue) {
                                    // No child task was found to utilize. Do not call any of the children.
                                    taskComponent.Status = TaskStatus.Failure;
                                    taskComponents2[utilitySelectorComponent.Index] = taskComponent;
                                    branchComponent.NextIndex = taskComponent.ParentIndex;
                                } else {
                                    // ActiveChildIndex already holds nextChildIndex here, so this
                                    // is the new child's task index.
                                    var taskIndex = childBlobEntries[utilitySelectorComponent.ActiveChildIndex].TaskIndex;
                                    var nextChildTask = taskComponents2[taskIndex];
                                    nextChildTask.Status = TaskStatus.Queued;
                                    taskComponents2[taskIndex] = nextChildTask;
                                    branchComponent.NextIndex = taskIndex;
                                }

                                branchComponents2[taskComponent.BranchIndex] = branchComponent;
                            }
                        }
                    }
                }
            }

            // This runs on the entities that the query above skips because they have no
            // UtilityValueComponent buffer. A queued selector without a child list cannot choose a
            // child, so it fails.
            foreach (var (utilitySelectorComponents, taskComponents, branchComponents) in SystemAPI.Query<DynamicBuffer<UtilitySelectorComponent>, DynamicBuffer<TaskComponent>, DynamicBuffer<BranchComponent>>().WithAll<UtilitySelectorFlag, EvaluateFlag>().WithNone<UtilityValueComponent>()) {
                // Only selectors still queued and without a blob are changed. Running selectors or
                // ones that already have a blob are left as they are.
                for (int i = 0; i < utilitySelectorComponents.Length; i++) {
                    var utilitySelectorComponent = utilitySelectorComponents[i];
                    var taskComponent = taskComponents[(int)utilitySelectorComponent.Index];
                    if (taskComponent.Status == TaskStatus.Queued && !utilitySelectorComponent.UtilityItems.IsCreated) {
                        // Without the blob asset being created the task is unable to find the highest priority child.
                        taskComponent.Status = TaskStatus.Failure;
                        taskComponents[(int)utilitySelectorComponent.Index] = taskComponent;
                        var branchComponent = branchComponents[(int)taskComponent.BranchIndex];
                        branchComponent.NextIndex = taskComponent.ParentIndex;
                        branchComponents[(int)taskComponent.BranchIndex] = branchComponent;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the task index with the highest utility.
        /// </summary>
        /// <param name="utilityItems">The blob items that can be iterated over.</param>
        /// <param name="canExecuteMask">The bitmask which determines which tasks can be called.</param>
        /// <param name="utilityValueComponents">The utility values.</param>
        /// <returns>The task index with the highest utility.</returns>
        [BurstCompile]
        private ushort GetHighestUtility(BlobAssetReference<UtilityItemsBlob> utilityItems, ulong canExecuteMask, ref DynamicBuffer<UtilityValueComponent> utilityValueComponents)
        {
            // With ushort.MaxValue as the start value, the method returns it when no child
            // qualifies, for example when the mask is zero or the blob has no items.
            var highestUtilityIndex = ushort.MaxValue;
            var highestUtilityValue = float.MinValue;
            ref var items = ref utilityItems.Value.Items;
            // The result is a blob position, not a task index.
            for (ushort i = 0; i < items.Length; ++i) {
                // A child counts only when its mask bit is set and it has a utility value.
                if ((canExecuteMask & (1ul << i)) != 0 && items[i].UtilityValueIndex != ushort.MaxValue) {
                    var utilityValue = utilityValueComponents[items[i].UtilityValueIndex].Value;
                    // The strict comparison keeps the first of equal values. For values 0.2, 0.7,
                    // 0.7 it returns 1. A NaN value is never chosen, and neither is a value equal
                    // to float.MinValue.
                    if (utilityValue > highestUtilityValue) {
                        highestUtilityValue = utilityValue;
                        highestUtilityIndex = i;
                    }
                }
            }

            return highestUtilityIndex;
        }

        /// <summary>
        /// Blobs built in OnUpdate use persistent memory, so they are released here when the system
        /// is destroyed.
        /// </summary>
        private void OnDestroy(ref SystemState state)
        {
            // Dispose the blob assets that were created at runtime.
            foreach (var utilitySelectorComponents in SystemAPI.Query<DynamicBuffer<UtilitySelectorComponent>>()) {
                // Selectors that never ran have no blob, and the IsCreated check skips them.
                for (int i = 0; i < utilitySelectorComponents.Length; i++) {
                    var utilitySelectorComponent = utilitySelectorComponents[i];
                    if (utilitySelectorComponent.UtilityItems.IsCreated) {
                        utilitySelectorComponent.UtilityItems.Dispose();
                    }
                }
            }
        }
    }
}
