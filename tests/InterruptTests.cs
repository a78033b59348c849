/*
 * Tests the systems that fix a composite's bookkeeping after an interrupt, and the reevaluation of
 * a conditional task that interrupts its branch. Two helpers build a started tree in a known
 * state, either flagged as interrupted or as a Sequence with a reevaluated first child. Each test
 * then adds the components under test and updates the world once or twice before checking
 * statuses, active children and the interrupt flag.
 */
using System;
using BehaviorTreeExample;
using Opsive.BehaviorDesigner.Runtime;
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Systems;
using Opsive.BehaviorDesigner.Runtime.Tasks;
using Opsive.BehaviorDesigner.Runtime.Tasks.Composites;
using Opsive.BehaviorDesigner.Runtime.Utility;
using Opsive.GraphDesigner.Runtime.Variables;
using Unity.Entities;
using Xunit;

namespace BehaviorTreeRuntime.Tests
{
    public class InterruptTests
    {
        /// <summary>
        /// A started tree whose root, with the flag, runs and has two children: the first has ended and the second runs.
        /// The entity is flagged as interrupted without an interrupt on its branch.
        /// </summary>
        private static TestTree Interrupted(Type flag, params Type[] interruptTaskSystems)
        {
            // No traversal systems are given, so only the interrupt systems run and the statuses
            // set below are not changed by a task system.
            var tree = new TestTree(Type.EmptyTypes, interruptTaskSystems, (-1, 0, flag), (0, 0, typeof(LeafFlag)), (0, 0, typeof(LeafFlag)));
            // The first update starts the tree, after which the statuses are overwritten by hand.
            tree.Update();
            tree[0] = TaskStatus.Running;
            tree[1] = TaskStatus.Success;
            tree[2] = TaskStatus.Running;
            tree.EntityManager.SetComponentEnabled<InterruptFlag>(tree.Entity, true);
            return tree;
        }

        [Fact]
        public void InterruptSystemsMoveTheActiveChildToTheRunningChild()
        {
            using (var tree = Interrupted(typeof(SequenceFlag), typeof(SequenceInterruptSystem))) {
                tree.Add(new SequenceComponent { Index = 0, ActiveChildIndex = 1 });
                tree.Update();
                // The active child moves from the ended child 1 to the running child 2.
                Assert.Equal(2, tree.Buffer<SequenceComponent>()[0].ActiveChildIndex);
            }
            using (var tree = Interrupted(typeof(LeafFlag), typeof(SelectorInterruptSystem))) {
                tree.Add(new SelectorComponent { Index = 0, ActiveChildIndex = 1 });
                tree.Update();
                Assert.Equal(2, tree.Buffer<SelectorComponent>()[0].ActiveChildIndex);
            }
            using (var tree = Interrupted(typeof(RandomSelectorFlag), typeof(RandomSelectorInterruptSystem))) {
                // The random composites keep their child order in a separate buffer: tasks 1 and 2
                // sit at positions 0 and 1, so the running task 2 is at relative position 1.
                tree.Add(new RandomSelectorComponent { Index = 0, TaskOrderLength = 2 });
                tree.Add(new RandomSelectorTaskOrderComponent { TaskIndex = 1 });
                tree.Add(new RandomSelectorTaskOrderComponent { TaskIndex = 2 });
                tree.Update();
                Assert.Equal(1, tree.Buffer<RandomSelectorComponent>()[0].ActiveRelativeChildIndex);
            }
            using (var tree = Interrupted(typeof(LeafFlag), typeof(RandomSequenceInterruptSystem))) {
                tree.Add(new RandomSequenceComponent { Index = 0, TaskOrderLength = 2 });
                tree.Add(new RandomSequenceTaskOrderComponent { TaskIndex = 1 });
                tree.Add(new RandomSequenceTaskOrderComponent { TaskIndex = 2 });
                tree.Update();
                Assert.Equal(1, tree.Buffer<RandomSequenceComponent>()[0].ActiveRelativeChildIndex);
            }
        }

        [Fact]
        public void InterruptSystemsSkipAnActiveChildOutsideTheTree()
        {
            // An active child index of 9 lies outside this three-task tree, so both systems leave
            // it unchanged, and the interrupt flag is still cleared after the update.
            using var tree = Interrupted(typeof(SequenceFlag), typeof(SequenceInterruptSystem), typeof(SelectorInterruptSystem));
            tree.Add(new SequenceComponent { Index = 0, ActiveChildIndex = 9 });
            tree.Add(new SelectorComponent { Index = 0, ActiveChildIndex = 9 });
            tree.Update();
            Assert.Equal(9, tree.Buffer<SequenceComponent>()[0].ActiveChildIndex);
            Assert.Equal(9, tree.Buffer<SelectorComponent>()[0].ActiveChildIndex);
            Assert.False(tree.Enabled<InterruptFlag>());
        }

