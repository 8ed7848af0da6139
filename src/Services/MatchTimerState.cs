/*
 * Holds timer overlay state: the current match time, plus visibility flags and display text for
 * the jungle, boss and halftime timers. It also carries the jungle color, a boss-sound flag and a
 * list of voice-alert strings. By default everything is hidden and empty, and the jungle color is
 * green.
 */
using System;
using System.Collections.Generic;

namespace WWMTool.Services;

public class MatchTimerState
{
    public TimeSpan? CurrentMatchTime { get; set; } = null;
    
    public bool ShowJungleTimer { get; set; } = false;
    public string JungleTimerText { get; set; } = "";
    public string JungleColor { get; set; } = "#00FF00";
    
    public bool ShowBossTimer { get; set; } = false;
    public string BossTimerText { get; set; } = "";
    public bool PlayBossSound { get; set; } = false;
    
    public bool ShowHalftimeTimer { get; set; } = false;
    public string HalftimeTimerText { get; set; } = "";

    public List<string> VoiceAlerts { get; set; } = new();
}
