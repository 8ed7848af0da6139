/*
 * Turns a countdown clock reading, which may be missing or misread, into a MatchTimerState for the
 * jungle, boss and halftime timers, plus voice alert clips. The caller passes each new reading to
 * ProcessScannedTime. Readings are checked against an estimate taken from the last trusted reading
 * and the real time that has passed since it. When a reading is dropped or absent, that estimate
 * is used instead. The played sets and flags are shared across calls, so each warning or spawn
 * clip is queued at most once per spawn time.
 */
using System;
using System.Collections.Generic;

namespace WWMTool.Services
{
    public class MatchTimerService
    {
        /// <summary>
        /// Anchor reading for extrapolation; because the clock counts down, the expected value is
        /// this minus the real time elapsed since _lastSeenRealTime.
        /// </summary>
        private TimeSpan? _lastSeenTime = null;
        private DateTime _lastSeenRealTime = DateTime.MinValue;
        private bool _hasPlayedBoss1 = false;
        private bool _hasPlayedBoss2 = false;
        private bool _matchStarted = false;
        /// <summary>
        /// Counts consecutive readings more than 10s away from the estimate; the third in a row is
        /// accepted as the new truth.
        /// </summary>
        private int _outlierCount = 0;
        private TimeSpan? _lastValidScannedTime = null;

        /// <summary>
        /// Keyed by spawn second, so each of the five jungle spawns gets its own one-time 60s
        /// warning.
        /// </summary>
        private readonly HashSet<int> _playedJungle60 = new HashSet<int>();
        private bool _playedBoss1_60 = false;
        private readonly HashSet<int> _playedJungleSpawn = new HashSet<int>();
        private bool _playedBoss1Spawn = false;
        private bool _playedBoss2_60 = false;
        private bool _playedBoss2Spawn = false;
        private bool _playedHalftime = false;
        private bool _playedHalftime60 = false;

        /// <summary>
        /// Re-anchors the estimate at the given time and clears pending outliers, so the next
        /// scanned reading is judged against this value.
        /// </summary>
        public void ForceSetMatchTime(TimeSpan time)
        {
            _matchStarted = true;
            _lastSeenTime = time;
            _lastSeenRealTime = DateTime.Now;
            _outlierCount = 0;
        }

