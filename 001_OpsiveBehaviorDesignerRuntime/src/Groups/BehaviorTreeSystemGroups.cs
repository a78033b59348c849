namespace Opsive.BehaviorDesigner.Runtime.Groups
{
    using Unity.Entities;

    /// <summary>
    /// Runs the behavior trees: before the traversal, the reevaluation, the interrupts, the traversal and then the cleanup.
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public partial class BehaviorTreeSystemGroup : ComponentSystemGroup { }

    /// <summary>
    /// Runs first in the behavior tree group: it finds the reevaluated tasks whose status has changed.
    /// </summary>
    [UpdateInGroup(typeof(BehaviorTreeSystemGroup), OrderFirst = true)]
    public partial class BeforeTraversalSystemGroup : ComponentSystemGroup { }

    /// <summary>
    /// Runs the systems that reevaluate the tasks of the trees.
    /// </summary>
    [UpdateInGroup(typeof(BehaviorTreeSystemGroup))]
    public partial class ReevaluateTaskSystemGroup : ComponentSystemGroup { }

    /// <summary>
    /// Carries out the interrupts: the interrupt task systems move their active child, and the interrupts are cleaned up last.
    /// </summary>
    [UpdateInGroup(typeof(BehaviorTreeSystemGroup))]
    [UpdateAfter(typeof(ReevaluateTaskSystemGroup))]
    public partial class InterruptSystemGroup : ComponentSystemGroup { }

    /// <summary>
    /// Runs the interrupt systems of the tasks.
    /// </summary>
    [UpdateInGroup(typeof(InterruptSystemGroup))]
    public partial class InterruptTaskSystemGroup : ComponentSystemGroup { }

    /// <summary>
    /// Runs the task systems that traverse the trees.
    /// </summary>
    [UpdateInGroup(typeof(BehaviorTreeSystemGroup))]
    [UpdateAfter(typeof(InterruptSystemGroup))]
    public partial class TraversalTaskSystemGroup : ComponentSystemGroup { }
}
