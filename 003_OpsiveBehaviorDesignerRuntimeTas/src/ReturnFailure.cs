using Opsive.BehaviorDesigner.Runtime.Tasks;
using Opsive.GraphDesigner.Runtime;
using Opsive.Shared.Utility;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Decorators
{
    /// <summary>
    /// The return failure task will always return failure except when the child task is running.
    /// </summary>
    [NodeIcon("667a475ceee05824188a36b24ec8d392", "7dea4339f17b31b99111c70c1cea478b")]
    [Description("The return failure task will always return failure except when the child task is running.")]
    public class ReturnFailure : ECSDecoratorTask<ReturnFailureTaskSystem, ReturnFailureComponent, ReturnFailureFlag>, IParentNode
    {
        /// <summary>
        /// Returns the buffer element.
        /// </summary>
        /// <returns>The new buffer element.</returns>
        public override ReturnFailureComponent GetBufferElement() =>
            new ReturnFailureComponent
            {
                Index = RuntimeIndex,
            };
    }
}
