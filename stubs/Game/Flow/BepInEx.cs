// Stand-in for BepInEx (not available here): the plug-in base class and attribute, the Configuration namespace,
// and the Chainloader step that finds plug-in classes in a folder's assemblies and adds each to a kept GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }
}

namespace BepInEx.Configuration
{
    // Only the namespace is imported by the mod.
    public class ConfigFile
    {
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> LoadPlugins(string pluginFolder)
        {
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            if (!Directory.Exists(pluginFolder)) return plugins;
            string[] files = Directory.GetFiles(pluginFolder, "*.dll");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                Assembly asm = Load(file);
                if (asm == null) continue;
                foreach (Type t in TypesOf(asm))
                {
                    if (t == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    BepInPlugin info = t.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    GameObject go = new GameObject(info.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    plugins.Add((BaseUnityPlugin)go.AddComponent(t));
                }
            }
            return plugins;
        }

        // An assembly already loaded under the same name (the host's own references, or a plug-in the host
        // references directly) is reused rather than loaded a second time.
        static Assembly Load(string file)
        {
            try
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == name) return a;
                return Assembly.LoadFrom(file);
            }
            catch
            {
                return null;
            }
        }

        static Type[] TypesOf(Assembly asm)
        {
            try
            {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types;
            }
        }
    }
}
