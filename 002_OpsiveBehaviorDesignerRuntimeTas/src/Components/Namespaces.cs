// The graph runtime's ECS namespaces that the task systems import. No type of these parts is placed in them.
namespace Opsive.GraphDesigner.Runtime.ECS { }
namespace Opsive.GraphDesigner.Runtime.ECS.Services { }
