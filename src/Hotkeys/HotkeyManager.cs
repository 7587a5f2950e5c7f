/*
 * Turns the three shortcut strings in the settings into system-wide hotkeys registered on one
 * window handle, each under a fixed id. Register first unregisters all three and clears Warnings.
 * It then records a warning for each combo that fails to parse or to register. HandleHotkey takes
 * the id of a pressed hotkey and raises the matching event, ignoring unknown ids.
 */
using System.Windows.Input;
using BravaNo.Interop;
using BravaNo.Settings;

namespace BravaNo.Hotkeys;

/// <summary>
/// Parses hotkey strings such as "Ctrl+Shift+S" and registers them system-wide via
/// RegisterHotKey. Conflicts (already used by another app) are reported in <see cref="Warnings"/>.
/// </summary>
public sealed class HotkeyManager
{
    /// <summary>
    /// RegisterHotKey, UnregisterHotKey and HandleHotkey all use these ids, so they must stay
    /// distinct.
    /// </summary>
    private const int IdRegion = 1;
    private const int IdFullScreen = 2;
    private const int IdActiveWindow = 3;

    private readonly nint _hwnd;

    /// <summary>Conflicts or malformed combos found on the last <see cref="Register"/> call.</summary>
    public List<string> Warnings { get; } = new();

    public event Action? RegionPressed;
    public event Action? FullScreenPressed;
    public event Action? ActiveWindowPressed;

    public HotkeyManager(nint hwnd)
    {
        _hwnd = hwnd;
    }

    public void Register(AppSettings settings)
    {
        // Unregistering first lets a changed combo be registered without clashing with this
        // window's own earlier registration under the same id.
        Unregister();
        Warnings.Clear();
        TryRegister(IdRegion, settings.HotkeyRegion, "Region capture");
        TryRegister(IdFullScreen, settings.HotkeyFullScreen, "Full screen capture");
        TryRegister(IdActiveWindow, settings.HotkeyActiveWindow, "Active window capture");
    }

    public void Unregister()
    {
        // All three ids are released whether or not they were registered, and the results are not
        // checked.
        NativeMethods.UnregisterHotKey(_hwnd, IdRegion);
        NativeMethods.UnregisterHotKey(_hwnd, IdFullScreen);
        NativeMethods.UnregisterHotKey(_hwnd, IdActiveWindow);
    }

    public void HandleHotkey(int id)
    {
        switch (id)
        {
            case IdRegion: RegionPressed?.Invoke(); break;
            case IdFullScreen: FullScreenPressed?.Invoke(); break;
            case IdActiveWindow: ActiveWindowPressed?.Invoke(); break;
        }
    }

    private void TryRegister(int id, string combo, string label)
    {
        // A combo that fails to parse is reported and never reaches RegisterHotKey.
        if (!TryParse(combo, out var mods, out var vk))
        {
            Warnings.Add($"{label}: '{combo}' is not a valid hotkey.");
            return;
        }

        // NoRepeat stops a held key from firing repeatedly.
        const uint MOD_NOREPEAT = 0x4000;
        uint flags = (uint)mods | MOD_NOREPEAT;

        if (!NativeMethods.RegisterHotKey(_hwnd, id, flags, vk))
        {
            Warnings.Add($"{label}: the shortcut '{combo}' is already in use by another app.");
        }
    }

    /// <summary>Parses e.g. "Ctrl+Shift+S" → (Control|Shift, VK for S).</summary>
    private static bool TryParse(string combo, out NativeMethods.HotkeyModifiers mods, out uint vk)
    {
        mods = NativeMethods.HotkeyModifiers.None;
        vk = 0;
        if (string.IsNullOrWhiteSpace(combo))
        {
            return false;
        }

        string? keyPart = null;
        // Empty and padded parts are dropped, so " Ctrl + Shift + S " gives ctrl, shift and S; a
        // later non-modifier part replaces an earlier one.
        foreach (var raw in combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (raw.ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    mods |= NativeMethods.HotkeyModifiers.Control;
                    break;
                case "shift":
                    mods |= NativeMethods.HotkeyModifiers.Shift;
                    break;
                case "alt":
                    mods |= NativeMethods.HotkeyModifiers.Alt;
                    break;
                case "win":
                case "windows":
                    mods |= NativeMethods.HotkeyModifiers.Win;
                    break;
                default:
                    keyPart = raw;
                    break;
            }
        }

        if (keyPart is null)
        {
            return false;
        }
        // Key names follow the WPF Key enum, ignoring case: "s" becomes Key.S and "F5" becomes
        // Key.F5. A lone digit names its key, so "1" becomes Key.D1 and not the enum value 1.
        if (keyPart.Length == 1 && char.IsAsciiDigit(keyPart[0])) keyPart = "D" + keyPart;
        if (!Enum.TryParse<Key>(keyPart, ignoreCase: true, out var key))
        {
            return false;
        }
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        if (virtualKey == 0)
        {
            return false;
        }
        vk = (uint)virtualKey;
        // At least one modifier is required, so "S" alone fails even though it names a valid key.
        return mods != NativeMethods.HotkeyModifiers.None;
    }
}
