// Stand-in for UnityEngine.SceneManagement (Unity engine): the namespace the plug-in names in a using line; one scene.
namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }
}
