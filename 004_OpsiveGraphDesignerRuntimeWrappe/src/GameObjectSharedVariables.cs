namespace Opsive.GraphDesigner.Runtime.Wrappers
{
    /// <summary>
    /// A wrapper for the game object shared variables.
    /// </summary>
    public class GameObjectSharedVariables : Variables.GameObjectSharedVariables
    {
    } // class GameObjectSharedVariables
} // namespace Opsive.GraphDesigner.Runtime.Wrappers
