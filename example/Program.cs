namespace BehaviorTreeExample
{
    using System;
    using System.Linq;
    using Opsive.BehaviorDesigner.Runtime;
    using Opsive.BehaviorDesigner.Runtime.Components;
    using Opsive.BehaviorDesigner.Runtime.Tasks.Composites;
    using Opsive.BehaviorDesigner.Runtime.Tasks.Decorators;
    using Opsive.GraphDesigner.Runtime.Variables;
    using Unity.Entities;

    /// <summary>
    /// Does the engine's part: the default world, a baked tree entity, its enabled BehaviorTree and an update each frame.
    /// The tree is a Sequence over a Repeater (two runs of a Wait) and a ReturnFailure (over a Wait), so it fails.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            using var world = DefaultWorldInitialization.Initialize("Example World");
            var names = new[] { "Sequence", "Repeater", "Wait", "ReturnFailure", "Wait" };
            var entity = TreeBaker.Bake(world, new[] {
                    (-1, 0, typeof(SequenceFlag)), (0, 0, typeof(RepeaterFlag)), (1, 0, typeof(WaitFlag)), (0, 0, typeof(ReturnFailureFlag)), (3, 0, typeof(WaitFlag)) },
                new[] { typeof(SequenceTaskSystem), typeof(RepeaterTaskSystem), typeof(ReturnFailureTaskSystem), typeof(WaitTaskSystem) });
            TreeBaker.AddElement(world, entity, new SequenceComponent { Index = 0 });
            TreeBaker.AddElement(world, entity, new RepeaterComponent { Index = 1, RepeatCountVariableIndex = 0, RepeatForeverVariableIndex = 1, EndOnFailureVariableIndex = 2 });
            TreeBaker.AddElement(world, entity, new WaitComponent { Index = 2, Duration = 1 });
            TreeBaker.AddElement(world, entity, new ReturnFailure { RuntimeIndex = 3 }.GetBufferElement());
            TreeBaker.AddElement(world, entity, new WaitComponent { Index = 4, Duration = 2 });

            // The Repeater's shared variables: run the child twice, end on failure.
            TreeBaker.AddElement(world, entity, SharedVariableElement.From(2));
            TreeBaker.AddElement(world, entity, SharedVariableElement.From(false));
            TreeBaker.AddElement(world, entity, SharedVariableElement.From(true));
            new BehaviorTree { World = world, Entity = entity }.enabled = true;

            var taskComponents = world.EntityManager.GetBuffer<TaskComponent>(entity);
            for (int update = 1; update <= 100; ++update) {
                world.Update();
                Console.WriteLine($"Update {update}: " + string.Join(" | ", names.Select((name, i) => $"{name} {taskComponents[i].Status}")));
                if (!world.EntityManager.IsComponentEnabled<EvaluateFlag>(entity)) {
                    Console.WriteLine($"The tree has ended: the root returned {taskComponents[0].Status}.");
                    return 0;
                }
            }
            Console.WriteLine("The tree did not end.");
            return 1;
        }
    }
}
