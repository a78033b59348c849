namespace Opsive.GraphDesigner.Runtime.Variables
{
    using UnityEngine;

    /// <summary>
    /// The shared variables of a game object.
    /// </summary>
    public class GameObjectSharedVariables : MonoBehaviour
    {
        public SharedVariable[] SharedVariables { get; set; }
    }

    /// <summary>
    /// The shared variables of a scene.
    /// </summary>
    public class SceneSharedVariables : MonoBehaviour
    {
        public SharedVariable[] SharedVariables { get; set; }
    }

    /// <summary>
    /// The shared variables of the project.
    /// </summary>
    public class ProjectSharedVariables : ScriptableObject
    {
        public SharedVariable[] SharedVariables { get; set; }
    }
}
