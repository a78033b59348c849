namespace Opsive.BehaviorDesigner.Runtime.Components
{
    using Opsive.BehaviorDesigner.Runtime.Tasks;
    using Unity.Entities;

    /// <summary>
    /// A task of the tree. The tasks are stored depth first: the first child follows its parent and the next children
    /// follow SiblingIndex, which ushort.MaxValue ends.
    /// </summary>
    public struct TaskComponent : IBufferElementData
    {
        public ushort Index;
        public ushort ParentIndex;
        public ushort SiblingIndex;
        public ushort ChildUpperIndex;  // The index of the last descendant, or the task's own index when it has none.
        public ushort BranchIndex;
        public TaskStatus Status;
        public bool Enabled;
        public bool Reevaluate;         // The task has ended while its parent runs and is being reevaluated.
        public ComponentType FlagComponentType;
    }

    /// <summary>
    /// A branch of the tree: a line of execution with its active task, the task it moves to next and a pending interrupt.
    /// </summary>
    public struct BranchComponent : IBufferElementData
    {
        public ushort ActiveIndex;
        public ushort NextIndex;
        public ushort InterruptIndex;
        public InterruptType InterruptType;
        public bool CanExecute;
    }

    /// <summary>
    /// The kind of interrupt that a branch has pending.
    /// </summary>
    public enum InterruptType : byte
    {
        None,
        Conditional
    }

    /// <summary>
    /// A task that is reevaluated after it has ended, with the status it had when it was last checked.
    /// </summary>
    public struct ReevaluateTaskComponent : IBufferElementData
    {
        public ushort Index;
        public ComponentType ReevaluateFlagComponentType;
        public TaskStatus OriginalStatus;
    }

    /// <summary>
    /// A task that is run by a managed task object.
    /// </summary>
    public struct TaskObjectComponent : IBufferElementData
    {
        public ushort Index;
    }

    /// <summary>The tree is evaluated.</summary>
    public struct EvaluateFlag : IComponentData, IEnableableComponent { }
    /// <summary>A branch of the tree has an interrupt pending.</summary>
    public struct InterruptFlag : IComponentData, IEnableableComponent { }
    /// <summary>Tasks of the tree were stopped.</summary>
    public struct InterruptedFlag : IComponentData, IEnableableComponent { }
    /// <summary>A task object of the tree is being reevaluated.</summary>
    public struct TaskObjectReevaluateFlag : IComponentData, IEnableableComponent { }
}
