// Stand-in for the Unity engine's scene management (UnityEngine.SceneManagement): one scene, which holds
// every live object.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public bool IsValid() => handle != 0;
    }
    public static class SceneManager { }
}
