namespace Opsive.BehaviorDesigner.Runtime.Components
{
    using Unity.Entities;

    /// <summary>
    /// The baked data of a tree that has not been started yet.
    /// </summary>
    public class BakedBehaviorTree : IComponentData
    {
        public int StartEventConnectedIndex;        // The task that the start is connected to, or ushort.MaxValue.
        public bool StartEvaluation;
        public bool StartWhenEnabled;
        public string[] ReevaluateTaskSystems;      // The type names of the systems that the tree needs.
        public string[] InterruptTaskSystems;
        public string[] TraversalTaskSystems;
        public ulong[] TagStableTypeHashes;         // The stable type hash of each task's flag, by task index.
        public ulong[] ReevaluateFlagStableTypeHashes;  // The stable type hash of each reevaluate task's flag.
    }

    /// <summary>
    /// A baked tree that starts when its BehaviorTree is enabled.
    /// </summary>
    public struct DeferredBakedBehaviorTreeStart : IComponentData
    {
        public ushort StartEventConnectedIndex;
        public bool StartEvaluation;
    }
}
