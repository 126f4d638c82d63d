// Stand-in for the game's game-mode side (game not available here): GameModeService, BaseGameMode with its team
// layouts and DecideWinner, the sandbox mode, level layout slots, runtime references and the campaign mode flag.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Landfall.TABS.GameState;

namespace Landfall.TABS.GameMode
{
    public class GameModeService
    {
        public BaseGameMode CurrentGameMode { get; internal set; }
    }

    public class TeamLayouts
    {
        readonly Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>> _layouts =
            new Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>>();

        public List<TABSCampaignLevelAsset.TABSLayoutUnit> GetTeamLayout(Team team)
        {
            List<TABSCampaignLevelAsset.TABSLayoutUnit> list;
            if (!_layouts.TryGetValue(team, out list))
            {
                list = new List<TABSCampaignLevelAsset.TABSLayoutUnit>();
                _layouts[team] = list;
            }
            return list;
        }

        internal void Clear()
        {
            _layouts.Clear();
        }
    }

    public abstract class BaseGameMode : MonoBehaviour
    {
        public TeamLayouts TeamLayouts = new TeamLayouts();
        protected bool _winnerDecided;

        // Patched by the mod (a prefix may skip it); the original decides the winner from the living units.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecideWinner()
        {
            int red, blue;
            CountAlive(out red, out blue);
            _winnerDecided = true;
            string result = red > 0 && blue == 0 ? "Red" : blue > 0 && red == 0 ? "Blue" : "nobody";
            Debug.Log("[Game] Battle over, winner: " + result);
        }

        protected static void CountAlive(out int red, out int blue)
        {
            red = 0;
            blue = 0;
            foreach (Unit u in Object.FindObjectsOfType<Unit>())
            {
                if (u.data != null && u.data.Dead) continue;
                if (u.Team == Team.Red) red++;
                else blue++;
            }
        }
    }

    // The sandbox: while in battle, the match is decided once one team has no living units.
    public class SandboxGameMode : BaseGameMode
    {
        Landfall.TABS.GameState.GameState _lastState = Landfall.TABS.GameState.GameState.PlacementState;

        void Update()
        {
            GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm == null) return;
            Landfall.TABS.GameState.GameState state = gsm.GameState;
            if (state != _lastState)
            {
                _lastState = state;
                _winnerDecided = false;
            }
            if (state != Landfall.TABS.GameState.GameState.BattleState || _winnerDecided) return;
            int red, blue;
            CountAlive(out red, out blue);
            if (red == 0 || blue == 0) DecideWinner();
        }
    }
}

namespace Landfall.TABS
{
    public enum GameModeState
    {
        Campaign,
        Sandbox
    }

    public static class CampaignPlayerDataHolder
    {
        public static GameModeState CurrentGameModeState;
    }

    public class RuntimeReference
    {
        internal readonly int Id;

        internal RuntimeReference(int id)
        {
            Id = id;
        }
    }

    public class RuntimeReferenceService
    {
        readonly Dictionary<int, Object> _targets = new Dictionary<int, Object>();
        int _next = 1;

        internal RuntimeReference Register(Object target)
        {
            RuntimeReference r = new RuntimeReference(_next++);
            _targets[r.Id] = target;
            return r;
        }

        public T GetReferenceTarget<T>(RuntimeReference reference) where T : class
        {
            Object o;
            if (reference == null || !_targets.TryGetValue(reference.Id, out o) || o == null) return null;
            return o as T;
        }
    }

    public class TABSCampaignLevelAsset
    {
        public class TABSLayoutUnit
        {
            public UnitBlueprint m_unitBlueprint;
            public Vector3 m_position;
            public Quaternion m_rotation;
            public RuntimeReference RuntimeReference;
        }
    }

    // The sandbox placement screen: ends a battle by clearing the field and, once the old units are gone,
    // spawning the placed layout again.
    public class PlacementUI : MonoBehaviour
    {
        readonly List<Unit> _leaving = new List<Unit>();
        bool _respawnPending;

        public void ShowClearUIOnlyForPlayer(TFBGames.Player player)
        {
        }

        public void EndBattle()
        {
            CameraAbilityPossess cap = FindObjectOfType<CameraAbilityPossess>();
            if (cap != null && cap.currentUnit != null) cap.ExitUnit();
            _leaving.Clear();
            foreach (Unit u in FindObjectsOfType<Unit>())
            {
                _leaving.Add(u);
                u.DestroyUnit();
            }
            _respawnPending = true;
            GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm != null) gsm.EnterPlacementState();
        }

        void Update()
        {
            if (!_respawnPending) return;
            foreach (Unit u in _leaving)
                if (u != null) return;
            _respawnPending = false;
            _leaving.Clear();
            GameWorld.RespawnLayouts();
        }
    }
}

namespace TFBGames
{
    public enum Player
    {
        Invalid = -1
    }
}

namespace Landfall.TABS.WinConditions
{
    // Only the namespace is imported by the mod.
    public class WinConditionTeamDead
    {
    }
}

namespace Landfall.TABS.Workshop
{
    // Only the namespace is imported by the mod.
    public class WorkshopContent
    {
    }
}
