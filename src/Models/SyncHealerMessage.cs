/*
 * Sync message that carries either a broadcast text or per-role name lists for one side, and
 * renders itself as a single chat line.
 */
using System;
using System.Collections.Generic;

namespace WWMTool.Models
{
    public sealed class SyncHealerMessage
    {
        public string Type { get; init; } = "healers";
        public string Side { get; init; } = "Enemy";
        public List<string> HealerNames { get; init; } = new();
        public List<string> TankNames { get; init; } = new();
        public List<string> DpsNames { get; init; } = new();
        public List<string> NamelessNames { get; init; } = new();
        public List<string> FanUserNames { get; init; } = new();
        public string Sender { get; init; } = string.Empty;
        public string BroadcastText { get; init; } = string.Empty;
        public string Role { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public int Count { get; init; }
        public int MinutesLeft { get; init; }

        public string ToChatString()
        {
            // The type is matched without case, so "Broadcast" also takes this branch; a blank
            // sender shows as "Unknown".
            if (string.Equals(Type, "broadcast", StringComparison.OrdinalIgnoreCase))
            {
                var sender = string.IsNullOrWhiteSpace(Sender) ? "Unknown" : Sender;
                return $"[Broadcast] {sender}: {BroadcastText}";
            }

            // Only the healer, tank and DPS lists decide this case; nameless and fan-user names
            // are never part of the chat line.
            if (HealerNames.Count == 0 && TankNames.Count == 0 && DpsNames.Count == 0)
                return $"[{Side}] NO ROLES DETECTED";

            // Empty role lists are skipped, so only the present roles are joined with " | ".
            var parts = new List<string>();
            if (HealerNames.Count > 0) parts.Add($"H: {string.Join(", ", HealerNames)}");
            if (TankNames.Count > 0) parts.Add($"T: {string.Join(", ", TankNames)}");
            if (DpsNames.Count > 0) parts.Add($"D: {string.Join(", ", DpsNames)}");
            // With side "Enemy", healers A and B and DPS C, this returns "[Enemy] H: A, B | D: C".
            return $"[{Side}] {string.Join(" | ", parts)}";
        }
    }
}
