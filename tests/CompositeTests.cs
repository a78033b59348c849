/*
 * Tests the composite task systems (Sequence, Priority Selector, Random Selector, Parallel
 * Selector and Utility Selector) by building small trees through TestTree, each with one composite
 * root and leaf children. A test adds the composite's component with Index 0 so that it belongs to
 * the root task. It then alternates Update calls with writing child statuses through the tree
 * indexer. After each update it checks the statuses, branch data and flags that the systems leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BehaviorTreeExample;
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Tasks;
using Opsive.BehaviorDesigner.Runtime.Tasks.Composites;
using Xunit;

namespace BehaviorTreeRuntime.Tests
{
    /// <summary>
    /// Tree lays out entry 0 as the root, with -1 first and the flag last, and entries 1 to
    /// children with 0 first, childBranch(i) or 0 second and LeafFlag last. Tree(s, f, 2, i =&gt;
    /// i) thus gives (-1, 0, f), (0, 1, LeafFlag), (0, 2, LeafFlag).
    /// </summary>
    public class CompositeTests
    {
        /// <summary>A tree whose root has the flag and the given number of leaf children, each on the branch that childBranch gives.</summary>
        private static TestTree Tree(Type system, Type flag, int children, Func<int, int> childBranch = null) =>
            new TestTree(new[] { system }, null, new[] { (-1, 0, flag) }.Concat(Enumerable.Range(1, children).Select(i => (0, childBranch?.Invoke(i) ?? 0, typeof(LeafFlag)))).ToArray());

        [Fact]
        public void SequenceRunsItsChildrenInOrderAndTheTreeEndsAtTheFirstFailure()
        {
            // The first update queues child 1 only. Its success queues child 2, and the tree still
            // evaluates while the sequence runs.
            using var tree = Tree(typeof(SequenceTaskSystem), typeof(SequenceFlag), 3);
            tree.Add(new SequenceComponent { Index = 0 });
            tree.Update();
            Assert.Equal(TaskStatus.Queued, tree[1]);
            tree[1] = TaskStatus.Success;
            tree.Update();
            Assert.Equal(TaskStatus.Queued, tree[2]);
            Assert.True(tree.Enabled<EvaluateFlag>());

            // Child 2 fails before child 3 starts, so the sequence stops there: the root takes
            // Failure and task 3 never leaves Inactive.
            tree[2] = TaskStatus.Failure;
            tree.Update();
            Assert.Equal(TaskStatus.Failure, tree[0]);
            Assert.Equal(TaskStatus.Inactive, tree[3]);
            // The cleanup system stops evaluating the ended tree.
            Assert.False(tree.Enabled<EvaluateFlag>());
        }

        /// <summary>
        /// Both cases block branch 0: one says it cannot execute, the other marks a conditional
        /// interrupt. Either way, child 1's success must not queue child 2, and the root stays
        /// Running.
        /// </summary>
        [Theory]
        [InlineData(false, InterruptType.None)]
        [InlineData(true, InterruptType.Conditional)]
        public void TaskOnABranchThatCannotExecuteOrIsInterruptedIsLeftAlone(bool canExecute, InterruptType interruptType)
        {
            using var tree = Tree(typeof(SequenceTaskSystem), typeof(SequenceFlag), 2);
            tree.Add(new SequenceComponent { Index = 0 });
            tree.Update();
            var branchComponents = tree.Buffer<BranchComponent>();
            // Branch 0 is overwritten after the first update, once the systems have set it up, and
            // keeps NextIndex 1.
            branchComponents[0] = new BranchComponent { CanExecute = canExecute, InterruptType = interruptType, NextIndex = 1 };
            tree[1] = TaskStatus.Success;
            tree.Update();
            Assert.Equal(TaskStatus.Inactive, tree[2]);
            Assert.Equal(TaskStatus.Running, tree[0]);
        }

        [Fact]
        public void PrioritySelectorTriesItsChildrenInDescendingPriority()
        {
            using var tree = Tree(typeof(PrioritySelectorTaskSystem), typeof(PrioritySelectorFlag), 3);
            tree.Add(new PrioritySelectorComponent { Index = 0 });
            tree.EntityManager.AddBuffer<PrioritySelectorSortedOrderComponent>(tree.Entity);
            // The priorities 0.2, 0.9 and 0.5 give the order 2, 3, 1. Child 2 is queued first, its
            // failure queues child 3, and child 3's success ends the selector before child 1 is
            // tried.
            tree.Add(new PriorityValueComponent { Index = 1, Value = 0.2f });
            tree.Add(new PriorityValueComponent { Index = 2, Value = 0.9f });
            tree.Add(new PriorityValueComponent { Index = 3, Value = 0.5f });
            tree.Update();
            Assert.Equal(new[] { TaskStatus.Inactive, TaskStatus.Queued, TaskStatus.Inactive }, new[] { tree[1], tree[2], tree[3] });

            tree[2] = TaskStatus.Failure;
            tree.Update();
            Assert.Equal(TaskStatus.Queued, tree[3]);
            tree[3] = TaskStatus.Success;
            tree.Update();
            Assert.Equal(TaskStatus.Success, tree[0]);
            Assert.Equal(TaskStatus.Inactive, tree[1]);
        }

        [Fact]
        public void PrioritySelectorWithoutPriorityValuesFails()
        {
            // With no PriorityValueComponent and no sorted-order buffer, the selector fails on its
            // first update and queues no child.
            using var tree = Tree(typeof(PrioritySelectorTaskSystem), typeof(PrioritySelectorFlag), 2);
            tree.Add(new PrioritySelectorComponent { Index = 0 });
            tree.Update();
            Assert.Equal(TaskStatus.Failure, tree[0]);
            Assert.Equal(TaskStatus.Inactive, tree[1]);
        }

        [Fact]
        public void SelectorsWithoutChildrenFail()
        {
            // Both zero-child trees get every other component the selector needs, including a
            // value for index 0 and the order buffer, so only the lack of children makes them
            // fail.
            using (var tree = Tree(typeof(PrioritySelectorTaskSystem), typeof(PrioritySelectorFlag), 0)) {
                tree.Add(new PrioritySelectorComponent { Index = 0 });
                tree.Add(new PriorityValueComponent { Index = 0 });
                tree.EntityManager.AddBuffer<PrioritySelectorSortedOrderComponent>(tree.Entity);
                tree.Update();
                Assert.Equal(TaskStatus.Failure, tree[0]);
            }
            using (var tree = Tree(typeof(RandomSelectorTaskSystem), typeof(RandomSelectorFlag), 0)) {
                tree.Add(new RandomSelectorComponent { Index = 0 });
                tree.EntityManager.AddBuffer<RandomSelectorTaskOrderComponent>(tree.Entity);
                tree.Update();
                Assert.Equal(TaskStatus.Failure, tree[0]);
            }
        }

        /// <summary>A Parallel Selector over two children, each on its own branch, after its first update.</summary>
        private static TestTree ParallelSelector()
        {
            // i => i puts child 1 on branch 1 and child 2 on branch 2, so the first update queues
            // both at once.
            var tree = Tree(typeof(ParallelSelectorTaskSystem), typeof(ParallelSelectorFlag), 2, i => i);
            tree.Add(new ParallelSelectorComponent { Index = 0 });
            tree.Update();
            Assert.Equal(new[] { TaskStatus.Running, TaskStatus.Queued, TaskStatus.Queued }, new[] { tree[0], tree[1], tree[2] });
            Assert.Equal(2, tree.Buffer<BranchComponent>()[2].NextIndex);
            return tree;
        }

        [Fact]
        public void ParallelSelectorSucceedsWithTheFirstSuccessAndStopsTheOtherChildren()
        {
            using var tree = ParallelSelector();
            // Child 2 is still running when child 1 succeeds. The selector succeeds, and the
            // still-running child is set to Failure.
            tree[2] = TaskStatus.Running;
            tree[1] = TaskStatus.Success;
            tree.Update();
            Assert.Equal(TaskStatus.Success, tree[0]);
            Assert.Equal(TaskStatus.Failure, tree[2]);
            // The command buffer enabled the flag at the end of the simulation group.
            Assert.True(tree.Enabled<InterruptedFlag>());
        }

        [Fact]
        public void ParallelSelectorFailsWhenAllChildrenFail()
        {
            using var tree = ParallelSelector();
            // A single failure leaves the selector Running while child 2 is queued. Only the
            // second failure ends it. No child was stopped, so InterruptedFlag stays off.
            tree[1] = TaskStatus.Failure;
            tree.Update();
            Assert.Equal(TaskStatus.Running, tree[0]);
            tree[2] = TaskStatus.Failure;
            tree.Update();
            Assert.Equal(TaskStatus.Failure, tree[0]);
            Assert.False(tree.Enabled<InterruptedFlag>());
        }

        /// <summary>The order in which a Random Selector with the seed queues its children when each of them fails.</summary>
        private static List<int> RandomSelectorOrder(int seed)
        {
            using var tree = Tree(typeof(RandomSelectorTaskSystem), typeof(RandomSelectorFlag), 4);
            tree.Add(new RandomSelectorComponent { Index = 0, Seed = seed });
            tree.EntityManager.AddBuffer<RandomSelectorTaskOrderComponent>(tree.Entity);
            var order = new List<int>();
            tree.Update();
            // The cap of 10 is above the four children, so a selector that never finishes stops
            // the loop and then fails the Failure assert below rather than hanging.
            while (tree[0] == TaskStatus.Running && order.Count < 10) {
                // Single throws unless exactly one child is queued, so this also checks that the
                // selector runs one child at a time.
                var child = Enumerable.Range(1, 4).Single(i => tree[i] == TaskStatus.Queued);
                order.Add(child);
                tree[child] = TaskStatus.Failure;
                tree.Update();
            }
            Assert.Equal(TaskStatus.Failure, tree[0]);
            return order;
        }

        [Fact]
        public void RandomSelectorTriesEachChildOnceInAnOrderThatItsSeedGives()
        {
            // The order must hold each of 1 to 4 exactly once, and a second run with seed 7 must
            // repeat it.
            var order = RandomSelectorOrder(7);
            Assert.Equal(new[] { 1, 2, 3, 4 }, order.OrderBy(i => i));
            Assert.Equal(order, RandomSelectorOrder(7));
        }

        [Fact]
        public void UtilitySelectorRunsTheHighestUtilityAndSwitchesByInterrupt()
        {
            using var tree = Tree(typeof(UtilitySelectorTaskSystem), typeof(UtilitySelectorFlag), 2);
            tree.Add(new UtilitySelectorComponent { Index = 0 });
            tree.Add(new UtilityValueComponent { Index = 1, Value = 0.3f });
            tree.Add(new UtilityValueComponent { Index = 2, Value = 0.8f });
            // A selector on an entity without utility values fails, even while another entity has them.
            var withoutValues = TreeBaker.Bake(tree.World, new[] { (-1, 0, typeof(UtilitySelectorFlag)), (0, 0, typeof(LeafFlag)) }, new[] { typeof(UtilitySelectorTaskSystem) });
            TreeBaker.AddElement(tree.World, withoutValues, new UtilitySelectorComponent { Index = 0 });
            tree.Update();
            // The utilities 0.3 and 0.8 queue child 2 and leave child 1 Inactive.
            Assert.Equal(new[] { TaskStatus.Running, TaskStatus.Inactive, TaskStatus.Queued }, new[] { tree[0], tree[1], tree[2] });
            Assert.Equal(TaskStatus.Failure, tree.EntityManager.GetBuffer<TaskComponent>(withoutValues)[0].Status);

            tree[2] = TaskStatus.Running;
            // Element 0 is the value for child 1, which was added first. Raising it to 0.9 puts
            // child 1 above the running child 2.
            tree.Buffer<UtilityValueComponent>()[0] = new UtilityValueComponent { Index = 1, Value = 0.9f };
            tree.Update();
            // The switch takes two updates. The first only raises InterruptFlag. The second runs
            // child 1, fails child 2 and clears the flag.
            Assert.True(tree.Enabled<InterruptFlag>());
            tree.Update();
            Assert.Equal(new[] { TaskStatus.Running, TaskStatus.Running, TaskStatus.Failure }, new[] { tree[0], tree[1], tree[2] });
            Assert.False(tree.Enabled<InterruptFlag>());
        }
    }
}
