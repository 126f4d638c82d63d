/*
 * Runs a wave-survival minigame inside sandbox battles and keeps a per-name score table on disk.
 * F1 toggles the overlay and name entry, F2 validates the placed red team and starts WarRoutine,
 * and F3 calls EndWar. WarRoutine drives the game into battle, possesses a red mech through
 * CarManager, then spawns nine blue waves in turn. It waits for each wave to die and awards points
 * only if NoteDeath saw the possessed unit land a kill. Two Harmony patches read the static
 * BlockWinner flag: one suppresses the normal winner decision and the other forwards deaths to
 * NoteDeath. OnGUI draws the score panel, leaderboard, wave status, banner and name dialog from
 * the same fields the routine updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using ModdingForDummies;

namespace HorizonCar
{
    /// <summary>
    /// High Gundam War, started with F2 during sandbox placement. The player picks a name (F1),
    /// takes over a red mech and fights 9 enemy waves; the last wave is the hidden Cthulhu unit.
    /// A wave in which the player lands a kill awards its points, which are kept in a local
    /// leaderboard file.
    /// </summary>
    public class GundamWarMode : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object, so a newer
        /// instance is never nulled by an older one being destroyed. The static patches reach the
        /// live war through it.
        /// </summary>
        public static GundamWarMode Instance { get; private set; }

        // While true, the DecideWinner patch keeps the match from being decided, so the war
        // drives every wave itself. Set when the war starts and cleared when it ends.
        public static bool BlockWinner;

        /// <summary>
        /// Banner and status-bar title for each wave, indexed by wave number 0..8. It has WaveCount
        /// entries and must stay aligned with WaveRewards and the cases in BuildWave.
        /// </summary>
        static readonly string[] WaveTitles =
        {
            "10 辆坦克",
            "独角兽高达",
            "扎古II",
            "扎古III",
            "扎古II + 扎古III",
            "2 台扎古II + 2 台扎古III",
            "强袭自由高达",
            "强袭自由 + 扎古II + 扎古III",
            "克苏鲁（隐藏兵种）",
        };

        /// <summary>
        /// Points for each wave, in the same order as WaveTitles. A war in which the player scores
        /// every wave earns 100+500+1000+1000+3000+5000+10000+20000+200000 = 240600 in total.
        /// </summary>
        static readonly int[] WaveRewards =
        {
            100, 500, 1000, 1000, 3000, 5000, 10000, 20000, 200000,
        };

        const int WaveCount = 9;

        /// <summary>
        /// Both services are looked up lazily, by TickServices once a second and on demand by
        /// GetGsm and GetGameMode, because lookups can fail or return null early on.
        /// </summary>
        GameStateManager _gsm;
        GameModeService _gameModeService;
        PlacementUI _placementUI;
        float _serviceTimer;

        /// <summary>
        /// Null until a name is confirmed. Starting a war and showing the score panels both require
        /// it.
        /// </summary>
        string _playerName;
        int _score;
        /// <summary>
        /// Whole leaderboard keyed by player name. It is loaded in Awake and rewritten to disk in
        /// full on every change.
        /// </summary>
        readonly Dictionary<string, int> _scores = new Dictionary<string, int>();
        bool _uiShown;

        bool _nameOpen;
        string _nameInput = "";
        bool _focusName;
        string _nameHint;
        float _nameHintUntil;

        /// <summary>
        /// True from the start of WarRoutine until EndWar or ResetWarState. The wave loop,
        /// NoteDeath and the GUI all check it.
        /// </summary>
        bool _active;
        /// <summary>
        /// Set only once the battle state has actually been reached. Update's leave-battle check
        /// needs it, or the war would be reset during the placement-to-battle switch.
        /// </summary>
        bool _battleSeen;
        /// <summary>
        /// -1 means no wave is running. Otherwise it holds 0..8 and is used to index WaveTitles in
        /// the status bar.
        /// </summary>
        int _waveIndex = -1;
        Coroutine _routine;
        /// <summary>
        /// Reset by SpawnWave and set by NoteDeath. It decides whether the wave's reward is paid.
        /// </summary>
        bool _wavePlayerKilled;
        /// <summary>
        /// Blue units spawned for the current wave. WaveAlive, the status bar, NoteDeath and
        /// ClearWaveUnits all read it.
        /// </summary>
        readonly List<Unit> _waveUnits = new List<Unit>();
        /// <summary>
        /// Red mechs that count as the player's side. They are filled from the layout and by
        /// ScanRedGundam's fallback, and AllRedGundamsDead prunes them.
        /// </summary>
        readonly List<Unit> _redGundams = new List<Unit>();

        Vector3 _arenaCenter;
        UnitBlueprint _bpTank;
        UnitBlueprint _bpGundam;
        UnitBlueprint _bpStrikeFreedom;
        UnitBlueprint _bpZaku;
        UnitBlueprint _bpZakuIII;
        UnitBlueprint _bpCthulhu;

        string _bannerText;
        float _bannerUntil;

        Font _font;
        GUIStyle _titleStyle, _labelStyle, _smallStyle, _centerStyle, _rightStyle, _fieldStyle, _buttonStyle;

        sealed class WaveEntry
        {
            public UnitBlueprint Bp;
            public int Count;
            public string Name;
        }

        void Awake()
        {
            Instance = this;
            LoadScores();
        }

        void Start()
        {
            try
            {
                // Tries the listed OS fonts at size 18. A null font leaves the styles on the
                // default skin font, which EnsureStyles handles.
                _font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "Arial" }, 18);
            }
            catch
            {
                _font = null;
            }
        }

        void OnDestroy()
        {
            // BlockWinner is static, so it outlives this component; clearing it stops the
            // DecideWinner patch from blocking matches after the mode is gone.
            if (BlockWinner)
                BlockWinner = false;
            if (Instance == this)
                Instance = null;
        }

        void Update()
        {
            TickServices();

            // F1 is checked before the name-panel guard so the same key can close the dialog while
            // it is open.
            if (Input.GetKeyDown(KeyCode.F1))
            {
                TogglePanel();
                return;
            }

            // While the name dialog is open, F2 and F3 are ignored.
            if (_nameOpen)
                return;

            if (Input.GetKeyDown(KeyCode.F2))
            {
                TryStartWar();
                return;
            }

            if (Input.GetKeyDown(KeyCode.F3))
            {
                if (_active)
                    EndWar(true);
                else
                    ShowBanner("当前不在高达战中，按 F2 开始", 2f);
                return;
            }

            // The game left battle while the war was running: drop the war state.
            if (_active && _battleSeen && _gsm != null && _gsm.GameState != GameState.BattleState)
                ResetWarState();
        }

        void TickServices()
        {
            // Stops polling once both services are cached. Until then it retries at most once per
            // real-time second, unaffected by time scale, and swallows lookup exceptions.
            if (_gsm != null && _gameModeService != null)
                return;
            _serviceTimer -= Time.unscaledDeltaTime;
            if (_serviceTimer > 0f)
                return;
            _serviceTimer = 1f;

            try
            {
                if (_gsm == null)
                    _gsm = ServiceLocator.GetService<GameStateManager>();
            }
            catch
            {
            }

            try
            {
                if (_gameModeService == null)
                    _gameModeService = ServiceLocator.GetService<GameModeService>();
            }
            catch
            {
            }
        }

        void TogglePanel()
        {
            // Three outcomes. An open dialog closes. A visible overlay with a confirmed name
            // hides. Otherwise the overlay is shown, and the dialog opens if no name exists.
            // Example: with no name, the first press shows both. The second press closes only the
            // dialog. The third press, with the overlay still shown and no name, reopens it.
            if (_nameOpen)
            {
                _nameOpen = false;
                return;
            }

            if (_uiShown && _playerName != null)
            {
                _uiShown = false;
                return;
            }

            _uiShown = true;

            if (_playerName == null)
                OpenNamePanel();
        }

        void OpenNamePanel()
        {
            // Pre-fills the field with the current name, so reopening allows editing.
            _nameInput = _playerName ?? "";
            _nameOpen = true;
            _focusName = true;
            _nameHint = null;
        }

        void ConfirmName()
        {
            // Whitespace-only input is rejected with a hint shown for two seconds of real time.
            string n = _nameInput != null ? _nameInput.Trim() : "";
            if (n.Length == 0)
            {
                _nameHint = "名字不能为空";
                _nameHintUntil = Time.unscaledTime + 2f;
                return;
            }

            // Tabs and line breaks would corrupt the tab-separated, one-line-per-name score file,
            // so they become spaces. The cut to 16 characters matches the TextField limit.
            n = n.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
            if (n.Length > 16)
                n = n.Substring(0, 16);

            _playerName = n;

            int prior;
            // Entering an existing name inherits its stored score; a new name starts at 0 and is
            // saved right away so it appears on the leaderboard.
            _score = _scores.TryGetValue(n, out prior) ? prior : 0;
            _scores[n] = _score;
            SaveScores();

            _nameOpen = false;
            _uiShown = true;
            ShowBanner("欢迎，" + n + "！积分：" + _score, 2.5f);
        }

        /// <summary>
        /// Stored in the modding utilities' root path as UTF-8 text, one "name&lt;TAB&gt;points"
        /// line per player.
        /// </summary>
        string ScoreFile => Path.Combine(Utilities.rootPath, "gundam_war_scores.txt");

        void LoadScores()
        {
            try
            {
                if (!File.Exists(ScoreFile))
                    return;
                string[] lines = File.ReadAllLines(ScoreFile, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrEmpty(line))
                        continue;
                    // The last tab splits name from points. A value of 0 (empty name) or -1 (no
                    // tab) skips the line, and a non-numeric value is ignored. If a name repeats,
                    // the later line wins.
                    int tab = line.LastIndexOf('\t');
                    if (tab <= 0)
                        continue;
                    string name = line.Substring(0, tab).Trim();
                    int pts;
                    if (name.Length == 0)
                        continue;
                    if (int.TryParse(line.Substring(tab + 1).Trim(), out pts))
                        _scores[name] = pts;
                }
                // Any exception is logged and whatever entries were parsed before it are kept.
                CarLog.Log("[War] loaded " + _scores.Count + " leaderboard entries");
            }
            catch (Exception ex)
            {
                CarLog.Error("[War] score load failed: " + ex.Message);
            }
        }

        void SaveScores()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, int> kv in _scores)
                    sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
                // Rewrites the whole file each time, in dictionary order, without a byte-order
                // mark. Failures are only logged, so in-memory scores stay correct even if the
                // disk copy lags.
                File.WriteAllText(ScoreFile, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                CarLog.Error("[War] score save failed: " + ex.Message);
            }
        }

        void AddScore(int amount)
        {
            // The running total always grows; it is only persisted when a name is set.
            _score += amount;
            if (_playerName != null)
            {
                _scores[_playerName] = _score;
                SaveScores();
            }
        }

        void TryStartWar()
        {
            // Checks run in a fixed order: not already running, named, sandbox mode, placement
            // state, and a non-empty red layout. Each failure shows a banner except missing
            // services, which return silently.
            if (_active)
            {
                ShowBanner("高达战正在进行，按 F3 结束战斗", 2.5f);
                return;
            }

            if (_playerName == null)
            {
                ShowBanner("请先按 F1 取一个名字", 2.5f);
                return;
            }

            if (CampaignPlayerDataHolder.CurrentGameModeState != GameModeState.Sandbox)
            {
                ShowBanner("高达战只能在沙盒模式进行", 2.5f);
                return;
            }

            GameStateManager gsm = GetGsm();
            if (gsm == null)
                return;
            if (gsm.GameState != GameState.PlacementState)
            {
                ShowBanner("请在布阵阶段按 F2 开始高达战", 2.5f);
                return;
            }

            BaseGameMode gameMode = GetGameMode();
            if (gameMode == null)
                return;
            // Red is the player's side: its placed layout is what gets possessed, and waves spawn
            // as Blue.
            var layout = gameMode.TeamLayouts.GetTeamLayout(Team.Red);
            if (layout == null || layout.Count == 0)
            {
                ShowBanner("玩家方（红方）还没有放置可驾驶机甲", 3f);
                return;
            }

            // The whole red team must be mechs the player can actually drive.
            for (int i = 0; i < layout.Count; i++)
            {
                var slot = layout[i];
                if (!CarContent.IsAnyMechBlueprint(slot != null ? slot.m_unitBlueprint : null))
                {
                    ShowBanner("玩家方只能放置可驾驶机甲（独角兽高达 / 强袭自由 / 扎古II / 扎古III），才能开始高达战", 3.5f);
                    return;
                }
            }

            // Blueprints are cached across wars; only those still null are looked up again.
            ResolveBlueprints();
            _placementUI = FindObjectOfType<PlacementUI>();

            _waveUnits.Clear();
            _redGundams.Clear();
            _waveIndex = -1;
            _battleSeen = false;
            // A first estimate of the arena centre. WarRoutine recomputes it after possession,
            // before any wave spawns.
            _arenaCenter = FindArenaCenter();
            // Filled before the routine starts, so ScanRedGundam can prefer these layout units
            // over a scene-wide search.
            CollectLayoutUnits(layout);
            _routine = StartCoroutine(WarRoutine());
        }

        // Resolves the placed layout units through the runtime reference service.
        void CollectLayoutUnits(List<TABSCampaignLevelAsset.TABSLayoutUnit> layout)
        {
            try
            {
                // A placed slot only becomes a Unit through its runtime reference. Slots without
                // one are skipped, and duplicates are not added twice.
                var refs = ServiceLocator.GetService<RuntimeReferenceService>();
                if (refs == null)
                    return;
                for (int i = 0; i < layout.Count; i++)
                {
                    var slot = layout[i];
                    if (slot == null || slot.RuntimeReference == null)
                        continue;
                    Unit u = refs.GetReferenceTarget<Unit>((RuntimeReference)slot.RuntimeReference);
                    if (u != null && !_redGundams.Contains(u))
                        _redGundams.Add(u);
                }

                CarLog.Log("[War] layout units resolved: " + _redGundams.Count);
            }
            catch (Exception ex)
            {
                CarLog.Error("[War] layout resolve failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Same lazy lookup as TickServices, but immediate, for callers that need the manager now.
        /// </summary>
        GameStateManager GetGsm()
        {
            if (_gsm == null)
            {
                try
                {
                    _gsm = ServiceLocator.GetService<GameStateManager>();
                }
                catch
                {
                }
            }
            return _gsm;
        }

        BaseGameMode GetGameMode()
        {
            if (_gameModeService == null)
            {
                try
                {
                    _gameModeService = ServiceLocator.GetService<GameModeService>();
                }
                catch
                {
                }
            }
            // Null when the service is missing or has no current mode; callers treat that as
            // "cannot start".
            return _gameModeService != null ? _gameModeService.CurrentGameMode : null;
        }

        IEnumerator WarRoutine()
        {
            // Both flags go up before battle starts, so the DecideWinner patch is already active
            // when the game enters battle.
            _active = true;
            BlockWinner = true;

            // Clear the placement UI and enter battle through the game state manager.
            GameStateManager gsm = GetGsm();
            if (gsm != null && gsm.GameState != GameState.BattleState)
            {
                if (_placementUI != null)
                {
                    try
                    {
                        // Clears the placement UI before entering battle through the state
                        // manager; a failure here is ignored and battle is entered anyway.
                        _placementUI.ShowClearUIOnlyForPlayer(TFBGames.Player.Invalid);
                    }
                    catch
                    {
                    }
                }
                gsm.EnterBattleState();
            }

            float waited = 0f;
            // Waits up to 2 seconds of real time for the state to become Battle. _battleSeen
            // records whether it did.
            while (waited < 2f && gsm != null && gsm.GameState != GameState.BattleState)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            _battleSeen = gsm != null && gsm.GameState == GameState.BattleState;

            ShowBanner("正在进入高达……", 3f);

            Unit player = null;
            bool possessed = false;
            waited = 0f;
            // Retries possession every 0.35 s of real time until about 6 s have passed, roughly 18
            // attempts. Each scan may add fallback red mechs to _redGundams. Units can appear a
            // little after battle begins, which is why it retries.
            while (waited < 6f)
            {
                player = ScanRedGundam(true);
                if (player != null && CarManager.Instance != null && CarManager.Instance.ForceEnterMech(player))
                {
                    possessed = true;
                    break;
                }
                waited += 0.35f;
                yield return new WaitForSecondsRealtime(0.35f);
            }

            _arenaCenter = FindArenaCenter();

            // Failing to possess does not stop the war; the waves still run, though kills then
            // cannot be credited to a player unit.
            if (!possessed)
            {
                CarLog.Error("[War] could not possess a red Gundam");
                ShowBanner("未能进入高达：请确认红方放置了可驾驶机甲", 3f);
            }

            for (int c = 3; c >= 1; c--)
            {
                ShowBanner(c + " 秒后第一波敌人", 1.05f);
                yield return new WaitForSecondsRealtime(1f);
            }

            for (int wave = 0; wave < WaveCount; wave++)
            {
                // _active is checked around every wait, because F3 or a state reset can end the
                // war between frames.
                if (!_active)
                    yield break;

                _waveIndex = wave;
                SpawnWave(wave);
                ShowBanner("第 " + (wave + 1) + " 波：" + WaveTitles[wave] + "（" + WaveRewards[wave] + " 分）", 2.5f);

                // Polls every 0.25 s of real time. A wave with no living tracked unit, including
                // one where every spawn failed, ends at once. It counts as not scored.
                while (WaveAlive())
                {
                    if (!_active)
                        yield break;
                    // All red mechs dead ends the war and returns to placement after a 2 s pause.
                    // Points from earlier waves are already saved.
                    if (AllRedGundamsDead())
                    {
                        ShowBanner("高达全灭，战斗结束 · 最终积分：" + _score, 3f);
                        yield return new WaitForSecondsRealtime(2f);
                        EndWar(true);
                        yield break;
                    }
                    yield return new WaitForSecondsRealtime(0.25f);
                }

                int reward = WaveRewards[wave];
                string result;
                // The reward needs at least one kill by the possessed unit in this wave. Example:
                // in wave 5, if teammates kill one Zaku and the player kills another, the full
                // 3000 is paid.
                if (_wavePlayerKilled)
                {
                    result = "亲自击杀，获得 " + reward + " 积分（总计 " + (_score + reward) + "）";
                    AddScore(reward);
                }
                else
                {
                    result = "全部由队友击杀，本波不计分";
                }

                _waveUnits.Clear();

                // After the last wave there is no countdown, only a long banner asking for F3.
                if (wave >= WaveCount - 1)
                {
                    ShowBanner("全部 " + WaveCount + " 波敌人已清除！" + result + " · 最终积分：" + _score + " · 按 F3 结束战斗", 20f);
                }
                else
                {
                    for (int c = 3; c >= 1; c--)
                    {
                        ShowBanner("第 " + (wave + 1) + " 波清空，" + result + " · " + c + " 秒后第 " + (wave + 2) + " 波", 1.05f);
                        yield return new WaitForSecondsRealtime(1f);
                    }
                }
            }

            // Keeps the status bar on the last wave while the routine idles until EndWar or
            // ResetWarState clears _active.
            _waveIndex = WaveCount - 1;
            while (_active)
                yield return null;
        }

        void SpawnWave(int index)
        {
            _waveUnits.Clear();
            // Clearing the kill flag here scopes player credit to this wave only.
            _wavePlayerKilled = false;
            List<WaveEntry> plan = BuildWave(index);
            // The total counts only entries whose blueprint was found, so ring spacing matches
            // what is actually spawned.
            int total = 0;
            for (int i = 0; i < plan.Count; i++)
                total += plan[i].Count;

            int slot = 0;
            for (int i = 0; i < plan.Count; i++)
            {
                WaveEntry entry = plan[i];
                for (int n = 0; n < entry.Count; n++)
                {
                    Vector3 pos = RingPosition(_arenaCenter, slot, total, index);
                    slot++;

                    try
                    {
                        Unit u;
                        // Spawned on Team.Blue. Only units that come back non-null are tracked; a
                        // throwing spawn is logged and the rest of the wave continues.
                        entry.Bp.Spawn(pos, Quaternion.identity, Team.Blue, out u, 1f, false, true, 0, null);
                        if (u != null)
                        {
                            _waveUnits.Add(u);
                            CarLog.Log("[War] wave " + (index + 1) + " spawned " + entry.Name + " at " + pos.ToString("F1"));
                        }
                    }
                    catch (Exception ex)
                    {
                        CarLog.Error("[War] spawn " + entry.Name + " failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a wave number into blueprint, count and display-name entries. Any index outside
        /// 0..8 gives an empty list.
        /// </summary>
        List<WaveEntry> BuildWave(int index)
        {
            List<WaveEntry> list = new List<WaveEntry>();
            switch (index)
            {
                case 0:
                    Add(list, _bpTank, 10, "坦克");
                    break;
                case 1:
                    Add(list, _bpGundam, 1, "独角兽高达");
                    break;
                case 2:
                    Add(list, _bpZaku, 1, "扎古II");
                    break;
                case 3:
                    Add(list, _bpZakuIII, 1, "扎古III");
                    break;
                case 4:
                    Add(list, _bpZaku, 1, "扎古II");
                    Add(list, _bpZakuIII, 1, "扎古III");
                    break;
                case 5:
                    Add(list, _bpZaku, 2, "扎古II");
                    Add(list, _bpZakuIII, 2, "扎古III");
                    break;
                case 6:
                    Add(list, _bpStrikeFreedom, 1, "强袭自由高达");
                    break;
                case 7:
                    Add(list, _bpStrikeFreedom, 1, "强袭自由高达");
                    Add(list, _bpZaku, 1, "扎古II");
                    Add(list, _bpZakuIII, 1, "扎古III");
                    break;
                case 8:
                    // The hidden unit.
                    Add(list, _bpCthulhu, 1, "克苏鲁");
                    break;
            }

            // Entries with a missing blueprint are dropped; Add has already logged them.
            list.RemoveAll(delegate(WaveEntry e) { return e.Bp == null; });
            return list;
        }

        static void Add(List<WaveEntry> list, UnitBlueprint bp, int count, string name)
        {
            // Logs the missing blueprint by name so the startup blueprint log and the wave log can
            // be matched.
            if (bp == null)
            {
                CarLog.Error("[War] missing blueprint: " + name);
                return;
            }
            list.Add(new WaveEntry { Bp = bp, Count = count, Name = name });
        }

        Vector3 RingPosition(Vector3 center, int slot, int total, int wave)
        {
            // Spreads units evenly on a circle, rotated 23° more each wave. The radius is 20 for
            // more than 6 units, 10 for 3 to 6, and 4 for 1 or 2. Example: wave 0, 10 tanks, slot
            // 3 gives 36*3 = 108° at radius 20. Wave 1 with one unit sits at 23° and radius 4, so
            // x is about +3.68 and z about +1.56 from the centre.
            float ang = (total <= 1 ? 0f : (360f / total) * slot) + wave * 23f;
            float radius = total > 6 ? 20f : (total > 2 ? 10f : 4f);
            float x = center.x + Mathf.Cos(ang * Mathf.Deg2Rad) * radius;
            float z = center.z + Mathf.Sin(ang * Mathf.Deg2Rad) * radius;
            // Probes the ground from 40 above the centre and lifts the spawn 0.4 above the hit, so
            // units start just over the surface.
            float ground = GroundAt(x, z, center.y + 40f);
            return new Vector3(x, ground + 0.4f, z);
        }

        bool WaveAlive()
        {
            for (int i = 0; i < _waveUnits.Count; i++)
            {
                Unit u = _waveUnits[i];
                // Destroyed or data-less units count as not alive, so a wave can end when its
                // units are removed rather than killed.
                if (u == null || u.data == null)
                    continue;
                if (!u.data.Dead)
                    return true;
            }
            return false;
        }

        bool AllRedGundamsDead()
        {
            // Destroyed entries are pruned first; any tracked mech still alive means the war goes
            // on.
            _redGundams.RemoveAll(delegate(Unit u) { return u == null; });
            for (int i = 0; i < _redGundams.Count; i++)
            {
                Unit u = _redGundams[i];
                if (u.data != null && !u.data.Dead)
                    return false;
            }

            // Also checks every red unit registered in the four rig lists. The result is true only
            // if at least one red mech was found and every one found is dead. With none found it
            // returns false, so the war is never ended just because nothing could be located.
            bool any = _redGundams.Count > 0;
            var dataRigs = GundamRig.All;
            for (int i = 0; i < dataRigs.Count; i++)
            {
                var g = dataRigs[i];
                if (g == null || g.Unit == null || g.Data == null || g.Unit.Team != Team.Red)
                    continue;
                any = true;
                if (!g.Data.Dead)
                    return false;
            }

            var sfs = StrikeFreedomRig.All;
            for (int i = 0; i < sfs.Count; i++)
            {
                var sf = sfs[i];
                if (sf == null || sf.Unit == null || sf.Data == null || sf.Unit.Team != Team.Red)
                    continue;
                any = true;
                if (!sf.Data.Dead)
                    return false;
            }

            var z2s = ZakuRig.All;
            for (int i = 0; i < z2s.Count; i++)
            {
                var z = z2s[i];
                if (z == null || z.Unit == null || z.Data == null || z.Unit.Team != Team.Red)
                    continue;
                any = true;
                if (!z.Data.Dead)
                    return false;
            }

            var z3s = ZakuIIIRig.All;
            for (int i = 0; i < z3s.Count; i++)
            {
                var z = z3s[i];
                if (z == null || z.Unit == null || z.Data == null || z.Unit.Team != Team.Red)
                    continue;
                any = true;
                if (!z.Data.Dead)
                    return false;
            }

            return any;
        }

        void EndWar(bool backToPlacement)
        {
            // The routine is stopped first so it cannot spawn or score after the state below is
            // cleared.
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }

            // _active drops before ClearWaveUnits kills the remaining blue units, so NoteDeath
            // ignores those deaths and they cannot set the kill flag.
            _active = false;
            _battleSeen = false;
            _waveIndex = -1;

            // Releases the possessed mech before the game leaves battle.
            if (CarManager.Instance != null)
                CarManager.Instance.ForceExitUnit();

            ClearWaveUnits();

            // Cleared before returning to placement, so the game's winner logic is no longer
            // suppressed from this point on.
            BlockWinner = false;
            ShowBanner("高达战结束 · 最终积分：" + _score + " · 按 F2 再次挑战", 3f);

            if (backToPlacement)
            {
                GameStateManager gsm = GetGsm();
                if (gsm == null)
                    return;
                if (_placementUI != null)
                {
                    try
                    {
                        // Prefers the placement UI's own EndBattle. If that throws, or no UI was
                        // found, it falls back to switching the state manager to placement
                        // directly.
                        _placementUI.EndBattle();
                    }
                    catch (Exception ex)
                    {
                        CarLog.Error("[War] EndBattle failed: " + ex.Message);
                        gsm.EnterPlacementState();
                    }
                }
                else
                {
                    gsm.EnterPlacementState();
                }
            }
        }

        /// <summary>
        /// Called when the game leaves battle while the war is running: stops the war routine
        /// and clears the war state.
        /// </summary>
        void ResetWarState()
        {
            // Unlike EndWar, this does not exit possession or destroy wave units; it only drops
            // the references and unblocks winner decisions.
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }

            _active = false;
            _battleSeen = false;
            _waveIndex = -1;
            _waveUnits.Clear();
            _redGundams.Clear();
            BlockWinner = false;
        }

        void ClearWaveUnits()
        {
            for (int i = 0; i < _waveUnits.Count; i++)
            {
                Unit u = _waveUnits[i];
                if (u == null)
                    continue;
                try
                {
                    // Living units are killed through their health handler with no damager before
                    // being destroyed. Units already dead are only destroyed. A failure on one
                    // unit does not stop the others.
                    if (u.data != null && !u.data.Dead && u.data.healthHandler != null)
                        u.data.healthHandler.Die(null);
                    u.DestroyUnit();
                }
                catch (Exception ex)
                {
                    CarLog.Error("[War] clear unit failed: " + ex.Message);
                }
            }
            _waveUnits.Clear();
        }

        Unit ScanRedGundam(bool collect)
        {
            Unit best = null;
            float bestDist = float.MaxValue;

            // First prefer a layout unit resolved through the reference service.
            for (int i = _redGundams.Count - 1; i >= 0; i--)
            {
                Unit u = _redGundams[i];
                if (u == null)
                {
                    _redGundams.RemoveAt(i);
                    continue;
                }
                if (u.data == null || u.data.Dead)
                    continue;
                float d = u.transform.position.sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = u;
                }
            }

            // Tracked layout units win outright; the scene-wide scan only runs when none of them
            // is alive.
            if (best != null)
                return best;

            // Fall back to scanning all living red units with a drivable mech blueprint.
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                if (u == null || u.data == null || u.data.Dead)
                    continue;
                if (u.Team != Team.Red)
                    continue;
                if (!CarContent.IsAnyMechBlueprint(u.unitBlueprint))
                    continue;

                // With collect set, every living red drivable mech found here joins _redGundams,
                // so AllRedGundamsDead also watches units the layout lookup missed.
                if (collect && !_redGundams.Contains(u))
                    _redGundams.Add(u);

                float d = u.transform.position.sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = u;
                }
            }

            return best;
        }

        Vector3 FindArenaCenter()
        {
            // The arena is centred on world x = 0, z = 0 at the ground height found from 60 units
            // up. If nothing is hit, the height is 0.
            float y = GroundAt(0f, 0f, 60f);
            CarLog.Log("[War] arena center ground y=" + y.ToString("F1"));
            return new Vector3(0f, y, 0f);
        }

        static float GroundAt(float x, float z, float topY)
        {
            // Casts down from topY for topY + 120 units against all layers, ignoring triggers.
            // RaycastAll returns hits in no set order, so the loop keeps the highest one.
            RaycastHit[] hits = Physics.RaycastAll(
                new Vector3(x, topY, z), Vector3.down, topY + 120f, ~0, QueryTriggerInteraction.Ignore);

            float best = float.MinValue;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                if (col == null)
                    continue;
                // Hits on units are skipped so a spawn is not placed on top of another unit.
                if (col.GetComponentInParent<Unit>() != null)
                    continue;
                float y = hits[i].point.y;
                // Points below -30 or above the start height are ignored. If no hit survives, 0 is
                // returned.
                if (y < -30f || y > topY)
                    continue;
                if (y > best)
                    best = y;
            }

            if (best == float.MinValue)
                return 0f;
            return best;
        }

        void ResolveBlueprints()
        {
            if (_bpGundam == null)
                _bpGundam = ResolveUnit("独角兽高达（可驾驶）");
            if (_bpStrikeFreedom == null)
                _bpStrikeFreedom = ResolveUnit("强袭自由高达（可驾驶）");
            if (_bpZaku == null)
                _bpZaku = ResolveUnit("扎古II（可驾驶）");
            if (_bpZakuIII == null)
                _bpZakuIII = ResolveUnit("扎古III（可驾驶）");

            // First tries a narrow keyword with two exclusions, then a broader one with different
            // exclusions. Either search returns the first database match.
            if (_bpTank == null)
                _bpTank = FindByKeywords(new[] { "legtank" }, new[] { "davinci", "mortar" });
            if (_bpTank == null)
                _bpTank = FindByKeywords(new[] { "tank" }, new[] { "davinci", "catapult" });

            if (_bpCthulhu == null)
                _bpCthulhu = FindByKeywords(new[] { "cthulhu" }, null);

            CarLog.Log("[War] blueprints: tank=" + Describe(_bpTank)
                + " gundam=" + Describe(_bpGundam)
                + " sf=" + Describe(_bpStrikeFreedom)
                + " zaku=" + Describe(_bpZaku)
                + " zaku3=" + Describe(_bpZakuIII)
                + " cthulhu=" + Describe(_bpCthulhu));
        }

        static string Describe(UnitBlueprint bp)
        {
            if (bp == null)
                return "<missing>";
            // Shows the asset name and entity name for the resolution log, or a placeholder when
            // the blueprint is missing.
            return (bp.name ?? "?") + "/" + (bp.Entity != null ? bp.Entity.Name : "?");
        }

        // Looks the unit up through Utilities.GetUnit, then scans the database for a blueprint
        // whose entity name or blueprint name matches.
        static UnitBlueprint ResolveUnit(string unitName)
        {
            // The utility lookup is tried first. The fallback returns the first blueprint whose
            // entity name or asset name equals the input exactly, and returns null on failure.
            UnitBlueprint bp = ModdingForDummies.Utilities.GetUnit(unitName);
            if (bp != null)
                return bp;

            try
            {
                var all = ModdingForDummies.Utilities.database.GetUnitBlueprints();
                foreach (UnitBlueprint b in all)
                {
                    if (b == null || b.Entity == null)
                        continue;
                    if (b.Entity.Name == unitName || b.name == unitName)
                        return b;
                }
            }
            catch (Exception ex)
            {
                CarLog.Error("[War] unit scan failed: " + ex.Message);
            }

            return null;
        }

        static UnitBlueprint FindByKeywords(string[] includes, string[] excludes)
        {
            try
            {
                var all = ModdingForDummies.Utilities.database.GetUnitBlueprints();
                foreach (UnitBlueprint b in all)
                {
                    if (b == null || b.Entity == null)
                        continue;
                    // Both names go into one probe. The "|" is removed by Normalize, so a keyword
                    // could match across the joint. Include and exclude keywords must already be
                    // lowercase letters and digits to match anything.
                    string probe = Normalize(b.Entity.Name + "|" + (b.name ?? ""));
                    bool hit = false;
                    for (int i = 0; i < includes.Length; i++)
                    {
                        if (probe.IndexOf(includes[i], StringComparison.Ordinal) >= 0)
                        {
                            hit = true;
                            break;
                        }
                    }
                    if (!hit)
                        continue;
                    if (excludes != null)
                    {
                        bool bad = false;
                        for (int i = 0; i < excludes.Length; i++)
                        {
                            if (probe.IndexOf(excludes[i], StringComparison.Ordinal) >= 0)
                            {
                                bad = true;
                                break;
                            }
                        }
                        if (bad)
                            continue;
                    }
                    // A blueprint is accepted if it contains any include keyword and none of the
                    // exclude keywords. Example: "legtank" matches a probe built from "Leg-Tank",
                    // since Normalize turns it into "legtank".
                    return b;
                }
            }
            catch (Exception ex)
            {
                CarLog.Error("[War] keyword scan failed: " + ex.Message);
            }
            return null;
        }

        static string Normalize(string s)
        {
            // Keeps only letters and digits, lowercased. Example: "Leg-Tank 2" becomes "legtank2".
            // Non-Latin letters count as letters and are kept.
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        void ShowBanner(string text, float seconds)
        {
            // Only one banner exists at a time; each call replaces the text and restarts its
            // real-time timer.
            _bannerText = text;
            _bannerUntil = Time.unscaledTime + seconds;
        }

        void EnsureStyles()
        {
            // Styles are built lazily here because GUI.skin is only usable during OnGUI. The check
            // on _labelStyle makes this a one-time setup.
            if (_labelStyle != null)
                return;

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 19,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(1f, 0.62f, 0.2f) }
            };
            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(1f, 1f, 1f, 0.95f) }
            };
            _smallStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.85f, 0.88f, 0.92f, 0.8f) }
            };
            _rightStyle = new GUIStyle(_labelStyle)
            {
                alignment = TextAnchor.MiddleRight,
                normal = { textColor = new Color(1f, 0.85f, 0.5f, 1f) }
            };
            _centerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 19,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.68f, 0.22f) }
            };
            _fieldStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 18,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(8, 8, 4, 4)
            };
            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold
            };

            // With no OS font created, the styles keep the skin's default font.
            if (_font != null)
            {
                _titleStyle.font = _font;
                _labelStyle.font = _font;
                _smallStyle.font = _font;
                _rightStyle.font = _font;
                _centerStyle.font = _font;
                _fieldStyle.font = _font;
                _buttonStyle.font = _font;
            }
        }

        void OnGUI()
        {
            EnsureStyles();

            // The side panels appear only in placement or battle and only when toggled on. The
            // banner and name dialog are drawn in any state, and the dialog is drawn last so it
            // sits on top.
            bool inLevel = InLevel();
            if (inLevel && _uiShown)
            {
                if (_playerName != null)
                {
                    DrawScorePanel();
                    DrawLeaderboard();
                }
                DrawKeyHint();
                DrawWaveStatus();
            }

            DrawBanner();

            if (_nameOpen)
                DrawNamePanel();
        }

        bool InLevel()
        {
            GameStateManager gsm = GetGsm();
            if (gsm == null)
                return false;
            GameState s = gsm.GameState;
            // Any state other than placement or battle, or a missing manager, counts as outside a
            // level.
            return s == GameState.PlacementState || s == GameState.BattleState;
        }

        void DrawScorePanel()
        {
            float w = 260f;
            // The panel is taller during a war to fit the wave line.
            float h = _active ? 96f : 76f;
            Rect r = new Rect(Screen.width - w - 12f, 12f, w, h);
            Panel(r, 0.72f);
            Border(r, new Color(1f, 0.62f, 0.2f, 0.55f), 1.5f);

            GUI.Label(new Rect(r.x + 12f, r.y + 6f, w - 24f, 26f), "玩家：" + _playerName, _labelStyle);
            GUI.Label(new Rect(r.x + 12f, r.y + 32f, w - 24f, 28f), "积分：" + _score, _titleStyle);
            if (_active)
            {
                // The shown wave number is clamped to WaveCount, and a dash appears before the
                // first wave starts.
                string idx = _waveIndex >= 0 ? Mathf.Min(WaveCount, _waveIndex + 1) + " / " + WaveCount : "—";
                GUI.Label(new Rect(r.x + 12f, r.y + 64f, w - 24f, 22f), "第 " + idx + " 波 · 按 F3 结束", _smallStyle);
            }
        }

        void DrawLeaderboard()
        {
            List<KeyValuePair<string, int>> top = TopScores(10);
            float w = 300f;
            // Height grows 22 per row. Example: three entries give 40 + 66 = 106.
            float h = 40f + top.Count * 22f;
            Rect r = new Rect(12f, 12f, w, h);
            Panel(r, 0.72f);
            Border(r, new Color(1f, 0.62f, 0.2f, 0.55f), 1.5f);

            GUI.Label(new Rect(r.x + 12f, r.y + 6f, w - 24f, 26f), "积分排行榜 TOP 10", _titleStyle);

            for (int i = 0; i < top.Count; i++)
            {
                float y = r.y + 34f + i * 22f;
                GUI.Label(new Rect(r.x + 12f, y, 190f, 22f), (i + 1) + ". " + top[i].Key, _labelStyle);
                GUI.Label(new Rect(r.x + 200f, y, w - 212f, 22f), top[i].Value.ToString(), _rightStyle);
            }
        }

        List<KeyValuePair<string, int>> TopScores(int max)
        {
            List<KeyValuePair<string, int>> all = new List<KeyValuePair<string, int>>(_scores);
            all.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                // Sorts by score, highest first, with ties ordered by ordinal name, then keeps at
                // most max entries. Example: {A:500, B:1000, C:500} gives B, A, C.
                int c = b.Value.CompareTo(a.Value);
                if (c != 0)
                    return c;
                return string.CompareOrdinal(a.Key, b.Key);
            });
            if (all.Count > max)
                all.RemoveRange(max, all.Count - max);
            return all;
        }

        void DrawWaveStatus()
        {
            // The guard also keeps _waveIndex inside WaveTitles' range.
            if (!_active || _waveIndex < 0)
                return;

            int alive = 0;
            for (int i = 0; i < _waveUnits.Count; i++)
            {
                Unit u = _waveUnits[i];
                if (u != null && u.data != null && !u.data.Dead)
                    alive++;
            }

            float w = 320f;
            Rect r = new Rect((Screen.width - w) / 2f, Screen.height - 54f, w, 36f);
            Panel(r, 0.66f);
            GUI.Label(
                new Rect(r.x + 10f, r.y + 5f, w - 20f, 26f),
                "第 " + (_waveIndex + 1) + " / " + WaveCount + " 波：" + WaveTitles[_waveIndex] + "    剩余 " + alive,
                _centerStyle);
        }

        void DrawKeyHint()
        {
            // The key hint is hidden while a war runs, since the score panel shows the F3 reminder
            // then.
            if (_active)
                return;
            float w = 430f;
            Rect r = new Rect(12f, Screen.height - 40f, w, 28f);
            Panel(r, 0.50f);
            GUI.Label(new Rect(r.x + 10f, r.y + 2f, w - 20f, 24f), "F1 显示/隐藏界面    F2 开始高达战    F3 结束战斗", _smallStyle);
        }

        void DrawBanner()
        {
            if (_bannerText == null)
                return;
            if (Time.unscaledTime >= _bannerUntil)
                return;

            // The banner is at most 860 wide and keeps a 20-pixel margin on narrow screens.
            float w = Mathf.Min(860f, Screen.width - 40f);
            Rect r = new Rect((Screen.width - w) / 2f, Screen.height * 0.17f, w, 46f);
            Panel(r, 0.78f);
            Border(r, new Color(1f, 0.62f, 0.2f, 0.70f), 1.5f);
            GUI.Label(new Rect(r.x + 10f, r.y + 2f, w - 20f, 42f), _bannerText, _centerStyle);
        }

        void DrawNamePanel()
        {
            // Dims the whole screen behind the dialog, then resets the tint so later draws are not
            // darkened.
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            float w = 470f;
            float h = 205f;
            Rect r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            Panel(r, 0.96f);
            Border(r, new Color(1f, 0.62f, 0.2f, 0.90f), 2f);

            GUI.Label(new Rect(r.x + 22f, r.y + 14f, w - 44f, 30f), "高达战 · 请输入玩家名字", _titleStyle);

            GUI.SetNextControlName("gw_name");
            _nameInput = GUI.TextField(new Rect(r.x + 22f, r.y + 58f, w - 44f, 36f), _nameInput, 16, _fieldStyle);
            // Focus is requested only once per opening, or the field would grab focus again every
            // frame.
            if (_focusName)
            {
                GUI.FocusControl("gw_name");
                _focusName = false;
            }

            bool enterPressed = false;
            Event e = Event.current;
            // Enter is read from the raw event and consumed, so it confirms like the button and
            // the text field does not also handle it.
            if (e != null && e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    enterPressed = true;
                    e.Use();
                }
            }

            if (GUI.Button(new Rect(r.x + 22f, r.y + 110f, 150f, 36f), "确定", _buttonStyle) || enterPressed)
                ConfirmName();

            // Cancel closes the dialog without changing the current name or score.
            if (GUI.Button(new Rect(r.x + 186f, r.y + 110f, 120f, 36f), "取消", _buttonStyle))
                _nameOpen = false;

            string hint = _nameHint != null && Time.unscaledTime < _nameHintUntil
                ? _nameHint
                : "名字和积分会存在本机排行榜；下次启动后按 F1 输入同一个名字即可继承积分";
            GUI.Label(new Rect(r.x + 22f, r.y + 158f, w - 44f, 32f), hint, _smallStyle);
        }

        static void Panel(Rect r, float alpha)
        {
            // Both helpers tint the white texture via GUI.color and restore white afterwards, so
            // later labels are not tinted.
            GUI.color = new Color(0.03f, 0.04f, 0.06f, alpha);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        static void Border(Rect r, Color color, float thickness)
        {
            GUI.color = color;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - thickness, r.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, thickness, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - thickness, r.y, thickness, r.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        internal static void NoteDeath(Unit victim, Unit damager)
        {
            GundamWarMode w = Instance;
            // Only counts deaths during a war, of Blue units that belong to the current wave.
            // Because the patch runs before Die, a unit already marked dead is skipped, so a
            // second Die call on it is not counted.
            if (w == null || !w._active)
                return;
            if (victim == null || victim.Team != Team.Blue)
                return;
            if (victim.data == null || victim.data.Dead)
                return;
            if (!w._waveUnits.Contains(victim))
                return;

            CarManager mgr = CarManager.Instance;
            if (mgr == null)
                return;
            Unit player = mgr.CurrentPossessedUnit;
            // Credit requires the damager to be the exact unit the player currently possesses;
            // kills by teammates or with no damager leave the flag unchanged.
            if (damager != null && player != null && damager == player)
            {
                w._wavePlayerKilled = true;
                CarLog.Log("[War] player kill registered on " + victim.name);
            }
        }

        // While BlockWinner is up, the match winner is not decided, so the war keeps running.
        [HarmonyPatch(typeof(BaseGameMode), "DecideWinner")]
        static class PatchDecideWinner
        {
            /// <summary>
            /// A Harmony prefix that returns false skips the original method, so while BlockWinner
            /// is set the game never decides a winner on its own.
            /// </summary>
            static bool Prefix()
            {
                return !BlockWinner;
            }
        }

        [HarmonyPatch(typeof(HealthHandler), "Die", new[] { typeof(Unit) })]
        static class PatchDie
        {
            // Runs before every HealthHandler.Die(Unit) but does nothing outside a war. The victim
            // is the Unit above the health handler, and the damager argument is passed on
            // unchanged.
            static void Prefix(HealthHandler __instance, Unit damager)
            {
                if (!BlockWinner)
                    return;
                Unit victim = __instance != null ? __instance.GetComponentInParent<Unit>() : null;
                NoteDeath(victim, damager);
            }
        }
    }
}
