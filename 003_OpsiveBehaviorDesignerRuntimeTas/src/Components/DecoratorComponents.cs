// The graph runtime's ECS job namespace that the Repeater imports. No type of this part is placed in it.
namespace Opsive.GraphDesigner.Runtime.ECS.Jobs { }

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Decorators
{
    using Unity.Entities;

    /// <summary>
    /// A Repeater task: it runs its child the number of times that its shared variables give.
    /// </summary>
    public struct RepeaterComponent : IBufferElementData
    {
        public ushort Index;
        public int RepeatCountVariableIndex;    // Indices into the SharedVariableElement buffer.
        public int RepeatForeverVariableIndex;
        public int EndOnFailureVariableIndex;
        public int CurrentCount;                // The run of the child, counted from 1.
    }

    /// <summary>The tree has Repeater tasks that run.</summary>
    public struct RepeaterFlag : IComponentData, IEnableableComponent { }

    /// <summary>
    /// A Return Failure task: it returns failure once its child has ended.
    /// </summary>
    public struct ReturnFailureComponent : IBufferElementData
    {
        public ushort Index;
    }

    /// <summary>The tree has Return Failure tasks that run.</summary>
    public struct ReturnFailureFlag : IComponentData, IEnableableComponent { }
}
