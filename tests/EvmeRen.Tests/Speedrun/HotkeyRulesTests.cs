using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using EvmeRen.Tests.Services;
using Xunit;

namespace EvmeRen.Tests.Speedrun;

/// <summary>The run hotkeys' bindings; they are kept through App.Services, so this runs on Windows only.</summary>
[Collection(DataFolderCollection.Name)]
public class HotkeyRulesTests
{
    [WindowsFact]
    public void Bindings_start_on_the_numpad_and_a_combo_is_taken_by_one_action_only()
    {
        using var data = new TempDataFolder();
        Assert.Equal(new[] { SpeedrunHotkeyPreferences.VkNumpad1, SpeedrunHotkeyPreferences.VkNumpad2, SpeedrunHotkeyPreferences.VkNumpad3,
                SpeedrunHotkeyPreferences.VkNumpad8, SpeedrunHotkeyPreferences.VkNumpad9 },
            SpeedrunHotkeyPreferences.GetAll().Select(b => b.Vk));
        int changed = 0;
        void OnChanged() => changed++;
        SpeedrunHotkeyPreferences.Changed += OnChanged;
        try
        {
            SpeedrunHotkeyPreferences.Set(SpeedrunHotkeyAction.Split, 2, 0x20);
            Assert.Equal(1, changed);
            Assert.Equal((2, 0x20), (SpeedrunHotkeyPreferences.Get(SpeedrunHotkeyAction.Split).Modifiers, SpeedrunHotkeyPreferences.Get(SpeedrunHotkeyAction.Split).Vk));
            Assert.True(SpeedrunHotkeyPreferences.IsComboTakenByOtherAction(SpeedrunHotkeyAction.Reset, 2, 0x20));
            Assert.False(SpeedrunHotkeyPreferences.IsComboTakenByOtherAction(SpeedrunHotkeyAction.Split, 2, 0x20));
            Assert.False(SpeedrunHotkeyPreferences.IsComboTakenByOtherAction(SpeedrunHotkeyAction.Reset, 0, 0x20));
            // An unbound key (0) never clashes, so several actions may be cleared.
            SpeedrunHotkeyPreferences.Set(SpeedrunHotkeyAction.UndoSplit, 0, 0);
            Assert.False(SpeedrunHotkeyPreferences.IsComboTakenByOtherAction(SpeedrunHotkeyAction.SkipSplit, 0, 0));
        }
        finally
        {
            SpeedrunHotkeyPreferences.Changed -= OnChanged;
            SpeedrunHotkeyPreferences.Set(SpeedrunHotkeyAction.Split, 0, SpeedrunHotkeyPreferences.VkNumpad1);
            SpeedrunHotkeyPreferences.Set(SpeedrunHotkeyAction.UndoSplit, 0, SpeedrunHotkeyPreferences.VkNumpad8);
        }
    }
}
