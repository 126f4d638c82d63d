// Stand-in only (no counterpart in the game): the start of the game stand-in used by the example and the tests
// (flat ground, main camera with the possess camera, sandbox mode in placement, services, the sound player,
// vanilla database), unit placement into the sandbox layout, and the clearing of units.
using UnityEngine;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;

namespace Landfall.TABS
{
    public static class GameWorld
    {
        public static void Start(string rootPath)
        {
            Host.Reset();
            ServiceLocator.Clear();
            ModdingForDummies.Utilities.rootPath = rootPath;
            CampaignPlayerDataHolder.CurrentGameModeState = GameModeState.Sandbox;

            GameObject ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -1f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 2f, 2000f);

            GameObject cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.transform.SetPositionAndRotation(new Vector3(0f, 10f, -18f), Quaternion.Euler(25f, 0f, 0f));
            cam.AddComponent<Camera>();
            cam.AddComponent<PossesionCamera>();
            cam.AddComponent<MouseLook>();
            cam.AddComponent<CameraAbilityPossess>();
            GameObject possessUi = new GameObject("PossessUI");
            possessUi.transform.SetParent(cam.transform, false);
            possessUi.AddComponent<CodeAnimation>();
            cam.AddComponent<CameraAbilityPossessUI>().UI = possessUi;

            GameStateManager gsm = new GameStateManager();
            gsm.EnterPlacementState();
            ServiceLocator.RegisterService(gsm);
            SandboxGameMode mode = new GameObject("GameMode").AddComponent<SandboxGameMode>();
            ServiceLocator.RegisterService(new GameModeService { CurrentGameMode = mode });
            ServiceLocator.RegisterService(new RuntimeReferenceService());
            new GameObject("PlacementUI").AddComponent<PlacementUI>();
            new GameObject("SoundPlayer").AddComponent<SoundPlayer>();

            VanillaContent.Install();
        }

        // Spawns the unit as the placement screen does and records it in its team's layout.
        public static Unit Place(UnitBlueprint bp, Vector3 pos, Team team)
        {
            Quaternion rot = team == Team.Red ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
            TABSCampaignLevelAsset.TABSLayoutUnit slot = new TABSCampaignLevelAsset.TABSLayoutUnit
            {
                m_unitBlueprint = bp,
                m_position = pos,
                m_rotation = rot
            };
            Unit unit = SpawnSlot(slot, team);
            TeamLayouts layouts = Layouts();
            if (layouts != null) layouts.GetTeamLayout(team).Add(slot);
            return unit;
        }

        // Destroys every unit at once, empties the layouts and returns to placement.
        public static void ClearUnits()
        {
            CameraAbilityPossess cap = Object.FindObjectOfType<CameraAbilityPossess>();
            if (cap != null) cap.ExitUnit();
            foreach (Unit u in Object.FindObjectsOfType<Unit>()) Object.DestroyImmediate(u.gameObject);
            TeamLayouts layouts = Layouts();
            if (layouts != null) layouts.Clear();
            GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm != null) gsm.EnterPlacementState();
        }

        internal static void RespawnLayouts()
        {
            TeamLayouts layouts = Layouts();
            if (layouts == null) return;
            foreach (Team team in new[] { Team.Red, Team.Blue })
                foreach (TABSCampaignLevelAsset.TABSLayoutUnit slot in layouts.GetTeamLayout(team))
                    SpawnSlot(slot, team);
        }

        static Unit SpawnSlot(TABSCampaignLevelAsset.TABSLayoutUnit slot, Team team)
        {
            Unit unit;
            slot.m_unitBlueprint.Spawn(slot.m_position, slot.m_rotation, team, out unit, 1f, false, true, 0, null);
            RuntimeReferenceService refs = ServiceLocator.GetService<RuntimeReferenceService>();
            if (refs != null && unit != null) slot.RuntimeReference = refs.Register(unit);
            return unit;
        }

        static TeamLayouts Layouts()
        {
            GameModeService service = ServiceLocator.GetService<GameModeService>();
            return service != null && service.CurrentGameMode != null ? service.CurrentGameMode.TeamLayouts : null;
        }
    }
}
