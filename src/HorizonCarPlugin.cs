/*
 * Sets the plugin up when BepInEx constructs it. Logging is pointed at the folder holding this
 * assembly, then asset import is initialised, content is built, Harmony patches from this assembly
 * are applied, and a manager object that survives scene loads is created. It then starts loading
 * model files, each path resolved against that same folder: one per car profile, the trailer
 * profile, four mech models with their rig definitions, and two wing meshes. An exception in any
 * of these steps is logged and ends the sequence.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
using ModdingForDummies.AssetManagement;

namespace HorizonCar
{
    [BepInPlugin("com.horizon.drivecar", "Horizon Drive Car", "1.0.0")]
    public class HorizonCarPlugin : BaseUnityPlugin
    {

        public HorizonCarPlugin()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Runs before the try block, so an exception thrown here is not caught by the handler
            // below.
            CarLog.Init(assemblyDir);

            try
            {
                AssetImporter.Initialize();

                // Runs before the loop that reads CarContent.Profiles.
                CarContent.Build();
                new Harmony("com.horizon.drivecar.harmony").PatchAll(Assembly.GetExecutingAssembly());

                GameObject managerGo = new GameObject("HorizonCarManager");
                // DontDestroyOnLoad keeps the manager and its added components alive across scene
                // changes.
                UnityEngine.Object.DontDestroyOnLoad(managerGo);
                managerGo.AddComponent<CarManager>();
                managerGo.AddComponent<GundamWarMode>();

                string dir = assemblyDir;
                // Start loading each profile model.
                foreach (CarProfile prof in CarContent.Profiles)
                {
                    string objPath = Path.Combine(dir, prof.ObjFile);
                    string mtlPath = Path.Combine(dir, prof.MtlFile);
                    CarModelFactory.StartLoad(prof, objPath, mtlPath);
                }
                // The trailer profile goes through the same factory, but outside the loop.
                CarProfile dayun = CarContent.DaYunTrailer;
                CarModelFactory.StartLoad(dayun, Path.Combine(dir, dayun.ObjFile), Path.Combine(dir, dayun.MtlFile));

                // Load the playable Gundam model.
                GundamModelFactory.StartLoad(
                    Path.Combine(dir, "gundam.obj"),
                    Path.Combine(dir, "gundam.mtl"),
                    Path.Combine(dir, "gundam_rigdef.json"));

                // StrikeFreedom mod model.
                StrikeFreedomModelFactory.StartLoad(
                    Path.Combine(dir, "strikefreedom.obj"),
                    Path.Combine(dir, "strikefreedom.mtl"),
                    Path.Combine(dir, "strikefreedom_rigdef.json"));

                ZakuModelFactory.StartLoad(
                    Path.Combine(dir, "zaku.obj"),
                    Path.Combine(dir, "zaku.mtl"),
                    Path.Combine(dir, "zaku_rigdef.json"));

                ZakuIIIModelFactory.StartLoad(
                    Path.Combine(dir, "zak3.obj"),
                    Path.Combine(dir, "zak3.mtl"),
                    Path.Combine(dir, "zak3_rigdef.json"));

                // Wing geometry meshes.
                StrikeFreedomWingModel.Open.StartLoad(Path.Combine(dir, "wing_expanded.sfwmesh"));
                StrikeFreedomWingModel.Funnel.StartLoad(Path.Combine(dir, "wing_funnel.sfwmesh"));
                CarLog.Log("Horizon Drive Car plugin initialized (with drivable gundam)");
            }
            catch (Exception e)
            {
                // Every step after the one that threw is skipped, including later loads and the
                // success log line.
                CarLog.Error("Plugin init failed: " + e);
            }
        }
    }
}
