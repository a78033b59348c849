/*
 * Checks how a baked tree entity is started by the world's first update: the tasks get their flag
 * types and subtree bounds, the named traversal systems run, and the baked data is removed. Two
 * further tests cover a start deferred until the entity's BehaviorTree is enabled, and a tree with
 * no connected start task that never starts.
 */
using System;
using Opsive.BehaviorDesigner.Runtime;
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Tasks;
using Opsive.BehaviorDesigner.Runtime.Tasks.Composites;
using Opsive.BehaviorDesigner.Runtime.Utility;
using Unity.Entities;
using Xunit;

namespace BehaviorTreeRuntime.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Task 0 is a Sequence over task 1, another Sequence, and leaf 3; leaf 2 is the only child
        /// of task 1.
        /// </summary>
        private static TestTree NestedSequences() => new TestTree(new[] { typeof(SequenceTaskSystem) }, null,
            (-1, 0, typeof(SequenceFlag)), (0, 0, typeof(SequenceFlag)), (1, 0, typeof(LeafFlag)), (0, 0, typeof(LeafFlag)));

        private static void AddSequences(TestTree tree)
        {
            tree.Add(new SequenceComponent { Index = 0 });
            tree.Add(new SequenceComponent { Index = 1 });
        }

        [Fact]
        public void BakedTreeGetsItsSystemsFlagsAndChildUpperIndicesAndStarts()
        {
            using var tree = NestedSequences();
            AddSequences(tree);
            tree.Update();

            var taskComponents = tree.Buffer<TaskComponent>();
            Assert.Equal(TypeManager.GetTypeIndex(typeof(SequenceFlag)).Value, taskComponents[1].FlagComponentType.TypeIndex.Value);
            Assert.Equal(TypeManager.GetTypeIndex(typeof(LeafFlag)).Value, taskComponents[2].FlagComponentType.TypeIndex.Value);
            // ChildUpperIndex is the last index in a task's subtree: the root spans 0 to 3, task 1
            // spans 1 to 2, and each leaf's bound is its own index.
            Assert.Equal(new ushort[] { 3, 2, 2, 3 }, new[] { taskComponents[0].ChildUpperIndex, taskComponents[1].ChildUpperIndex, taskComponents[2].ChildUpperIndex, taskComponents[3].ChildUpperIndex });
            Assert.True(tree.Enabled<SequenceFlag>() && tree.Enabled<LeafFlag>() && tree.Enabled<EvaluateFlag>());
            // The baked component is removed once the tree has started.
            Assert.False(tree.EntityManager.HasComponent<BakedBehaviorTree>(tree.Entity));
            // The SequenceTaskSystem named by the baked data has run both sequences.
            Assert.Equal(new[] { TaskStatus.Running, TaskStatus.Running, TaskStatus.Queued, TaskStatus.Inactive }, new[] { tree[0], tree[1], tree[2], tree[3] });
        }

        [Fact]
        public void TreeThatStartsWhenEnabledWaitsForItsBehaviorTree()
        {
            using var tree = NestedSequences();
            AddSequences(tree);
            // With StartWhenEnabled off, the update leaves the root Inactive and adds a deferred
            // start component instead.
            tree.Baked.StartWhenEnabled = false;
            tree.Update();
            Assert.Equal(TaskStatus.Inactive, tree[0]);
            Assert.True(tree.EntityManager.HasComponent<DeferredBakedBehaviorTreeStart>(tree.Entity));

            // Enabling the BehaviorTree queues the root at once, without a world update, and
            // removes the deferred start; the next update then runs the Sequences.
            new BehaviorTree { World = tree.World, Entity = tree.Entity }.enabled = true;
            Assert.Equal(TaskStatus.Queued, tree[0]);
            Assert.False(tree.EntityManager.HasComponent<DeferredBakedBehaviorTreeStart>(tree.Entity));
            tree.Update();
            Assert.Equal(TaskStatus.Running, tree[1]);
        }

        [Fact]
        public void TreeWithNoConnectedTaskDoesNotStart()
        {
            using var tree = NestedSequences();
            AddSequences(tree);
            // With no connected start task, even two updates leave the root Inactive and its
            // evaluate and Sequence flags disabled.
            tree.Baked.StartEventConnectedIndex = BehaviorTreeUtility.InvalidIndex;
            tree.Update(2);
            Assert.Equal(TaskStatus.Inactive, tree[0]);
            Assert.False(tree.Enabled<EvaluateFlag>() || tree.Enabled<SequenceFlag>());
        }
    }
}
