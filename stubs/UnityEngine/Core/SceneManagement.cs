// Stand-in for UnityEngine.SceneManagement (engine not available here): an empty namespace for src's using directives.
namespace UnityEngine.SceneManagement
{
    internal static class SceneManagementNamespace { }
}
