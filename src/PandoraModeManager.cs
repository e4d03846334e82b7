/*
 * Runs the host-side state machine for a last-survivor mode, driven every frame by Update on the
 * master client. A run latches only after an airport scene has been seen. Each new level serial
 * then resets per-level state, keeps everyone classless skeletons with periodic invincibility
 * during a preparation window, and turns survivors into Pandora when it ends. Joins, deaths,
 * revives and checkpoint flags are tracked per stable string id. The last alive Pandora becomes
 * the winner, who is protected, teleported, rewarded and has the dead revived around them. After
 * the fifth level's winner flow, or any later level, the mode ends with everyone classless.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using RollOfTheScout;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace RollOfTheScoutPandora
{
    /// <summary>潘多拉大乱斗的房主状态机。</summary>
    public sealed class PandoraModeManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only by the same object, so Update and the event
        /// handler on any other copy return early.
        /// </summary>
        public static PandoraModeManager Instance { get; private set; }

        /// <summary>
        /// Seconds between invincibility re-grants while preparation runs, because a single grant
        /// would not cover the whole preparation time.
        /// </summary>
        private const float PrepInvincibleInterval = 10f;
        /// <summary>
        /// Written to the bridge so the Pandora class has no practical player cap while the mode is
        /// active.
        /// </summary>
        private const int PandoraMaxPlayersOverride = 99;
        private const float PandoraBoxIntervalOverride = 5f;
        /// <summary>
        /// Has two uses: how long zero alive Pandoras must persist before overtime, and the width
        /// of the death batch that overtime revives.
        /// </summary>
        private const float OvertimeGraceSeconds = 1f;
        /// <summary>
        /// Delay between seeing the winner dead and reviving them at their death position.
        /// </summary>
        private const float WinnerReviveGraceSeconds = 0.35f;
        /// <summary>
        /// Revivals within this many seconds of an entry in _authorizedReviveAt are treated as
        /// sanctioned, so HandleRevival does not reclassify them.
        /// </summary>
        private const float AuthorizedReviveWindow = 2f;

        // ---------- 防孤立传送 ----------
        private const float AntiIsolationTeleportInterval = 10f;

        // ---------- 孤立童军领队（Scoutmaster） ----------
        private const float IsolatedScoutmasterInterval = 15f;
        private const float IsolatedScoutmasterSpawnDistance = 10f;
        private const float IsolatedScoutmasterChaseSeconds = 30f;
        /// <summary>
        /// Upper bound on chasing scoutmasters linked to one isolated player. Only links not yet
        /// escaped are counted.
        /// </summary>
        private const int MaxScoutmastersPerPlayer = 2;
        /// <summary>
        /// Radius in metres of the random horizontal scatter around the target Pandora when an
        /// isolated one is warped to them.
        /// </summary>
        private const float AntiIsolationSafeOffset = 1f;
        /// <summary>防孤立传送后多少秒内，追击该玩家的童军撤离。</summary>
        private const float AntiIsolationTeleportDetectWindow = 2f;

        /// <summary>
        /// Refilled from HostApi.FillActiveCharacters before each use. Every per-character loop and
        /// FindCharacter read this list.
        /// </summary>
        private readonly List<Character> _active = new List<Character>();
        /// <summary>
        /// Scratch buffers refilled by FillAlivePandora and FillIsolatedPandora. Callers must fill
        /// _pandoraAlive before FillIsolatedPandora reads it.
        /// </summary>
        private readonly List<Character> _pandoraAlive = new List<Character>();
        private readonly List<Character> _isolatedPandora = new List<Character>();
        /// <summary>
        /// Ids present on the previous TickJoinsAndActiveSet pass. An id absent here is treated as
        /// a fresh join.
        /// </summary>
        private readonly HashSet<string> _activeIds = new HashSet<string>();
        /// <summary>
        /// Reused each pass to collect this frame's ids so no new set is allocated per frame.
        /// </summary>
        private readonly HashSet<string> _currentIds = new HashSet<string>();
        /// <summary>
        /// Ids whose appearance has already been classified. OnCharacterDied uses it to tell a
        /// death at join time from a death during play.
        /// </summary>
        private readonly HashSet<string> _appearanceHandled = new HashSet<string>();
        /// <summary>
        /// Last observed true-dead flag per id. TickDeaths compares against it to detect edges from
        /// alive to dead and back.
        /// </summary>
        private readonly Dictionary<string, bool> _lastDead = new Dictionary<string, bool>();
        /// <summary>
        /// Guards RecordDeath so that the death callback and the polling in TickDeaths record one
        /// death only once.
        /// </summary>
        private readonly HashSet<string> _deathRecorded = new HashSet<string>();
        /// <summary>
        /// Ids that were already down or dead when they appeared. Their later death gets no toast.
        /// </summary>
        private readonly HashSet<string> _joinDead = new HashSet<string>();
        private readonly Dictionary<string, float> _authorizedReviveAt = new Dictionary<string, float>();
        /// <summary>
        /// Time and position of each Pandora death. Overtime revives the latest batch from these.
        /// Entries are cleared on revival, on a winner and on mode end.
        /// </summary>
        private readonly Dictionary<string, float> _pandoraDeathTimes = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector3> _pandoraDeathPositions = new Dictionary<string, Vector3>();
        private readonly Dictionary<string, int> _lastStatus = new Dictionary<string, int>();

        // ---------- 防孤立传送 ----------
        private readonly Dictionary<string, float> _antiIsolationTeleportAt = new Dictionary<string, float>();

        // ---------- 孤立童军领队 ----------
        private readonly List<ScoutmasterLink> _scoutmasterLinks = new List<ScoutmasterLink>();

        // ---------- 检查点插旗记录 ----------
        private readonly Dictionary<PhotonView, FlagRecord> _flagsByView = new Dictionary<PhotonView, FlagRecord>();
        /// <summary>
        /// Per-player flags in plant order. TakeLastFlag pops the newest one, so a checkpoint
        /// revival matches the most recent flag.
        /// </summary>
        private readonly Dictionary<string, List<FlagRecord>> _flagsByPlayer = new Dictionary<string, List<FlagRecord>>();

        /// <summary>
        /// Becomes true on entering an airport scene and false when a run latches, so each run
        /// needs a fresh airport visit.
        /// </summary>
        private bool _sawAirport;
        /// <summary>
        /// Set once per run on the first gameplay frame after the airport, so the enable check
        /// happens only once per run.
        /// </summary>
        private bool _runLatched;
        /// <summary>
        /// Snapshot of both config switches at latch time. Changing them later does not start the
        /// mode, but turning off the general switch aborts it.
        /// </summary>
        private bool _runEnabled;
        private bool _modeAborted;
        private bool _modeEnded;
        /// <summary>
        /// Last level serial handled, which keeps the polled serial and the NewLevelStarted event
        /// from starting the same level twice.
        /// </summary>
        private int _handledSerial;
        /// <summary>
        /// Zero until the first level starts, and Update skips all per-level ticks while it stays
        /// zero.
        /// </summary>
        private int _levelIndex;

        private bool _prepActive;
        private float _prepStarted;
        private float _nextInvincible;

        private bool _winnerDetermined;
        private bool _winnerLeft;
        private bool _teleportPending;
        private bool _rewardPending;
        private bool _winnerReviveDone;
        private string _winnerId;
        private float _teleportScheduledAt;
        /// <summary>
        /// A value of -1 means no revive is scheduled. Otherwise it holds the time at which
        /// TickWinner will revive the dead winner.
        /// </summary>
        private float _winnerPendingReviveAt = -1f;
        private Vector3 _winnerDeathPos;
        /// <summary>
        /// A value of -1 means at least one Pandora was alive when last checked. Otherwise it holds
        /// the time the alive-Pandora count first reached zero.
        /// </summary>
        private float _zeroPandoraSince = -1f;

        private void Awake()
        {
            // Records whether the mode starts already in the airport, so a run can latch even if
            // the airport frame itself never reaches Update.
            Instance = this;
            _sawAirport = IsInAirportScene();
            PandoraModeBridge.NewLevelStarted += OnNewLevelStarted;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the static event keeps no reference to a destroyed manager.
            PandoraModeBridge.NewLevelStarted -= OnNewLevelStarted;
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            if (Instance != this)
            {
                return;
            }

            // Outside a room everything is reset and bridge assignment suppression is released, so
            // a later room starts clean.
            if (!PhotonNetwork.InRoom)
            {
                ResetRunState();
                PandoraModeBridge.Reset();
                PandoraModeBridge.SuppressAssignments = false;
                _sawAirport = IsInAirportScene();
                return;
            }

            // Every airport frame resets any latched run and clears the bridge flags. Assignments
            // stay suppressed only while both switches are on, so classes are not handed out
            // before the level.
            if (IsInAirportScene())
            {
                _sawAirport = true;
                if (_runLatched)
                {
                    ResetRunState();
                }
                PandoraModeBridge.SuppressAssignments = PandoraModeConfig.Enabled.Value && ModConfig.General.Enabled.Value;
                PandoraModeBridge.Active = false;
                PandoraModeBridge.DisplayActive = false;
                PandoraModeBridge.OverridesActive = false;
                PandoraModeBridge.ReclassDisabled = false;
                return;
            }

            // Only the master client in a gameplay scene runs the state machine. Other clients
            // just follow the bridge state it syncs.
            if (!PhotonNetwork.IsMasterClient || !GameHandler.IsInGameplayScene)
            {
                return;
            }

            if (!_runLatched)
            {
                // Without an airport visit first, for example on joining mid-run, the mode never
                // latches for this run.
                if (!_sawAirport)
                {
                    return;
                }
                _runLatched = true;
                _sawAirport = false;
                _runEnabled = PandoraModeConfig.Enabled.Value && ModConfig.General.Enabled.Value;
                if (!_runEnabled)
                {
                    PandoraModeBridge.SuppressAssignments = false;
                    return;
                }
                PandoraModeBridge.SuppressAssignments = true;
                // Bridge flags are applied here at latch time. Per-level setup waits for
                // HandleLevel.
                ApplyModeRuntime(true);
            }

            if (_modeAborted)
            {
                return;
            }

            // After the mode ends the manager keeps forcing every player back to no class each
            // frame, including late joiners.
            if (_modeEnded)
            {
                HostApi.FillActiveCharacters(_active);
                TickEndedState();
                return;
            }

            // Only the general switch aborts a running mode. The Pandora-specific switch was read
            // only at latch time.
            if (_runEnabled && !ModConfig.General.Enabled.Value)
            {
                AbortMode("主模组总开关已关闭");
                return;
            }

            if (!_runEnabled)
            {
                return;
            }

            // Polling the serial backs up the NewLevelStarted event, and HandleLevel ignores a
            // serial it has already handled.
            int serial = HostClassManager.Instance != null ? HostClassManager.Instance.LevelSerial : 0;
            if (serial > 0 && serial != _handledSerial)
            {
                HandleLevel(serial);
            }

            if (_levelIndex <= 0)
            {
                return;
            }

            HostApi.FillActiveCharacters(_active);
            if (_active.Count == 0)
            {
                return;
            }

            // Order matters. Joins run first so new ids get a death baseline before TickDeaths,
            // and deaths are recorded before TickVictory counts alive Pandoras. TickVictory also
            // sets _zeroPandoraSince before TickOvertime reads it.
            TickJoinsAndActiveSet();
            TickPrep();
            TickDeaths();
            TickStatusDisplay();
            TickScoutmasterLinks();
            TickAntiIsolationTeleport();
            TickIsolatedScoutmasters();
            TickVictory();
            TickWinner();
            TickOvertime();
            UpdateLiveOverrides();
        }

        /// <summary>
        /// With active false only the four flags are cleared, and the Pandora overrides stay as
        /// they were.
        /// </summary>
        private void ApplyModeRuntime(bool active)
        {
            PandoraModeBridge.Active = active;
            PandoraModeBridge.DisplayActive = active;
            PandoraModeBridge.OverridesActive = active;
            PandoraModeBridge.ReclassDisabled = active;
            if (active)
            {
                PandoraModeBridge.PandoraMaxPlayers = PandoraMaxPlayersOverride;
                PandoraModeBridge.PandoraBoxIntervalSeconds = PandoraBoxIntervalOverride;
                PandoraModeBridge.PandoraBoxRadius = Mathf.Max(0f, PandoraModeConfig.PandoraEffectRadius.Value);
            }
        }

        /// <summary>
        /// Re-reads the radius every frame so a config change applies live. Negative values are
        /// clamped to 0.
        /// </summary>
        private void UpdateLiveOverrides()
        {
            if (!PandoraModeBridge.OverridesActive)
            {
                return;
            }
            PandoraModeBridge.PandoraBoxRadius = Mathf.Max(0f, PandoraModeConfig.PandoraEffectRadius.Value);
        }

        /// <summary>
        /// Idempotent. Once aborted, Update returns before any tick until ResetRunState runs on the
        /// next airport visit or on leaving the room.
        /// </summary>
        private void AbortMode(string reason)
        {
            if (_modeAborted)
            {
                return;
            }
            _modeAborted = true;
            _nextAntiIsolationTeleport = 0f;
            _nextIsolatedScoutmaster = 0f;
            _antiIsolationTeleportAt.Clear();
            EscapeAllScoutmasters();
            PandoraModeBridge.Active = false;
            PandoraModeBridge.DisplayActive = false;
            PandoraModeBridge.OverridesActive = false;
            PandoraModeBridge.ReclassDisabled = false;
            PandoraModeBridge.SuppressAssignments = false;
            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogWarning("[RollOfTheScoutPandora] 模式已停止：" + reason + "。");
        }

        private void OnNewLevelStarted(int serial)
        {
            // Same guards as Update, so the event cannot start a level on a run that is disabled,
            // aborted or not yet latched.
            if (Instance != this || !_runLatched || !_runEnabled || _modeAborted)
            {
                return;
            }
            HandleLevel(serial);
        }

        private void HandleLevel(int serial)
        {
            if (serial == _handledSerial)
            {
                return;
            }
            _handledSerial = serial;

            // After the mode has ended a new level only re-forces no class and resyncs the
            // display. No preparation or Pandora phase begins.
            if (_modeEnded)
            {
                EnsureAllNoneEntries();
                PandoraModeBridge.RequestDisplaySync();
                return;
            }

            int levelIndex = GetLevelIndex(serial);
            // Indices 1 to 5 are played. Index 6 or more ends the mode. For example, segment 5
            // maps to index 6 and ends it.
            if (levelIndex > 5)
            {
                EndModeAfterFifth("进入第 5 关之后的关卡");
                return;
            }

            StartLevel(serial, levelIndex);
        }

        private int GetLevelIndex(int serial)
        {
            try
            {
                if (MapHandler.Exists)
                {
                    int segment = (int)MapHandler.CurrentSegmentNumber;
                    // Map segments 0 to 6 become level indices 1 to 7, so segment 4 is level 5. If
                    // there is no map, the segment is out of range or the call throws, the raw
                    // serial is used as the index.
                    if (segment >= 0 && segment <= 6)
                    {
                        return segment + 1;
                    }
                }
            }
            catch
            {
            }
            return serial;
        }

        /// <summary>
        /// Order matters. Classes are cleared and per-level state is reset before the active list
        /// is refilled. Players present now are then marked handled so they are not treated as
        /// joins, and only after that do the skeleton and invincibility steps run.
        /// </summary>
        private void StartLevel(int serial, int levelIndex)
        {
            _levelIndex = levelIndex;
            ApplyModeRuntime(true);
            PandoraModeBridge.SuppressAssignments = true;
            PandoraModeBridge.PandoraMaxPlayers = PandoraMaxPlayersOverride;
            PandoraModeBridge.PandoraBoxIntervalSeconds = PandoraBoxIntervalOverride;
            PandoraModeBridge.PandoraBoxRadius = Mathf.Max(0f, PandoraModeConfig.PandoraEffectRadius.Value);

            PandoraModeBridge.ClearAllClasses();
            ResetLevelState();
            HostApi.FillActiveCharacters(_active);
            MarkCurrentAppearancesHandled();

            // Skips dead characters only, so passed-out players are still made skeletons here,
            // while the invincibility grant on the next lines skips them.
            ForceSkeletonAllAlive();
            _prepActive = true;
            _prepStarted = Time.time;
            ApplyInvincibleToAllAlive("准备期");
            _nextInvincible = Time.time + PrepInvincibleInterval;

            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogInfo("[RollOfTheScoutPandora] 第 " + levelIndex + " 关开始：全员无职业 + 骷髅，准备期 "
                + $"{Mathf.Max(0f, PandoraModeConfig.PreparationSeconds.Value):0.#} 秒。");
        }

        /// <summary>
        /// Also sends every linked scoutmaster away and drops all per-player death, revive, status
        /// and flag tracking, so nothing carries over between levels.
        /// </summary>
        private void ResetLevelState()
        {
            _prepActive = false;
            _winnerDetermined = false;
            _winnerLeft = false;
            _teleportPending = false;
            _rewardPending = false;
            _winnerReviveDone = false;
            _winnerId = null;
            _teleportScheduledAt = 0f;
            _winnerPendingReviveAt = -1f;
            _winnerDeathPos = Vector3.zero;
            _zeroPandoraSince = -1f;
            _nextAntiIsolationTeleport = 0f;
            _nextIsolatedScoutmaster = 0f;
            _antiIsolationTeleportAt.Clear();
            EscapeAllScoutmasters();
            _lastDead.Clear();
            _deathRecorded.Clear();
            _joinDead.Clear();
            _authorizedReviveAt.Clear();
            _pandoraDeathTimes.Clear();
            _pandoraDeathPositions.Clear();
            _lastStatus.Clear();
            _activeIds.Clear();
            _currentIds.Clear();
            _appearanceHandled.Clear();
            _flagsByView.Clear();
            _flagsByPlayer.Clear();
        }

        /// <summary>
        /// Used when leaving the room or returning to the airport. It clears the latch, so the next
        /// run re-reads the config switches.
        /// </summary>
        private void ResetRunState()
        {
            _runLatched = false;
            _runEnabled = false;
            _modeAborted = false;
            _modeEnded = false;
            _handledSerial = 0;
            _levelIndex = 0;
            ResetLevelState();
            PandoraModeBridge.Active = false;
            PandoraModeBridge.DisplayActive = false;
            PandoraModeBridge.OverridesActive = false;
            PandoraModeBridge.ReclassDisabled = false;
        }

        /// <summary>
        /// Keeps assignment suppression on after turning the mode off, so no classes are handed out
        /// again, and forces no class on everyone still present.
        /// </summary>
        private void EndModeAfterFifth(string reason)
        {
            if (_modeEnded)
            {
                return;
            }
            _modeEnded = true;
            _prepActive = false;
            _teleportPending = false;
            _rewardPending = false;
            _zeroPandoraSince = -1f;
            _winnerPendingReviveAt = -1f;
            _pandoraDeathTimes.Clear();
            _pandoraDeathPositions.Clear();
            _nextAntiIsolationTeleport = 0f;
            _nextIsolatedScoutmaster = 0f;
            _antiIsolationTeleportAt.Clear();
            EscapeAllScoutmasters();
            PandoraModeBridge.Active = false;
            PandoraModeBridge.DisplayActive = false;
            PandoraModeBridge.OverridesActive = false;
            PandoraModeBridge.ReclassDisabled = false;
            PandoraModeBridge.SuppressAssignments = true;
            PandoraModeBridge.ClearAllClasses();
            EnsureAllNoneEntries();
            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogInfo("[RollOfTheScoutPandora] 模式结束：" + reason + "。全员保持无职业，面板恢复为职业面板。");
        }

        private void TickEndedState()
        {
            PandoraModeBridge.SuppressAssignments = true;
            PandoraModeBridge.Active = false;
            PandoraModeBridge.DisplayActive = false;
            PandoraModeBridge.OverridesActive = false;
            PandoraModeBridge.ReclassDisabled = false;
            EnsureAllNoneEntries();
        }

        /// <summary>
        /// Forces no class when a player holds a class or has no mode entry yet, so players who
        /// never got an entry also receive an explicit none. It stops entirely if the class manager
        /// is missing.
        /// </summary>
        private void EnsureAllNoneEntries()
        {
            HostApi.FillActiveCharacters(_active);
            foreach (Character character in _active)
            {
                if (HostClassManager.Instance == null)
                {
                    return;
                }
                if (HostClassManager.Instance.GetClassOf(character) != ClassType.None || !HostClassManager.Instance.ModeHasClassEntry(character))
                {
                    PandoraModeBridge.ForceAssign(character, ClassType.None);
                }
            }
        }

        private void TickPrep()
        {
            if (!_prepActive)
            {
                return;
            }
            // With 30 s of preparation, grants happen at 0, 10, 20 and 30 s, and EndPrep also runs
            // on the 30 s frame.
            if (Time.time >= _nextInvincible)
            {
                ApplyInvincibleToAllAlive("准备期");
                _nextInvincible = Time.time + PrepInvincibleInterval;
            }
            float prep = Mathf.Max(0f, PandoraModeConfig.PreparationSeconds.Value);
            if (Time.time - _prepStarted >= prep)
            {
                EndPrep();
            }
        }

        private void EndPrep()
        {
            if (!_prepActive)
            {
                return;
            }
            _prepActive = false;
            HostApi.FillActiveCharacters(_active);
            int count = 0;
            foreach (Character c in _active)
            {
                // Players who are down or dead when preparation ends stay classless and are not
                // turned into skeletons here.
                if (!IsAlive(c) || HostClassManager.Instance == null)
                {
                    continue;
                }
                bool alreadyPandora = HostClassManager.Instance.GetClassOf(c) == ClassType.Pandora;
                // The count in the log covers only new assignments. A player who already holds
                // Pandora is not counted but is still made a skeleton.
                if (!alreadyPandora && PandoraModeBridge.ForceAssign(c, ClassType.Pandora))
                {
                    count++;
                }
                SetSkeleton(c, true);
            }
            // Both isolation timers start only after preparation, so the first anti-isolation
            // check comes 10 s and the first scoutmaster check 15 s into the Pandora phase.
            _nextAntiIsolationTeleport = Time.time + AntiIsolationTeleportInterval;
            _nextIsolatedScoutmaster = Time.time + IsolatedScoutmasterInterval;
            PandoraModeBridge.ResetPandoraTimers();
            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogInfo("[RollOfTheScoutPandora] 准备期结束：" + count + " 名存活玩家转为潘多拉之子，大逃杀开始。");
        }

        private void ApplyInvincibleToAllAlive(string reason)
        {
            foreach (Character c in _active)
            {
                if (IsAlive(c))
                {
                    PandoraModeBridge.GrantInvincible(c, "潘多拉大乱斗·" + reason);
                }
            }
        }

        private void ForceSkeletonAllAlive()
        {
            foreach (Character c in _active)
            {
                if (c == null || c.data == null || c.data.dead)
                {
                    continue;
                }
                SetSkeleton(c, true);
            }
        }

        /// <summary>
        /// Treats everyone present at level start as already seen, with their current dead state as
        /// the baseline. The first TickJoinsAndActiveSet therefore does not reclassify them.
        /// </summary>
        private void MarkCurrentAppearancesHandled()
        {
            _activeIds.Clear();
            _appearanceHandled.Clear();
            foreach (Character c in _active)
            {
                string id = StableId(c);
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                _activeIds.Add(id);
                _appearanceHandled.Add(id);
                _lastDead[id] = IsTrueDead(c);
            }
        }

        private void TickJoinsAndActiveSet()
        {
            HashSet<string> current = _currentIds;
            current.Clear();
            foreach (Character c in _active)
            {
                string id = StableId(c);
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                current.Add(id);
                // A brand-new id is classified and gets a fresh death baseline. An id already
                // tracked but not yet handled is classified while its baseline is kept.
                if (!_activeIds.Contains(id))
                {
                    HandleAppearance(c, id);
                    _appearanceHandled.Add(id);
                    _lastDead[id] = IsTrueDead(c);
                }
                else if (!_appearanceHandled.Contains(id))
                {
                    HandleAppearance(c, id);
                    _appearanceHandled.Add(id);
                }
                // Re-applies the skeleton every frame to living Pandoras until a winner exists, so
                // the look is restored if anything changes it.
                if (!_modeEnded && !_winnerDetermined && HostClassManager.Instance != null
                    && HostClassManager.Instance.GetClassOf(c) == ClassType.Pandora && !IsTrueDead(c))
                {
                    SetSkeleton(c, true);
                }
            }

            // Per-player death, revive, status and flag entries for departed ids are dropped, so a
            // player who leaves and returns goes through HandleAppearance again as a fresh join.
            foreach (string id in _activeIds)
            {
                if (!current.Contains(id))
                {
                    _appearanceHandled.Remove(id);
                    _lastDead.Remove(id);
                    _deathRecorded.Remove(id);
                    _joinDead.Remove(id);
                    _authorizedReviveAt.Remove(id);
                    _pandoraDeathTimes.Remove(id);
                    _pandoraDeathPositions.Remove(id);
                    _lastStatus.Remove(id);
                    RemoveFlagsOfPlayer(id);
                }
            }

            // The current set becomes the previous set for the next pass. Its contents are copied
            // because _currentIds is reused.
            _activeIds.Clear();
            foreach (string id in current)
            {
                _activeIds.Add(id);
            }
        }

        /// <summary>
        /// Decision order: mode ended or winner known gives no class. During preparation a player
        /// gets no class unless already Pandora, and living joiners are skeletons with
        /// invincibility. An existing Pandora keeps its class. Otherwise a living joiner becomes a
        /// Pandora and a down or dead joiner gets no class.
        /// </summary>
        private void HandleAppearance(Character character, string id)
        {
            // Alive here means neither dead nor passed out, so a passed-out joiner is marked as
            // join-dead and later receives no class.
            bool alive = IsAlive(character);
            if (!alive)
            {
                _joinDead.Add(id);
            }
            else
            {
                _joinDead.Remove(id);
            }

            if (_modeEnded)
            {
                PandoraModeBridge.ForceAssign(character, ClassType.None);
                return;
            }

            if (_winnerDetermined)
            {
                PandoraModeBridge.ForceAssign(character, ClassType.None);
                return;
            }

            ClassType current = HostClassManager.Instance != null ? HostClassManager.Instance.GetClassOf(character) : ClassType.None;
            if (_prepActive)
            {
                if (current != ClassType.Pandora)
                {
                    PandoraModeBridge.ForceAssign(character, ClassType.None);
                }
                if (alive)
                {
                    SetSkeleton(character, true);
                    PandoraModeBridge.GrantInvincible(character, "潘多拉大乱斗·准备期加入");
                }
            }
            else if (current == ClassType.Pandora)
            {
                if (!IsTrueDead(character))
                {
                    SetSkeleton(character, true);
                }
            }
            else
            {
                if (alive)
                {
                    PandoraModeBridge.ForceAssign(character, ClassType.Pandora);
                    SetSkeleton(character, true);
                }
                else
                {
                    PandoraModeBridge.ForceAssign(character, ClassType.None);
                }
            }
        }

        private void TickDeaths()
        {
            foreach (Character c in _active)
            {
                string id = StableId(c);
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                bool dead = IsTrueDead(c);
                bool wasDead;
                // The first sighting of an id only stores a baseline. No death or revival is
                // reported for it.
                if (!_lastDead.TryGetValue(id, out wasDead))
                {
                    _lastDead[id] = dead;
                    continue;
                }

                // Only transitions count. A player staying dead across frames is recorded once,
                // and RecordDeath also dedupes against the death callback.
                if (!wasDead && dead)
                {
                    RecordDeath(c, c.Center, true);
                }
                else if (wasDead && !dead)
                {
                    HandleRevival(c);
                }
                _lastDead[id] = dead;
            }
        }

        public void OnCharacterDied(Character character)
        {
            // Callback path for deaths. It is ignored on non-master clients and whenever the mode
            // is not running a live phase.
            if (!PhotonNetwork.IsMasterClient || character == null
                || !_runLatched || !_runEnabled || _modeAborted || _modeEnded)
            {
                return;
            }
            string id = StableId(character);
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // A death before the appearance is classified is stored as an existing death.
            // _deathRecorded then blocks a later toast or Pandora death time for it.
            if (!_appearanceHandled.Contains(id))
            {
                // 刚加入时已经死亡，先当作既有死亡记录下来。
                _lastDead[id] = true;
                _deathRecorded.Add(id);
                return;
            }
            // Saves where the winner fell so ReviveWinnerAtDeath can put them back there instead
            // of at their current centre.
            if (_winnerDetermined && id == _winnerId)
            {
                _winnerDeathPos = character.Center;
            }
            RecordDeath(character, character.Center, true);
        }

        private void RecordDeath(Character character, Vector3 position, bool allowToast)
        {
            string id = StableId(character);
            // HashSet.Add returns false on a duplicate, so a second report of the same death ends
            // here.
            if (string.IsNullOrEmpty(id) || !_deathRecorded.Add(id))
            {
                return;
            }

            _lastDead[id] = true;
            ClassType classType = HostClassManager.Instance != null ? HostClassManager.Instance.GetClassOf(character) : ClassType.None;
            // Only Pandora deaths get a time and position, so overtime revives Pandoras only and
            // never classless players.
            if (classType == ClassType.Pandora)
            {
                _pandoraDeathTimes[id] = Time.time;
                _pandoraDeathPositions[id] = position;
            }
            // A toast appears only for players who were alive when they joined, and only while the
            // display is active or after a winner is decided.
            bool fromAppearance = _appearanceHandled.Contains(id) && !_joinDead.Contains(id);
            if (allowToast && fromAppearance && !_modeEnded && (PandoraModeBridge.DisplayActive || _winnerDetermined))
            {
                ShowDeathToast(character);
            }
            PandoraModeBridge.RequestDisplaySync();
        }

        private void HandleRevival(Character character)
        {
            string id = StableId(character);
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // Clears every death mark for the id, including the overtime entries, so a revived
            // player cannot be revived again by overtime.
            _deathRecorded.Remove(id);
            _joinDead.Remove(id);
            _lastDead[id] = false;
            _pandoraDeathTimes.Remove(id);
            _pandoraDeathPositions.Remove(id);

            float authorizedAt;
            // Revivals the manager itself caused, through overtime, reviving around the winner or
            // a checkpoint regain, fall within this 2 s window and keep the class they were given.
            if (_authorizedReviveAt.TryGetValue(id, out authorizedAt) && Time.time - authorizedAt <= AuthorizedReviveWindow)
            {
                return;
            }

            if (_modeEnded)
            {
                PandoraModeBridge.ForceAssign(character, ClassType.None);
                PandoraModeBridge.RequestDisplaySync();
                return;
            }

            // After a winner is decided, the revived winner is protected and teleported again,
            // while anyone else becomes a classless human.
            if (_winnerDetermined)
            {
                if (id == _winnerId)
                {
                    ProtectWinnerAfterRevive(character);
                }
                else
                {
                    PandoraModeBridge.ForceAssign(character, ClassType.None);
                    SetSkeleton(character, false);
                }
                PandoraModeBridge.RequestDisplaySync();
                return;
            }

            // Revival during preparation keeps the player a classless skeleton, matching everyone
            // else in that phase.
            if (_prepActive)
            {
                PandoraModeBridge.ForceAssign(character, ClassType.None);
                SetSkeleton(character, true);
                PandoraModeBridge.RequestDisplaySync();
                return;
            }

            // 非插旗路径的复活（检查点复活由 OnCheckpointRegain 处理）：恢复无职业·人类。
            PandoraModeBridge.ForceAssign(character, ClassType.None);
            SetSkeleton(character, false);
            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogInfo("[RollOfTheScoutPandora] 违规复活：" + Nickname(character) + " 已恢复为人类无职业，不参与赢家判定。");
        }

        /// <summary>
        /// Unlike OnCharacterDied, this still runs after the mode has ended so the regained player
        /// can be forced to no class.
        /// </summary>
        public void OnCheckpointRegain(Character character)
        {
            if (!PhotonNetwork.IsMasterClient || character == null
                || !_runLatched || !_runEnabled || _modeAborted)
            {
                return;
            }
            string id = StableId(character);
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // Marks the revive as authorized before TickDeaths can see the alive edge, so
            // HandleRevival skips it.
            _authorizedReviveAt[id] = Time.time;
            _deathRecorded.Remove(id);
            _joinDead.Remove(id);
            _lastDead[id] = false;
            _pandoraDeathTimes.Remove(id);
            _pandoraDeathPositions.Remove(id);

            if (_modeEnded)
            {
                PandoraModeBridge.ForceAssign(character, ClassType.None);
                PandoraModeBridge.RequestDisplaySync();
                return;
            }

            if (_winnerDetermined)
            {
                if (id == _winnerId)
                {
                    // The flag is consumed in both branches so a stale record cannot be matched by
                    // a later regain.
                    TakeLastFlag(id);
                    ProtectWinnerAfterRevive(character);
                }
                else
                {
                    TakeLastFlag(id);
                    PandoraModeBridge.ForceAssign(character, ClassType.None);
                }
                PandoraModeBridge.RequestDisplaySync();
                return;
            }

            // The newest planted flag decides the class. A Pandora at plant time comes back as a
            // Pandora skeleton, any other class comes back classless with the skeleton state it
            // had at plant time, and no record at all is handled like an unauthorized revival.
            FlagRecord flag = TakeLastFlag(id);
            if (flag == null)
            {
                Plugin.Log.LogWarning("[RollOfTheScoutPandora] 检查点复活缺少插旗记录：" + Nickname(character) + "，按违规复活处理。");
                PandoraModeBridge.ForceAssign(character, ClassType.None);
                SetSkeleton(character, false);
            }
            else if (flag.ClassAtPlant == ClassType.Pandora)
            {
                PandoraModeBridge.ForceAssign(character, ClassType.Pandora);
                SetSkeleton(character, true);
                Plugin.Log.LogInfo("[RollOfTheScoutPandora] 检查点复活：" + Nickname(character) + " 恢复为潘多拉之子（插旗时为潘多拉）。");
            }
            else
            {
                PandoraModeBridge.ForceAssign(character, ClassType.None);
                SetSkeleton(character, flag.SkeletonAtPlant);
                Plugin.Log.LogInfo("[RollOfTheScoutPandora] 检查点复活："
                    + Nickname(character) + " 恢复为插旗时的无职业状态，不参与赢家判定。");
            }
            PandoraModeBridge.RequestDisplaySync();
        }

        /// <summary>
        /// Resets the teleport timer so a revived winner is warped again after the configured
        /// delay, and cancels any pending death revive.
        /// </summary>
        private void ProtectWinnerAfterRevive(Character winner)
        {
            if (_modeEnded || winner == null)
            {
                return;
            }
            HostApi.ClearAllNegativeStatuses(winner);
            PandoraModeBridge.GrantInvincible(winner, "潘多拉大乱斗·赢家保护");
            SetSkeleton(winner, true);
            _teleportPending = true;
            _teleportScheduledAt = Time.time;
            _winnerPendingReviveAt = -1f;
            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogInfo("[RollOfTheScoutPandora] 赢家保护：" + Nickname(winner) + " 已复活，3 秒后重新传送。");
        }

        private void TickVictory()
        {
            if (_modeEnded || _prepActive || _winnerDetermined)
            {
                return;
            }
            FillAlivePandora();
            // Exactly one alive Pandora wins. Zero starts the overtime clock only the first time,
            // and two or more reset it.
            if (_pandoraAlive.Count == 1)
            {
                _zeroPandoraSince = -1f;
                DetermineWinner(_pandoraAlive[0]);
            }
            else if (_pandoraAlive.Count == 0)
            {
                if (_zeroPandoraSince < 0f)
                {
                    _zeroPandoraSince = Time.time;
                }
            }
            else
            {
                _zeroPandoraSince = -1f;
            }
        }

        private void FillAlivePandora()
        {
            _pandoraAlive.Clear();
            if (HostClassManager.Instance == null)
            {
                return;
            }
            foreach (Character c in _active)
            {
                // Down Pandoras are not counted as alive, so a passed-out rival leaves the other
                // as the sole living Pandora.
                if (HostClassManager.Instance.GetClassOf(c) == ClassType.Pandora && IsAlive(c))
                {
                    _pandoraAlive.Add(c);
                }
            }
        }

        private void DetermineWinner(Character winner)
        {
            if (winner == null || _winnerDetermined)
            {
                return;
            }
            _winnerId = StableId(winner);
            _winnerDetermined = true;
            _zeroPandoraSince = -1f;
            _winnerLeft = false;
            _winnerPendingReviveAt = -1f;
            // Clears every class, the winner's included. The winner is tracked by _winnerId from
            // here on, not by class.
            PandoraModeBridge.ClearAllClasses();
            HostApi.ClearAllNegativeStatuses(winner);
            PandoraModeBridge.GrantInvincible(winner, "潘多拉大乱斗·赢家");
            SetSkeleton(winner, true);
            _teleportPending = true;
            _teleportScheduledAt = Time.time;
            // The reward is handed out on the first teleport only, and TeleportWinner clears this
            // flag afterwards.
            _rewardPending = true;
            _pandoraDeathTimes.Clear();
            _pandoraDeathPositions.Clear();
            // Stops both isolation mechanics and recalls all scoutmasters, since there is no
            // longer a Pandora contest.
            _nextAntiIsolationTeleport = 0f;
            _nextIsolatedScoutmaster = 0f;
            _antiIsolationTeleportAt.Clear();
            EscapeAllScoutmasters();
            ShowWinnerToast(winner);
            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogInfo("[RollOfTheScoutPandora] 本轮最终获胜玩家：" + Nickname(winner) + "。");
        }

        private void TickWinner()
        {
            if (_modeEnded || !_winnerDetermined || _winnerLeft)
            {
                return;
            }
            // If the winner is no longer in the active list the mode stops protecting them for the
            // rest of the level, and the pending teleport and reward are dropped.
            Character winner = FindCharacter(_winnerId);
            if (winner == null)
            {
                _winnerLeft = true;
                _teleportPending = false;
                _rewardPending = false;
                PandoraModeBridge.RequestDisplaySync();
                Plugin.Log.LogInfo("[RollOfTheScoutPandora] 赢家已离开，模式不再触发加时/保护，等待原版结束或其它玩家开启古老雕像。");
                return;
            }
            if (IsTrueDead(winner))
            {
                // The first dead frame schedules a revive 0.35 s later, and a later frame carries
                // it out. A winner dead at time 10.0 is revived on the first frame at or after
                // 10.35.
                if (_winnerPendingReviveAt < 0f)
                {
                    _winnerPendingReviveAt = Time.time + WinnerReviveGraceSeconds;
                }
                else if (Time.time >= _winnerPendingReviveAt)
                {
                    ReviveWinnerAtDeath(winner);
                }
                return;
            }
            // A live winner cancels any scheduled death revive, for example when something else
            // revived them first.
            _winnerPendingReviveAt = -1f;
            if (_teleportPending && TeleportDue())
            {
                TeleportWinner(winner);
            }
        }

        private bool TeleportDue()
        {
            // A negative configured delay is clamped to 0, which makes the teleport happen on the
            // next TickWinner.
            float delay = Mathf.Max(0f, PandoraModeConfig.TeleportDelaySeconds.Value);
            return Time.time >= _teleportScheduledAt + delay;
        }

        private void ReviveWinnerAtDeath(Character winner)
        {
            _winnerPendingReviveAt = -1f;
            // Vector3.zero marks that no death position was captured, and the winner's current
            // centre is used instead.
            Vector3 position = _winnerDeathPos != Vector3.zero ? _winnerDeathPos : winner.Center;
            winner.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, position, false, -1);
            HostApi.ClearAllNegativeStatuses(winner);
            PandoraModeBridge.GrantInvincible(winner, "潘多拉大乱斗·赢家保护");
            SetSkeleton(winner, true);
            _teleportPending = true;
            _teleportScheduledAt = Time.time;
            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogInfo("[RollOfTheScoutPandora] 赢家死亡保护：" + Nickname(winner) + " 已在死亡位置复活，3 秒后重新传送。");
        }

        /// <summary>
        /// Each call warps the winner. The reward and the revive of others run only on the first
        /// call, so later protective teleports only move the winner.
        /// </summary>
        private void TeleportWinner(Character winner)
        {
            if (winner == null || _winnerLeft)
            {
                return;
            }
            Vector3 target = GetTeleportTarget(winner);
            winner.photonView.RPC("WarpPlayerRPC", RpcTarget.All, target, true);
            _teleportPending = false;

            if (_rewardPending)
            {
                GrantWinnerReward(winner, target);
                _rewardPending = false;
            }

            if (!_winnerReviveDone)
            {
                _winnerReviveDone = true;
                ReviveAllAtWinner(winner, target);
            }

            // On level 5 or later the first completed teleport also ends the mode for good.
            if (_levelIndex >= 5)
            {
                EndModeAfterFifth("第五关赢家流程完成");
            }

            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogInfo(string.Format("[RollOfTheScoutPandora] 赢家已传送：{0} → {1}。",
                Nickname(winner), target));
        }

        /// <summary>
        /// Tries the summit on level 5 and beyond, then the campfire, scout statue and base camp
        /// spawn in that order, each with a random base-camp offset. If all fail or throw it
        /// returns 1.5 m above the winner.
        /// </summary>
        private Vector3 GetTeleportTarget(Character winner)
        {
            if (_levelIndex >= 5)
            {
                Vector3 peak = GetPeakSummitTarget();
                if (peak != Vector3.zero)
                {
                    return peak;
                }
            }

            try
            {
                Campfire campfire = MapHandler.CurrentCampfire;
                if (campfire != null)
                {
                    return campfire.transform.position + CharacterSpawner.RandomBaseCampOffset;
                }
                RespawnChest chest = MapHandler.CurrentScoutStatue;
                if (chest != null)
                {
                    return chest.transform.position + CharacterSpawner.RandomBaseCampOffset;
                }
                Transform spawn = MapHandler.CurrentBaseCampSpawnPoint;
                if (spawn != null)
                {
                    return spawn.position + CharacterSpawner.RandomBaseCampOffset;
                }
            }
            catch
            {
            }
            return winner != null ? winner.Center + Vector3.up * 1.5f : Vector3.up * 1.5f;
        }

        /// <summary>
        /// 第五关山顶传送点：优先 PeakHandler.flareBox，其次最后一个山顶进度点，
        /// 再其次 ScoutStatue 的 gemSpot。全部落空时返回 Vector3.zero 触发回退。
        /// </summary>
        private static Vector3 GetPeakSummitTarget()
        {
            // Forcing the peak on comes before the lookups below. Any exception is swallowed so
            // the later lookups still run.
            try
            {
                MapHandler map = Singleton<MapHandler>.Instance;
                if (map != null)
                {
                    map.ForceEnablePeak();
                }
            }
            catch
            {
            }

            try
            {
                PeakHandler peak = Singleton<PeakHandler>.Instance;
                if (peak != null && peak.flareBox != null)
                {
                    return peak.flareBox.transform.position + Vector3.up * 1.5f;
                }
            }
            catch
            {
            }

            try
            {
                MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
                if (progress != null && progress.progressPoints != null && progress.progressPoints.Length > 0)
                {
                    MountainProgressHandler.ProgressPoint point = progress.progressPoints[progress.progressPoints.Length - 1];
                    if (point != null && point.transform != null)
                    {
                        return point.transform.position + Vector3.up * 1.5f;
                    }
                }
            }
            catch
            {
            }

            try
            {
                PeakHandler peak = Singleton<PeakHandler>.Instance;
                if (peak != null)
                {
                    // Looks up the statue by type name and reads its public gemSpot field through
                    // reflection, including inactive children.
                    MonoBehaviour[] components = peak.gameObject.GetComponentsInChildren<MonoBehaviour>(true);
                    if (components != null)
                    {
                        for (int i = 0; i < components.Length; i++)
                        {
                            MonoBehaviour comp = components[i];
                            if (comp == null || comp.GetType().Name != "ScoutStatue")
                            {
                                continue;
                            }
                            System.Reflection.FieldInfo field = comp.GetType().GetField("gemSpot",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            Transform gemSpot = field != null ? field.GetValue(comp) as Transform : null;
                            if (gemSpot != null)
                            {
                                return gemSpot.position + Vector3.up * 1.5f;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Vector3.zero tells GetTeleportTarget to fall back to the campfire chain.
            return Vector3.zero;
        }

        private void GrantWinnerReward(Character winner, Vector3 teleportTarget)
        {
            string itemName = PandoraModeConfig.WinnerRewardItem.Value;
            if (string.IsNullOrEmpty(itemName))
            {
                itemName = "Flag_Plantable_Checkpoint";
            }
            // A count of zero or less grants nothing. Each unit tries the inventory slots, then a
            // forced hold, then a world spawn, which on level 5 is 0.5 m above the target and
            // otherwise near the campfire.
            int count = Mathf.Max(0, PandoraModeConfig.WinnerRewardCount.Value);
            if (count == 0)
            {
                return;
            }
            int granted = 0;
            for (int i = 0; i < count; i++)
            {
                if (HostApi.GiveItemToInventorySlots(winner, itemName))
                {
                    granted++;
                }
                else if (HostApi.GiveItemForceHold(winner, itemName))
                {
                    granted++;
                }
                else if (_levelIndex >= 5)
                {
                    if (HostApi.SpawnWorldItem(itemName, teleportTarget + Vector3.up * 0.5f, Quaternion.identity) != null)
                    {
                        granted++;
                    }
                }
                else if (HostApi.SpawnItemFixedNearCampfire(itemName, teleportTarget) != null)
                {
                    granted++;
                }
            }
            // With a count of 3, two given to the inventory and one spawn failing, the log reports
            // 2/3. It warns only when none succeeded.
            if (granted > 0)
            {
                Plugin.Log.LogInfo(string.Format("[RollOfTheScoutPandora] 赢家奖励：{0} 获得 {1}/{2} 个 {3}。",
                    Nickname(winner), granted, count, itemName));
            }
            else
            {
                Plugin.Log.LogWarning("[RollOfTheScoutPandora] 赢家奖励发放失败：物品 " + itemName + " 无效或无法生成。");
            }
        }

        private void ReviveAllAtWinner(Character winner, Vector3 center)
        {
            if (winner == null)
            {
                return;
            }
            int count = 0;
            foreach (Character c in _active)
            {
                if (c == null || c == winner || c.data == null)
                {
                    continue;
                }
                // Only dead or fully passed-out players are revived. A player who is merely passed
                // out stays as they are.
                if (!c.data.dead && !c.data.fullyPassedOut)
                {
                    continue;
                }
                // Scatters each revived player within ±1.5 m horizontally and 1.2 m above the
                // winner's target, so they do not stack on one spot.
                Vector3 pos = center + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 1.2f, UnityEngine.Random.Range(-1.5f, 1.5f));
                c.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, pos, false, -1);
                // Authorizing the revive keeps HandleRevival from reclassifying these players when
                // TickDeaths sees them alive.
                _authorizedReviveAt[StableId(c)] = Time.time;
                PandoraModeBridge.ForceAssign(c, ClassType.None);
                count++;
            }
            Plugin.Log.LogInfo(string.Format("[RollOfTheScoutPandora] 赢家流程：已在赢家周围复活 {0} 名玩家。", count));
        }

        private void TickOvertime()
        {
            if (_modeEnded || _prepActive || _winnerDetermined)
            {
                return;
            }
            // Overtime needs zero alive Pandoras for at least 1 s without interruption. Any alive
            // Pandora resets the clock in TickVictory.
            if (_zeroPandoraSince < 0f || Time.time - _zeroPandoraSince < OvertimeGraceSeconds)
            {
                return;
            }

            float latest = float.MinValue;
            foreach (float t in _pandoraDeathTimes.Values)
            {
                if (t > latest)
                {
                    latest = t;
                }
            }
            // No Pandora death was recorded, so the clock restarts and the check repeats every
            // second.
            if (latest == float.MinValue)
            {
                _zeroPandoraSince = Time.time;
                return;
            }

            int revived = 0;
            List<string> batch = new List<string>();
            foreach (KeyValuePair<string, float> pair in _pandoraDeathTimes)
            {
                // Revives every Pandora who died within 1 s of the latest death. Deaths at 10.0,
                // 12.3 and 12.9 give a threshold of 11.9, so the last two are revived.
                if (pair.Value >= latest - OvertimeGraceSeconds)
                {
                    batch.Add(pair.Key);
                }
            }
            foreach (string id in batch)
            {
                Character c = FindCharacter(id);
                // Players who left or are no longer truly dead are skipped. Their death entries
                // stay until a revival or level reset clears them.
                if (c == null || !IsTrueDead(c))
                {
                    continue;
                }
                Vector3 pos;
                // A zero or missing stored position falls back to where the body is now.
                if (!_pandoraDeathPositions.TryGetValue(id, out pos) || pos == Vector3.zero)
                {
                    pos = c.Center;
                }
                c.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, pos, false, -1);
                _authorizedReviveAt[id] = Time.time;
                PandoraModeBridge.ForceAssign(c, ClassType.Pandora);
                SetSkeleton(c, true);
                _deathRecorded.Remove(id);
                _lastDead[id] = false;
                _pandoraDeathTimes.Remove(id);
                _pandoraDeathPositions.Remove(id);
                revived++;
            }
            _zeroPandoraSince = -1f;
            PandoraModeBridge.RequestDisplaySync();
            Plugin.Log.LogInfo("[RollOfTheScoutPandora] 加时重赛：复活最近死亡批次的 " + revived + " 名潘多拉之子。");
        }

        // ==================== 防孤立传送 ====================

        private float _nextAntiIsolationTeleport;

        private void TickAntiIsolationTeleport()
        {
            if (Time.time < _nextAntiIsolationTeleport)
            {
                return;
            }
            // The timer advances before the config and phase checks, so with the feature off or in
            // a wrong phase it still checks only once per interval.
            _nextAntiIsolationTeleport = Time.time + AntiIsolationTeleportInterval;

            if (!PandoraModeConfig.AntiIsolationTeleportEnabled.Value)
            {
                return;
            }
            if (_prepActive || _winnerDetermined || _modeEnded)
            {
                return;
            }
            FillAlivePandora();
            // At least two alive Pandoras are needed, since the isolated one must be warped to
            // another.
            if (_pandoraAlive.Count <= 1)
            {
                return;
            }

            FillIsolatedPandora(Mathf.Max(1f, PandoraModeConfig.AntiIsolationTeleportRadius.Value));
            if (_isolatedPandora.Count == 0)
            {
                return;
            }

            // 随机挑一个孤立的潘多拉，再挑一个随机的其他潘多拉作为目标
            Character victim = _isolatedPandora[UnityEngine.Random.Range(0, _isolatedPandora.Count)];
            if (victim == null || victim.photonView == null)
            {
                return;
            }

            Character target = null;
            // Random.Range with integers excludes the upper bound, so this picks one of the other
            // Pandoras. With 3 alive it yields 0 or 1, and the loop skips the victim and counts
            // down to the chosen one.
            int attempts = UnityEngine.Random.Range(0, _pandoraAlive.Count - 1);
            foreach (Character p in _pandoraAlive)
            {
                if (p == victim)
                {
                    continue;
                }
                if (attempts-- == 0)
                {
                    target = p;
                    break;
                }
            }
            if (target == null || target.photonView == null)
            {
                return;
            }

            Vector2 offset = UnityEngine.Random.insideUnitCircle * AntiIsolationSafeOffset;
            // Lands within 1 m of the target horizontally and 0.5 m above its centre.
            Vector3 destination = target.Center + new Vector3(offset.x, 0.5f, offset.y);
            victim.photonView.RPC("WarpPlayerRPC", RpcTarget.All, destination, true);

            string victimId = StableId(victim);
            if (!string.IsNullOrEmpty(victimId))
            {
                // TickScoutmasterLinks reads this time to recall scoutmasters chasing a player who
                // was just warped.
                _antiIsolationTeleportAt[victimId] = Time.time;
            }
            Plugin.Log.LogInfo("[RollOfTheScoutPandora] 防孤立传送：" + Nickname(victim)
                + " 半径内无其他潘多拉，已传送到 " + Nickname(target) + " 处。");
        }

        // ==================== 孤立童军领队 ====================

        private float _nextIsolatedScoutmaster;

        /// <summary>
        /// 每 15 秒扫描一次孤立潘多拉，每个孤立者尝试派发一只童军，直到它的专属童军达到 2 只为止。
        /// </summary>
        private void TickIsolatedScoutmasters()
        {
            if (Time.time < _nextIsolatedScoutmaster)
            {
                return;
            }
            // Uses its own timer and radius, independent of the anti-isolation teleport, and also
            // rearms even when disabled.
            _nextIsolatedScoutmaster = Time.time + IsolatedScoutmasterInterval;

            if (!PandoraModeConfig.IsolatedScoutmasterEnabled.Value)
            {
                return;
            }
            if (_prepActive || _winnerDetermined || _modeEnded)
            {
                return;
            }
            FillAlivePandora();
            if (_pandoraAlive.Count <= 1)
            {
                return;
            }

            FillIsolatedPandora(Mathf.Max(1f, PandoraModeConfig.IsolatedScoutmasterRadius.Value));
            foreach (Character victim in _isolatedPandora)
            {
                string victimId = StableId(victim);
                if (string.IsNullOrEmpty(victimId))
                {
                    continue;
                }
                // Spawns at most one scoutmaster per isolated player per scan. Two scans with the
                // player still isolated reach the cap of 2.
                int active = CountActiveLinksForTarget(victimId);
                if (active >= MaxScoutmastersPerPlayer)
                {
                    continue;
                }
                PhotonView view = PandoraModeBridge.SpawnScoutmaster(victim, IsolatedScoutmasterSpawnDistance, IsolatedScoutmasterChaseSeconds);
                // A failed spawn creates no link and is retried on the next scan.
                if (view == null)
                {
                    continue;
                }
                _scoutmasterLinks.Add(new ScoutmasterLink
                {
                    View = view,
                    TargetId = victimId,
                    SpawnedAt = Time.time,
                    ExpireAt = Time.time + IsolatedScoutmasterChaseSeconds
                });
                Plugin.Log.LogInfo(string.Format("[RollOfTheScoutPandora] 孤立童军领队：已在 {0} 半径 {1:0.#} 米外生成，追击 {2:0.#} 秒。",
                    Nickname(victim), IsolatedScoutmasterSpawnDistance, IsolatedScoutmasterChaseSeconds));
            }
        }

        /// <summary>
        /// 检查童军是否该撤离：目标消失、死亡、不再是潘多拉、刚被防孤立传送，或追击时间到期。
        /// </summary>
        private void TickScoutmasterLinks()
        {
            if (_scoutmasterLinks.Count == 0)
            {
                return;
            }
            if (!PandoraModeConfig.IsolatedScoutmasterEnabled.Value)
            {
                // 功能被关闭时，立刻把所有已派出的童军撤走。
                EscapeAllScoutmasters();
                return;
            }
            // Iterates backwards so RemoveAt does not shift the entries still to be visited.
            for (int i = _scoutmasterLinks.Count - 1; i >= 0; i--)
            {
                ScoutmasterLink link = _scoutmasterLinks[i];
                // A destroyed or missing view drops the link without sending any recall RPC.
                if (link == null || link.View == null)
                {
                    _scoutmasterLinks.RemoveAt(i);
                    continue;
                }
                Character target = FindCharacter(link.TargetId);
                bool targetGone = target == null
                    || target.data == null
                    || IsTrueDead(target)
                    || target.data.fullyPassedOut
                    || (HostClassManager.Instance != null && HostClassManager.Instance.GetClassOf(target) != ClassType.Pandora);
                // Recalls the chaser within 2 s of an anti-isolation warp of its target. Link
                // checks run every frame, so they fall inside that window.
                if (!targetGone && _antiIsolationTeleportAt.TryGetValue(link.TargetId, out float tpAt))
                {
                    targetGone = Time.time - tpAt <= AntiIsolationTeleportDetectWindow;
                }
                bool expired = Time.time >= link.ExpireAt;
                if (targetGone || expired)
                {
                    EscapeScoutmaster(link);
                    _scoutmasterLinks.RemoveAt(i);
                }
            }
        }

        private int CountActiveLinksForTarget(string targetId)
        {
            int count = 0;
            foreach (ScoutmasterLink link in _scoutmasterLinks)
            {
                if (link != null && !link.Escaped && link.View != null && link.TargetId == targetId)
                {
                    count++;
                }
            }
            return count;
        }

        private void EscapeScoutmaster(ScoutmasterLink link)
        {
            // Escaped is set even when the view is gone, so the link stops counting toward the
            // per-player cap and is never recalled twice.
            if (link == null || link.Escaped)
            {
                return;
            }
            link.Escaped = true;
            PhotonView view = link.View;
            if (view == null)
            {
                return;
            }
            // 撤回追击状态：取消锁定目标 + 丢到原版 hideySpot 重新进入待命。
            view.RPC("RPCA_SetCurrentTarget", RpcTarget.All, -1, 0f);
            // The three RPCs clear the target, warp to the hiding spot and stop climbing, so the
            // scoutmaster does not keep chasing.
            view.RPC("WarpPlayerRPC", RpcTarget.All, Character.ScoutmasterHideySpot, false);
            view.RPC("StopClimbingRpc", RpcTarget.All, 0f);
        }

        private void EscapeAllScoutmasters()
        {
            if (_scoutmasterLinks.Count == 0)
            {
                return;
            }
            foreach (ScoutmasterLink link in _scoutmasterLinks)
            {
                EscapeScoutmaster(link);
            }
            // The list is cleared after every link has been recalled, so callers can invoke this
            // repeatedly without side effects.
            _scoutmasterLinks.Clear();
        }

        /// <summary>枚举半径内没有其他潘多拉的孤立者。</summary>
        private void FillIsolatedPandora(float radius)
        {
            _isolatedPandora.Clear();
            if (_pandoraAlive.Count <= 1)
            {
                return;
            }
            // Radius is clamped to at least 1 m and compared as a squared distance. Every Pandora
            // is checked against every other, so a pair within range leaves both non-isolated.
            float r = Mathf.Max(1f, radius);
            float sqrRadius = r * r;
            foreach (Character candidate in _pandoraAlive)
            {
                if (candidate == null || candidate.data == null)
                {
                    continue;
                }
                bool hasNearbyPandora = false;
                foreach (Character other in _pandoraAlive)
                {
                    if (other == candidate || other == null || other.data == null)
                    {
                        continue;
                    }
                    float sqr = (other.Center - candidate.Center).sqrMagnitude;
                    if (sqr <= sqrRadius)
                    {
                        hasNearbyPandora = true;
                        break;
                    }
                }
                if (!hasNearbyPandora)
                {
                    _isolatedPandora.Add(candidate);
                }
            }
        }

        /// <summary>
        /// 仅第一至第四关潘多拉模式下生效：存活玩家不再生成奖励宝箱物品；
        /// 当原版允许复活死亡角色且存在倒地或死亡玩家时，放宽为允许生成。
        /// </summary>
        public bool ShouldSuppressRespawnChestItems()
        {
            if (!_runLatched || !_runEnabled || _modeAborted || _modeEnded)
            {
                return false;
            }
            // Applies to levels 1 to 4 only. Level 5 and a mode that is not running never
            // suppress.
            if (_levelIndex < 1 || _levelIndex > 4)
            {
                return false;
            }
            // With nobody dead or down, chest items are suppressed. Otherwise they are suppressed
            // only when Ascents.canReviveDead is false.
            if (!Character.PlayerIsDeadOrDown())
            {
                return true;
            }
            return !Ascents.canReviveDead;
        }

        public void OnCheckpointFlagPlanted(CheckpointFlag flag)
        {
            if (!PhotonNetwork.IsMasterClient || flag == null || !_runLatched || !_runEnabled
                || _modeAborted || _modeEnded)
            {
                return;
            }
            if (_levelIndex < 1 || _levelIndex > 5)
            {
                return;
            }
            // Flags count while the Pandora phase is active, or after a winner even though the
            // bridge is then still active.
            if (!PandoraModeBridge.Active && !_winnerDetermined)
            {
                return;
            }
            PhotonView view = flag.GetComponent<PhotonView>();
            // Flags without an owner, or already recorded, are ignored so each flag appears once
            // in both maps.
            if (view == null || view.Owner == null || _flagsByView.ContainsKey(view))
            {
                return;
            }
            Character c = HostClassManager.Instance != null
                ? HostClassManager.Instance.FindCharacterOfPlayer(view.Owner) : null;
            if (c == null)
            {
                return;
            }
            string id = StableId(c);
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // Stores the planter's class and skeleton state at plant time. OnCheckpointRegain
            // restores from these values.
            FlagRecord record = new FlagRecord
            {
                View = view,
                PlayerId = id,
                ClassAtPlant = HostClassManager.Instance.GetClassOf(c),
                SkeletonAtPlant = c.data != null && c.data.isSkeleton
            };
            _flagsByView[view] = record;
            List<FlagRecord> list;
            if (!_flagsByPlayer.TryGetValue(id, out list))
            {
                list = new List<FlagRecord>();
                _flagsByPlayer[id] = list;
            }
            list.Add(record);
        }

        public void OnCheckpointFlagRemoved(CheckpointFlag flag)
        {
            if (flag == null)
            {
                return;
            }
            PhotonView view = flag.GetComponent<PhotonView>();
            if (view != null)
            {
                RemoveFlag(view);
            }
        }

        /// <summary>
        /// Pops the player's newest flag and removes it from the view map too, so the same flag
        /// cannot be used twice.
        /// </summary>
        private FlagRecord TakeLastFlag(string playerId)
        {
            List<FlagRecord> list;
            if (!_flagsByPlayer.TryGetValue(playerId, out list) || list.Count == 0)
            {
                return null;
            }
            int last = list.Count - 1;
            FlagRecord record = list[last];
            list.RemoveAt(last);
            if (record != null && record.View != null)
            {
                _flagsByView.Remove(record.View);
            }
            return record;
        }

        /// <summary>
        /// Removing a flag by view also removes it from the player's list, and an emptied list is
        /// dropped.
        /// </summary>
        private void RemoveFlag(PhotonView view)
        {
            FlagRecord record;
            if (!_flagsByView.TryGetValue(view, out record))
            {
                return;
            }
            _flagsByView.Remove(view);
            if (record == null)
            {
                return;
            }
            List<FlagRecord> list;
            if (_flagsByPlayer.TryGetValue(record.PlayerId, out list))
            {
                list.Remove(record);
                if (list.Count == 0)
                {
                    _flagsByPlayer.Remove(record.PlayerId);
                }
            }
        }

        /// <summary>
        /// Drops every flag a departing player planted from both maps.
        /// </summary>
        private void RemoveFlagsOfPlayer(string playerId)
        {
            List<FlagRecord> list;
            if (!_flagsByPlayer.TryGetValue(playerId, out list))
            {
                return;
            }
            foreach (FlagRecord record in list)
            {
                if (record != null && record.View != null)
                {
                    _flagsByView.Remove(record.View);
                }
            }
            _flagsByPlayer.Remove(playerId);
        }

        private void TickStatusDisplay()
        {
            if (!PandoraModeBridge.DisplayActive || _modeEnded)
            {
                return;
            }
            bool changed = false;
            foreach (Character c in _active)
            {
                string id = StableId(c);
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                int current = PandoraModeBridge.StatusOf(c);
                int previous;
                // A first sighting counts as a change, so a new player triggers a display sync.
                if (_lastStatus.TryGetValue(id, out previous))
                {
                    if (previous != current)
                    {
                        changed = true;
                    }
                }
                else
                {
                    changed = true;
                }
                // At most one sync is requested per frame however many players changed.
                _lastStatus[id] = current;
            }
            if (changed)
            {
                PandoraModeBridge.RequestDisplaySync();
            }
        }

        private void ShowDeathToast(Character character)
        {
            string name = Nickname(character);
            // Two toasts are sent, one English and one Chinese, with the same name.
            PandoraModeBridge.ShowToast("【" + name + "】died");
            PandoraModeBridge.ShowToast("【" + name + "】死亡");
        }

        private void ShowWinnerToast(Character winner)
        {
            string name = Nickname(winner);
            PandoraModeBridge.ShowToast("Round winner: 【" + name + "】");
            PandoraModeBridge.ShowToast("本轮最终获胜玩家：【" + name + "】");
        }

        private static bool IsInAirportScene()
        {
            Scene scene = SceneManager.GetActiveScene();
            // Any valid active scene whose name contains "Airport" counts.
            return scene.IsValid() && scene.name.Contains("Airport");
        }

        private static bool IsAlive(Character character)
        {
            if (character == null || character.data == null)
            {
                return false;
            }
            // Alive excludes passed-out players, while IsTrueDead looks only at the dead flag. A
            // passed-out player is therefore neither alive for victory counting nor dead for death
            // tracking.
            return !character.data.dead && !character.data.passedOut && !character.data.fullyPassedOut;
        }

        private static bool IsTrueDead(Character character)
        {
            return character != null && character.data != null && character.data.dead;
        }

        private static string StableId(Character character)
        {
            if (character == null)
            {
                return null;
            }
            // Prefers the bridge id and otherwise falls back to "v:" plus the PhotonView id, so a
            // character whose bridge id changes can be counted as a new player.
            string bridgeId = PandoraModeBridge.StableIdOf(character);
            if (!string.IsNullOrEmpty(bridgeId))
            {
                return bridgeId;
            }
            PhotonView view = character.photonView;
            return view != null ? "v:" + view.ViewID : null;
        }

        /// <summary>
        /// Linear search of the current active list. A player who left returns null.
        /// </summary>
        private Character FindCharacter(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            foreach (Character c in _active)
            {
                if (StableId(c) == id)
                {
                    return c;
                }
            }
            return null;
        }

        private static string Nickname(Character character)
        {
            if (character == null)
            {
                return "?";
            }
            // Uses the character name, then the owning player's nickname, and "?" when neither is
            // available.
            if (!string.IsNullOrEmpty(character.characterName))
            {
                return character.characterName;
            }
            Player owner = character.photonView != null ? character.photonView.Owner : null;
            return owner != null && !string.IsNullOrEmpty(owner.NickName) ? owner.NickName : "?";
        }

        private static void SetSkeleton(Character character, bool value)
        {
            if (character == null || character.data == null)
            {
                return;
            }
            // Skips the call when the state already matches, which makes the per-frame skeleton
            // re-application cheap.
            if (character.data.isSkeleton == value)
            {
                return;
            }
            character.data.SetSkeleton(value);
        }

        /// <summary>
        /// Snapshot of one planted checkpoint flag, kept in both flag maps.
        /// </summary>
        private sealed class FlagRecord
        {
            public PhotonView View;
            public string PlayerId;
            public ClassType ClassAtPlant;
            public bool SkeletonAtPlant;
        }

        /// <summary>
        /// One spawned scoutmaster chasing TargetId until ExpireAt. Escaped marks it as recalled.
        /// </summary>
        private sealed class ScoutmasterLink
        {
            public PhotonView View;
            public string TargetId;
            public float SpawnedAt;
            public float ExpireAt;
            public bool Escaped;
        }
    }
}
