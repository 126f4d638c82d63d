// Stand-in for UnityEngine.SceneManagement (engine not available here): one always-loaded scene holding every root GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal int m_Handle;
        public int handle { get { return m_Handle; } }
        public string name { get { return m_Handle != 0 ? "Sandbox" : null; } }
        public string path { get { return m_Handle != 0 ? "Assets/Scenes/Sandbox.unity" : null; } }
        public int buildIndex { get { return m_Handle != 0 ? 0 : -1; } }
        public bool isLoaded { get { return m_Handle != 0; } }
        public bool IsValid() { return m_Handle != 0; }
        public int rootCount { get { return GetRootGameObjects().Length; } }
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (var go in Host.s_gameObjects) if (!go.m_destroyed && go.m_transform.m_parent == null) l.Add(go);
            return l.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public override bool Equals(object o) { return o is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    public static class SceneManager
    {
        static readonly Scene s_scene = new Scene { m_Handle = 1 };
#pragma warning disable 67
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
#pragma warning restore 67
        public static int sceneCount { get { return 1; } }
        public static Scene GetActiveScene() { return s_scene; }
        public static Scene GetSceneAt(int index) { return s_scene; }
        public static bool SetActiveScene(Scene scene) { return scene == s_scene; }
    }
}