        public MatchTimerState ProcessScannedTime(TimeSpan? scannedTime)
        {
            var state = new MatchTimerState();

            if (scannedTime.HasValue)
            {
                // A reading of at least 30s starts the match; lower readings are ignored until
                // then.
                if (!_matchStarted && scannedTime.Value.TotalSeconds >= 30) // Ignore readings below 30s before the match has started
                {
                    _matchStarted = true;
                }
                else if (!_matchStarted)
                {
                    return state;
                }
            }
            else if (!_matchStarted)
            {
                return state; // Fully unstarted - no OCR read at all
            }

            TimeSpan? evalTime = scannedTime;

            if (evalTime.HasValue && _lastSeenTime.HasValue)
            {
                TimeSpan timeSinceLastRead = DateTime.Now - _lastSeenRealTime;
                // Example: if 1000s was read 4s ago, the expected value is 996s, so a read of 980s
                // (16s off) counts as an outlier.
                TimeSpan expectedTime = _lastSeenTime.Value.Subtract(timeSinceLastRead);

                if (Math.Abs((evalTime.Value - expectedTime).TotalSeconds) > 10)
                {
                    _outlierCount++;
                    // The first two outliers are dropped, so the fallback below uses the estimate.
                    // The third resets the counter to zero, so the anchoring step accepts the
                    // reading.
                    if (_outlierCount < 3)
                    {
                        evalTime = null;
                    }
                    else
                    {
                        _outlierCount = 0;
                    }
                }
                else
                {
                    _outlierCount = 0;
                }
            }

            if (!evalTime.HasValue && _lastSeenTime.HasValue)
            {
                // Fallback to estimating time based on last real known state
                TimeSpan timeSinceLastRead = DateTime.Now - _lastSeenRealTime;
                evalTime = _lastSeenTime.Value.Subtract(timeSinceLastRead);

                // Clamps the extrapolated value so it never goes below zero once the clock has run
                // out.
                if (evalTime.Value.TotalSeconds < 0)
                {
                    evalTime = TimeSpan.Zero;
                }
            }

            if (!evalTime.HasValue)
            {
                return state;
            }

            // Readings dropped as outliers do not move the anchor, so later estimates still start
            // from the last trusted reading.
            if (scannedTime.HasValue && _outlierCount == 0)
            {
                _lastSeenTime = scannedTime;
                _lastSeenRealTime = DateTime.Now;
            }

            state.CurrentMatchTime = evalTime;
            // Truncates fractional seconds, e.g. 1500.9s becomes 1500.
            int currentSeconds = (int)evalTime.Value.TotalSeconds;

            var dynamicVoiceAlerts = new List<string>();

            // --- JUNGLE LOGIC ---
            // The clock counts down; jungles spawn when the remaining time reaches
            // 25:00 (1500), 20:00 (1200), 15:00 (900), 10:00 (600) and 5:00 (300).

            int[] jungleSpawnSeconds = { 1500, 1200, 900, 600, 300 };

            state.ShowJungleTimer = true;
            bool hasJungleEvent = false;

            // Spawns are checked from latest to earliest, and the first active or upcoming one
            // ends the loop. Example: at 1230s, the 1500 entry matches nothing. The 1200 entry
            // queues Jungle60, then shows "Jungle in: 00:30".
            for (int i = 0; i < jungleSpawnSeconds.Length; i++)
            {
                int jSpawn = jungleSpawnSeconds[i];

                // 60s warning
                if (currentSeconds <= jSpawn + 60 && currentSeconds > jSpawn && !_playedJungle60.Contains(jSpawn))
                {
                    _playedJungle60.Add(jSpawn);
                    dynamicVoiceAlerts.Add("Jungle60.mp3");
                }

                // Check if we are currently in the 60s SPAWNED window
                if (currentSeconds <= jSpawn && currentSeconds > jSpawn - 60)
                {
                    state.JungleTimerText = "SPAWNED";
                    state.JungleColor = "#00FF00";
                    hasJungleEvent = true;

                    // Play spawn sound only once per spawn event
                    if (!_playedJungleSpawn.Contains(jSpawn))
                    {
                        _playedJungleSpawn.Add(jSpawn);
                        dynamicVoiceAlerts.Add("JungleSpawning.mp3");
                    }
                    break;
                }

                // Check if we are approaching this spawn
                if (currentSeconds > jSpawn)
                {
                    int secondsUntilSpawn = currentSeconds - jSpawn;
                    state.JungleTimerText = $"Jungle in: {TimeSpan.FromSeconds(secondsUntilSpawn):mm\\:ss}";
                    state.JungleColor = "#FF4500";
                    hasJungleEvent = true;
                    break;
                }
            }

            // If we processed past all jungle spawns, or none are imminent, hide jungle timer.
            if (!hasJungleEvent)
            {
                if (currentSeconds <= 300 && currentSeconds > 240)
                {
                    state.JungleTimerText = "SPAWNED";
                    state.JungleColor = "#00FF00";
                }
                else
                {
                    // Reached once the clock is at or below 240s, after the last jungle spawn
                    // window has closed.
                    state.ShowJungleTimer = false;
                }
            }

            // --- BOSS LOGIC ---
            // Boss 1 spawns at 25:00 (1500), the buff boss at 15:00 (900), each with a 60s warning.

            state.ShowBossTimer = true;

            // Above 1500s the timer counts down to boss 1, and the 60s warning fires once inside
            // 1501–1560s.
            if (currentSeconds > 1500)
            {
                int timeUntilBoss1 = currentSeconds - 1500;
                state.BossTimerText = $"BOSS in: {TimeSpan.FromSeconds(timeUntilBoss1):mm\\:ss}";
                if (currentSeconds <= 1560 && !_playedBoss1_60)
                {
                    _playedBoss1_60 = true;
                    // Boss and halftime clips go straight into VoiceAlerts, while jungle clips are
                    // appended at the end. Boss and halftime clips therefore come first when they
                    // fall on the same tick.
                    state.VoiceAlerts.Add("Boss60.mp3");
                }
            }
            else if (currentSeconds <= 1500 && currentSeconds > 1440) // 60s window for Boss 1 spawn
            {
                state.BossTimerText = "SPAWNED";
                // PlayBossSound and the BossSpawning clip use separate flags, and each fires only
                // on the first tick inside the spawn window.
                if (!_hasPlayedBoss1)
                {
                    state.PlayBossSound = true;
                    _hasPlayedBoss1 = true;
                }
                if (!_playedBoss1Spawn)
                {
                    _playedBoss1Spawn = true;
                    state.VoiceAlerts.Add("BossSpawning.mp3");
                }
            }
            else if (currentSeconds <= 1440 && currentSeconds > 900) // After Boss 1, before Boss 2 (15:00)
            {
                // Example: at 1000s this shows "Buff BOSS in: 01:40", and the Boss60 clip is
                // queued once the value drops to 960s.
                int timeUntilBoss2 = currentSeconds - 900;
                state.BossTimerText = $"Buff BOSS in: {TimeSpan.FromSeconds(timeUntilBoss2):mm\\:ss}";
                if (currentSeconds <= 960 && !_playedBoss2_60)
                {
                    _playedBoss2_60 = true;
                    state.VoiceAlerts.Add("Boss60.mp3");
                }
            }
            else if (currentSeconds <= 900 && currentSeconds > 840) // Boss 2 spawn
            {
                state.BossTimerText = "SPAWNED";
                if (!_hasPlayedBoss2)
                {
                    state.PlayBossSound = true;
                    _hasPlayedBoss2 = true;
                }
                if (!_playedBoss2Spawn)
                {
                    _playedBoss2Spawn = true;
                    state.VoiceAlerts.Add("BossSpawning.mp3");
                }
            }
            else
            {
                // Below 841s no boss is pending, so the boss timer is hidden.
                state.ShowBossTimer = false;
            }

            // --- HALFTIME LOGIC ---
            // Halftime starts at 20:00 of match time (1200s), with a 60s warning.

            if (currentSeconds > 1200)
            {
                int timeUntilHalftime = currentSeconds - 1200;
                state.ShowHalftimeTimer = true;
                state.HalftimeTimerText = $"Halftime in: {TimeSpan.FromSeconds(timeUntilHalftime):mm\\:ss}";
                // The halftime clip is queued once, on the first tick within 60s of 1200s.
                if (currentSeconds <= 1260 && !_playedHalftime60)
                {
                    _playedHalftime60 = true;
                    state.VoiceAlerts.Add("HALF-TIME.mp3");
                }
            }
            else if (currentSeconds <= 1200 && currentSeconds > 1140)
            {
                state.ShowHalftimeTimer = true;
                state.HalftimeTimerText = "HALFTIME STARTS!";
            }
            else
            {
                state.ShowHalftimeTimer = false;
            }

            // Jungle alerts collected during the loop are added last, after any boss or halftime
            // clips queued on this tick.
            state.VoiceAlerts.AddRange(dynamicVoiceAlerts);
            return state;
        }
    }
}
