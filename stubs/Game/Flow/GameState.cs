// Stand-in for the game's state machine (Landfall.TABS.GameState) and ServiceLocator (game not available here):
// a placement/battle state holder and a type-keyed service registry.
using System;
using System.Collections.Generic;

namespace Landfall.TABS.GameState
{
    public enum GameState
    {
        PlacementState,
        BattleState
    }

    public class GameStateManager
    {
        public GameState GameState { get; private set; } = GameState.PlacementState;

        public void EnterBattleState()
        {
            GameState = GameState.BattleState;
        }

        public void EnterPlacementState()
        {
            GameState = GameState.PlacementState;
        }
    }
}

namespace Landfall.TABS
{
    public static class ServiceLocator
    {
        static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static void RegisterService<T>(T service) where T : class
        {
            _services[typeof(T)] = service;
        }

        public static T GetService<T>() where T : class
        {
            object s;
            return _services.TryGetValue(typeof(T), out s) ? (T)s : null;
        }

        internal static void Clear()
        {
            _services.Clear();
        }
    }
}
