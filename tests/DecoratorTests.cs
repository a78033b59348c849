/*
 * Checks two decorator task systems on a tree with one decorator over one leaf. The test stands in
 * for the leaf: it sets the leaf's status from outside, updates the world and reads the
 * decorator's status.
 */
using Opsive.BehaviorDesigner.Runtime.Tasks;
using Opsive.BehaviorDesigner.Runtime.Tasks.Decorators;
using Opsive.GraphDesigner.Runtime.Variables;
using Xunit;

namespace BehaviorTreeRuntime.Tests
{
    public class DecoratorTests
    {
        /// <summary>
        /// Traced cases: with a count of 3 and a succeeding child, the child is queued three times
        /// and the repeater ends with Success. With endOnFailure, the first Failure ends it after
        /// one run. With repeatForever, it never ends, so the loop stops at its cap of 8 with the
        /// repeater still Running.
        /// </summary>
        [Theory]
        [InlineData(3, false, false, TaskStatus.Success, 3, TaskStatus.Success)]
        [InlineData(3, false, true, TaskStatus.Failure, 1, TaskStatus.Failure)]
        [InlineData(1, true, false, TaskStatus.Success, 8, TaskStatus.Running)]
        public void RepeaterRunsItsChildTheRepeatCount(int repeatCount, bool repeatForever, bool endOnFailure, TaskStatus childStatus, int expectedRuns, TaskStatus expectedStatus)
        {
            using var tree = new TestTree(new[] { typeof(RepeaterTaskSystem) }, null, (-1, 0, typeof(RepeaterFlag)), (0, 0, typeof(LeafFlag)));
            // The variable indices point into the shared variable buffer, so the three elements
            // below must be added in this order.
            tree.Add(new RepeaterComponent { Index = 0, RepeatCountVariableIndex = 0, RepeatForeverVariableIndex = 1, EndOnFailureVariableIndex = 2 });
            tree.Add(SharedVariableElement.From(repeatCount));
            tree.Add(SharedVariableElement.From(repeatForever));
            tree.Add(SharedVariableElement.From(endOnFailure));

            var runs = 0;
            tree.Update();
            // The cap of 8 ends the loop for a repeater that never finishes.
            while (tree[0] == TaskStatus.Running && runs < 8) {
                Assert.Equal(TaskStatus.Queued, tree[1]);
                runs++;
                tree[1] = childStatus;
                tree.Update();
            }
            Assert.Equal(expectedRuns, runs);
            Assert.Equal(expectedStatus, tree[0]);
        }

        [Fact]
        public void ReturnFailureRunsWhileItsChildRunsThenFails()
        {
            using var tree = new TestTree(new[] { typeof(ReturnFailureTaskSystem) }, null, (-1, 0, typeof(ReturnFailureFlag)), (0, 0, typeof(LeafFlag)));
            // RuntimeIndex 0 ties the decorator's buffer element to the root task.
            tree.Add(new ReturnFailure { RuntimeIndex = 0 }.GetBufferElement());
            tree.Update();
            Assert.Equal(TaskStatus.Queued, tree[1]);
            tree[1] = TaskStatus.Running;
            tree.Update();
            // While the child runs the decorator runs too; once the child succeeds the decorator
            // reports Failure.
            Assert.Equal(TaskStatus.Running, tree[0]);

            tree[1] = TaskStatus.Success;
            tree.Update();
            Assert.Equal(TaskStatus.Failure, tree[0]);
        }
    }
}
