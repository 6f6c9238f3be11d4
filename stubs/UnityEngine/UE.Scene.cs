// Stand-in for UnityEngine.SceneManagement: one loaded scene whose roots are the live parentless GameObjects.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal int m_Handle;
        public bool IsValid() => m_Handle != 0;
        public bool isLoaded => m_Handle != 0;
        public Il2CppReferenceArray<GameObject> GetRootGameObjects()
            => Object.FindAll(typeof(GameObject), true).Cast<GameObject>().Where(g => g.transform.parent == null).ToArray();
    }

    public static class SceneManager
    {
        /// <summary>
        /// This stub always reports one scene. Unity counts every loaded scene.
        /// </summary>
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => index == 0 ? new Scene { m_Handle = 1 } : throw new ArgumentException("Invalid scene index", nameof(index));
    }
}
