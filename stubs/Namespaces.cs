// Stand-in: the namespaces that src/ names in a `using` and calls nothing from. BehaviorDesigner.Runtime.Tasks
// is an engine plug-in (UIDisableInStable), UnityEngine.Networking a part of the engine (BundleManager).
// An empty namespace is only visible inside its own assembly, so this file is compiled into src/'s assembly.
namespace BehaviorDesigner.Runtime.Tasks { }
namespace UnityEngine.Networking { }
