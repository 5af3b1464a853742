using Mivetia.Services;

namespace Mivetia.Tests;

public class HotkeyAndSettingsTests
{
    const uint Alt = 1, Control = 2, Shift = 4, S = 0x53, P = 0x50;

    /// <summary>Stands for RegisterHotKey: a key is taken while any id holds it, or while another program does.</summary>
    sealed class Keyboard
    {
        public readonly Dictionary<int, (uint, uint)> Held = [];
        public readonly HashSet<(uint, uint)> Foreign = [];
        public bool Register(int id, uint modifiers, uint key)
            => !Foreign.Contains((modifiers, key)) && !Held.ContainsValue((modifiers, key)) && Held.TryAdd(id, (modifiers, key));
        public CaptureHotkeys Hotkeys() => new(Register, id => Held.Remove(id));
    }

    [Fact]
    public void Set_swaps_two_keys_and_refuses_the_same_key_twice()
    {
        var keyboard = new Keyboard();
        var hotkeys = keyboard.Hotkeys();
        Assert.True(hotkeys.Set(new(Control | Shift, S), new(Control | Alt, S)));
        // The two combinations trade places between the public and the private id.
        Assert.True(hotkeys.Set(new(Control | Alt, S), new(Control | Shift, S)));
        Assert.Equal((Control | Alt, S), keyboard.Held[CaptureHotkeys.PublicId]);
        // The same key for both captures is refused, and the previous two registrations stay in
        // place.
        Assert.False(hotkeys.Set(new(Control, P), new(Control, P)));
        Assert.Equal("Öffentliche und private Aufnahme benötigen verschiedene Tastenkombinationen.", hotkeys.Error);
        Assert.Equal(2, keyboard.Held.Count);
    }

    [Fact]
    public void Set_restores_the_previous_pair_when_a_new_key_is_taken()
    {
        var keyboard = new Keyboard();
        var hotkeys = keyboard.Hotkeys();
        hotkeys.Set(new(Control | Shift, S), new(Control | Alt, S));
        keyboard.Foreign.Add((Control, P));
        // Control+P is held by another program, so the private key cannot be taken and the old
        // pair must come back.
        Assert.False(hotkeys.Set(new(Control | Shift, 0x70), new(Control, P)));
        Assert.Equal("Die Tastenkombination für private Aufnahmen ist bereits belegt.", hotkeys.Error);
        Assert.Equal((Control | Shift, S), keyboard.Held[CaptureHotkeys.PublicId]);
        Assert.Equal((Control | Alt, S), keyboard.Held[CaptureHotkeys.PrivateId]);
        Assert.False(hotkeys.Set(new(Control, P), new(Alt, P)));
        Assert.Equal("Die Tastenkombination für öffentliches Teilen ist bereits belegt.", hotkeys.Error);
        // When the old pair cannot come back either, the error says so.
        keyboard.Foreign.Add((Control | Shift, S));
        Assert.False(hotkeys.Set(new(Control, P), new(Alt, P)));
        Assert.EndsWith("Bitte erneut speichern.", hotkeys.Error);
    }

    [Theory]
    [InlineData(Control, S, true)]
    [InlineData(0u, S, false)]
    [InlineData(0u, 0x70u, true)]
    [InlineData(0u, 0x7Bu, true)]
    [InlineData(0u, 0x7Cu, false)]
    [InlineData(0u, 0x2Cu, true)]
    [InlineData(Shift, 0x30u, false)]
    [InlineData(8u, S, false)]
    public void Valid_needs_a_modifier_for_letters_and_allows_function_and_print_keys(uint modifiers, uint key, bool valid)
        => Assert.Equal(valid, CaptureHotkeys.Valid(new(modifiers, key)));

    [Fact]
    public void Settings_are_saved_and_loaded_and_fall_back_to_defaults()
    {
        var file = Path.Combine(Settings.DataDirectory, "settings.json");
        Directory.CreateDirectory(Settings.DataDirectory);
        // Broken JSON makes Load fall back to the defaults instead of throwing.
        File.WriteAllText(file, "{kaputt");
        Assert.Equal(ApiClient.Website, Settings.Load().ServerUrl);
        new Settings { ServerUrl = "http://127.0.0.1:5080", HotkeyKey = 0x70, Notify = false }.Save();
        var loaded = Settings.Load();
        // MinimizeToTray was not set before saving, so it keeps its default of true.
        Assert.Equal(("http://127.0.0.1:5080", 0x70u, false, true), (loaded.ServerUrl, loaded.HotkeyKey, loaded.Notify, loaded.MinimizeToTray));
        File.Delete(file);
        // With the file deleted, Load returns the default settings again.
        Assert.Equal(0x53u, Settings.Load().HotkeyKey);
    }
}
