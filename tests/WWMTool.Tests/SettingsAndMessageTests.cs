/*
 * Tests AppSettingsService round-trips and its fallback to defaults, and the chat text
 * SyncHealerMessage builds for broadcasts, roles and empty role lists.
 */
using WWMTool.Models;
using WWMTool.Services;
using Xunit;

namespace WWMTool.Tests;

public class SettingsAndMessageTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedAndBadFilesLoadAsDefaults()
    {
        // On Linux, ApplicationData is XDG_CONFIG_HOME.
        var folder = Directory.CreateTempSubdirectory().FullName;
        // This sets the variable for the whole test process, so settings then go into the temp
        // folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        var service = new AppSettingsService();
        var expiry = new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        service.Save(new AppSettings { Username = "Ann", RoomCode = "r1", OcrHotkeyKey = "K", PremiumExpiry = expiry, PremiumPromoDismissed = true });
        var loaded = service.Load();

        // Only the key was set, so Ctrl+Shift comes from the default OCR hotkey modifiers.
        Assert.Equal(("Ann", "r1", "Ctrl+Shift+K", expiry, true),
            (loaded.Username, loaded.RoomCode, loaded.OcrHotkeyDisplay, loaded.PremiumExpiry, loaded.PremiumPromoDismissed));
        var file = Path.Combine(folder, "ObderenGvGHelper", "settings.json");
        // Broken JSON and a bare null both load as default settings instead of throwing.
        foreach (var bad in new[] { "{ not json", "null" })
        {
            File.WriteAllText(file, bad);
            Assert.Equal("", service.Load().Username);
        }
    }

    [Fact]
    public void ChatStringsForBroadcastRolesAndNoRoles()
    {
        // A blank sender shows as Unknown, and a broadcast ignores its role lists.
        Assert.Equal("[Broadcast] Unknown: push mid",
            new SyncHealerMessage { Type = "Broadcast", Sender = " ", BroadcastText = "push mid", HealerNames = ["A"] }.ToChatString());
        // Without a side the text is tagged Enemy; healers, tanks and DPS go into H, T and D.
        Assert.Equal("[Enemy] H: A, B | T: C | D: E",
            new SyncHealerMessage { HealerNames = ["A", "B"], TankNames = ["C"], DpsNames = ["E"] }.ToChatString());
        // Nameless and fan names don't count as roles, so this still reads as no roles.
        Assert.Equal("[Ally] NO ROLES DETECTED",
            new SyncHealerMessage { Side = "Ally", NamelessNames = ["N"], FanUserNames = ["F"] }.ToChatString());
    }
}
