/*
 * User settings with defaults for identity, four hotkey combinations, overlay layout, volume and
 * premium state. The plain properties are read and written freely, while the JsonIgnore properties
 * are computed from them and left out of JSON serialization.
 */
using System;
using System.Text.Json.Serialization;

namespace WWMTool.Models
{
    public sealed class AppSettings
    {
        public string Username { get; set; } = string.Empty;
        public string RoomCode { get; set; } = string.Empty;

        /// <summary>
        /// Each hotkey is a modifier-flag triple plus a key name; with defaults this one is Ctrl+O
        /// and broadcast is Ctrl+B.
        /// </summary>
        public bool   HotkeyCtrl { get; set; } = true;
        public bool   HotkeyAlt { get; set; }
        public bool   HotkeyShift { get; set; }
        public string HotkeyKey { get; set; } = "O";

        public bool   BroadcastHotkeyCtrl { get; set; } = true;
        public bool   BroadcastHotkeyAlt { get; set; }
        public bool   BroadcastHotkeyShift { get; set; }
        public string BroadcastHotkeyKey { get; set; } = "B";

        /// <summary>
        /// The OCR and timer hotkeys default to Ctrl+Shift+L and Ctrl+Shift+T, so they use two
        /// modifiers each.
        /// </summary>
        public bool   OcrHotkeyCtrl { get; set; } = true;
        public bool   OcrHotkeyAlt { get; set; }
        public bool   OcrHotkeyShift { get; set; } = true;
        public string OcrHotkeyKey { get; set; } = "L";

        public bool   TimerHotkeyCtrl { get; set; } = true;
        public bool   TimerHotkeyAlt { get; set; }
        public bool   TimerHotkeyShift { get; set; } = true;
        public string TimerHotkeyKey { get; set; } = "T";

        public double OverlayOpacity { get; set; } = 0.75;
        public double OverlayFontSize { get; set; } = 20.0;
        public double OverlayWidth { get; set; } = 560.0;
        public double OverlayHeight { get; set; } = 210.0;

        public int NotificationVolume { get; set; } = 50;

        public string PremiumToken { get; set; } = string.Empty;
        /// <summary>
        /// Compared against DateTime.UtcNow, so the expiry should hold a UTC time; the MinValue
        /// default means no time-limited premium.
        /// </summary>
        public DateTime PremiumExpiry { get; set; } = DateTime.MinValue;
        public bool PremiumLifetime { get; set; } = false;

        public bool PremiumPromoDismissed { get; set; } = false;

        /// <summary>
        /// Lifetime premium wins regardless of expiry; otherwise premium is active only while the
        /// expiry is strictly in the future.
        /// </summary>
        [JsonIgnore] public bool IsPremiumActive => PremiumLifetime || PremiumExpiry > DateTime.UtcNow;
        /// <summary>
        /// Modifiers are always joined in Ctrl, Alt, Shift order and the key is upper-cased, so
        /// Ctrl plus Shift with key "o" gives "Ctrl+Shift+O".
        /// </summary>
        [JsonIgnore] public string HotkeyDisplay => (HotkeyCtrl ? "Ctrl+" : "") + (HotkeyAlt ? "Alt+" : "") + (HotkeyShift ? "Shift+" : "") + HotkeyKey.ToUpperInvariant();
        [JsonIgnore] public string BroadcastHotkeyDisplay => (BroadcastHotkeyCtrl ? "Ctrl+" : "") + (BroadcastHotkeyAlt ? "Alt+" : "") + (BroadcastHotkeyShift ? "Shift+" : "") + BroadcastHotkeyKey.ToUpperInvariant();
        [JsonIgnore] public string OcrHotkeyDisplay => (OcrHotkeyCtrl ? "Ctrl+" : "") + (OcrHotkeyAlt ? "Alt+" : "") + (OcrHotkeyShift ? "Shift+" : "") + OcrHotkeyKey.ToUpperInvariant();
        [JsonIgnore] public string TimerHotkeyDisplay => (TimerHotkeyCtrl ? "Ctrl+" : "") + (TimerHotkeyAlt ? "Alt+" : "") + (TimerHotkeyShift ? "Shift+" : "") + TimerHotkeyKey.ToUpperInvariant();
    }
}
