namespace Opsive.BehaviorDesigner.Runtime.Components
{
    using Unity.Entities;

    /// <summary>
    /// A Sequence task: it runs its children in order until one fails.
    /// </summary>
    public struct SequenceComponent : IBufferElementData
    {
        public ushort Index;
        public ushort ActiveChildIndex;     // The task index of the child that runs.
    }

    /// <summary>The tree has Sequence tasks that run.</summary>
    public struct SequenceFlag : IComponentData, IEnableableComponent { }

    /// <summary>
    /// A Selector task: it runs its children in order until one succeeds.
    /// </summary>
    public struct SelectorComponent : IBufferElementData
    {
        public ushort Index;
        public ushort ActiveChildIndex;     // The task index of the child that runs.
    }

    /// <summary>
    /// A Parallel Selector task: it runs all of its children at once.
    /// </summary>
    public struct ParallelSelectorComponent : IBufferElementData
    {
        public ushort Index;
    }

    /// <summary>The tree has Parallel Selector tasks that run.</summary>
    public struct ParallelSelectorFlag : IComponentData, IEnableableComponent { }
}