        /// <summary>
        /// A Sequence over a reevaluated first child and a second child, with the first child ended with success and the
        /// second one queued.
        /// </summary>
        private static TestTree ReevaluatedSequence(Type reevaluateFlag, Type[] reevaluateTaskSystems)
        {
            var tree = new TestTree(new[] { typeof(SequenceTaskSystem) }, new[] { typeof(SequenceInterruptSystem) },
                (-1, 0, typeof(SequenceFlag)), (0, 0, typeof(LeafFlag)), (0, 0, typeof(LeafFlag)));
            tree.Add(new SequenceComponent { Index = 0 });
            // Marks the first child, task 1, as a task that is reevaluated.
            tree.Add(new ReevaluateTaskComponent { Index = 1 });
            // The reevaluation flag is added to the entity, and its stable type hash and the
            // reevaluation systems' names are written to the baked data before the first update
            // reads it.
            tree.EntityManager.AddComponent(tree.Entity, ComponentType.FromTypeIndex(TypeManager.GetTypeIndex(reevaluateFlag)));
            tree.Baked.ReevaluateFlagStableTypeHashes = new[] { TreeBaker.StableTypeHash(reevaluateFlag) };
            tree.Baked.ReevaluateTaskSystems = Array.ConvertAll(reevaluateTaskSystems, system => system.AssemblyQualifiedName);
            tree.Update();
            // After the start the Sequence has queued task 1; setting it to Success leaves the
            // move to the second child for the next update.
            tree[1] = TaskStatus.Success;
            return tree;
        }

        [Fact]
        public void ChangedStatusOfAReevaluatedTaskInterruptsItsBranch()
        {
            // With LeafFlag and no reevaluation systems, the test itself changes the reevaluated
            // task's status.
            using var tree = ReevaluatedSequence(typeof(LeafFlag), Type.EmptyTypes);
            tree.Update();
            Assert.True(tree.Buffer<TaskComponent>()[1].Reevaluate);
            Assert.Equal(TaskStatus.Queued, tree[2]);

            // Turning the reevaluated task's Success into Failure while the second child runs is
            // the change that interrupts the branch.
            tree[1] = TaskStatus.Failure;
            tree[2] = TaskStatus.Running;
            tree.Update();
            // The interrupt stopped the second child, ran the first, moved the Sequence to it and was cleaned up.
            Assert.Equal(new[] { TaskStatus.Running, TaskStatus.Running, TaskStatus.Failure }, new[] { tree[0], tree[1], tree[2] });
            Assert.Equal(1, tree.Buffer<SequenceComponent>()[0].ActiveChildIndex);
            // The interrupt leaves the branch pointing at task 1, with no interrupt type or index
            // left behind.
            Assert.Equal(1, tree.Buffer<BranchComponent>()[0].NextIndex);
            Assert.Equal((InterruptType.None, BehaviorTreeUtility.InvalidIndex), (tree.Buffer<BranchComponent>()[0].InterruptType, tree.Buffer<BranchComponent>()[0].InterruptIndex));
            Assert.False(tree.Enabled<InterruptFlag>());
        }

        /// <summary>
        /// Records the shared variable value it sees, writes 42 back and fails, so one test can
        /// check syncing in both directions and the result.
        /// </summary>
        private sealed class Condition : IConditionalReevaluation
        {
            public readonly SharedVariable<int> Count = new SharedVariable<int>();
            public int SeenCount = -1;

            public TaskStatus OnReevaluateUpdate()
            {
                SeenCount = Count.Value;
                Count.Value = 42;
                return TaskStatus.Failure;
            }
        }

        [Fact]
        public void TaskObjectIsReevaluatedWithItsSharedVariablesSynced()
        {
            using var tree = ReevaluatedSequence(typeof(TaskObjectReevaluateFlag), new[] { typeof(TaskObjectReevaluateSystem) });
            // Ties task 1 to a task object and adds the shared variable buffer's element 0 with a
            // value of 7.
            tree.Add(new TaskObjectComponent { Index = 1 });
            tree.Add(SharedVariableElement.From(7));
            var condition = new Condition();
            // Enabling the BehaviorTree registers it for the entity; the condition sits at index 1
            // of TaskObjects to match task 1, and its Count is the first shared variable, matching
            // buffer element 0.
            new BehaviorTree { World = tree.World, Entity = tree.Entity, TaskObjects = new object[] { null, condition, null }, SharedVariables = new[] { condition.Count } }.enabled = true;
            tree.Update();

            // The object saw 7 synced in, its 42 was synced back out, and its Failure was written
            // to task 1.
            Assert.Equal(7, condition.SeenCount);
            Assert.Equal(42, tree.Buffer<SharedVariableElement>().Get<int>(0));
            Assert.Equal(TaskStatus.Failure, tree[1]);
        }

        [Fact]
        public void TaskObjectOfAnEntityWithoutABehaviorTreeIsSkipped()
        {
            using var tree = ReevaluatedSequence(typeof(TaskObjectReevaluateFlag), new[] { typeof(TaskObjectReevaluateSystem) });
            tree.Add(new TaskObjectComponent { Index = 1 });
            // No BehaviorTree was enabled for this entity, so the flag stays enabled and task 1
            // keeps its Success.
            tree.Update();
            Assert.True(tree.Enabled<TaskObjectReevaluateFlag>());
            Assert.Equal(TaskStatus.Success, tree[1]);
        }
    }
}
