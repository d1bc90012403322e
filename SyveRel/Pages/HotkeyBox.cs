/*
 * Builds a hotkey editor from two buttons: one records the next key combination into the given
 * HotkeySpec, and a small one turns the hotkey off. A local `listening` flag is shared by the
 * handlers. A click sets it, PreviewKeyDown consumes keys only while it is set, and Esc or loss of
 * focus clears it. Each successful capture or disable changes the spec in place, refreshes the
 * button text and then calls `changed`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyveRel.Core.Config;
using SyveRel.UI;

namespace SyveRel.Pages;

/// <summary>
/// Click-to-record hotkey selector: a button captures the next key combination, a small
/// "x" disables the hotkey entirely. Esc cancels recording.
/// </summary>
public static class HotkeyBox
{
    public static FrameworkElement Create(HotkeySpec spec, bool allowRightShift, System.Action changed)
    {
        Button btn = new() { Content = spec.Display(), MinWidth = 160 };
        btn.SetResourceReference(FrameworkElement.StyleProperty, "Btn");
        bool listening = false;

        btn.Click += (_, _) =>
        {
            listening = true;
            btn.Content = "Press keys... (Esc cancels)";
            btn.Focus();
        };

        btn.PreviewKeyDown += (_, e) =>
        {
            if (!listening)
                return;
            // Marking every key handled while recording stops it from reaching the button, so keys
            // such as Space or Enter are recorded instead of clicking it again.
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey. For
            // example, Alt+F4 arrives as System with SystemKey F4.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape)
            {
                listening = false;
                btn.Content = spec.Display();
                return;
            }
            bool modifierOnly = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                                     or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
            // A lone right Shift is a valid hotkey only when the caller allows it and Shift is the
            // only modifier down. It clears every modifier flag, so the spec means the key by
            // itself.
            if (key == Key.RightShift && allowRightShift && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                spec.Key = "RightShift";
                spec.Ctrl = spec.Alt = spec.Shift = spec.Win = false;
                spec.Enabled = true;
            }
            else if (modifierOnly)
            {
                // Modifier presses leave `listening` set, so a combination such as Ctrl+Shift+K is
                // only completed by the K.
                return; // wait for the actual key
            }
            else
            {
                // Modifiers are sampled when the main key goes down. Ctrl+Alt+K stores Key "K"
                // with Ctrl and Alt true and Shift and Win false.
                ModifierKeys mods = Keyboard.Modifiers;
                spec.Key = key.ToString();
                spec.Ctrl = mods.HasFlag(ModifierKeys.Control);
                spec.Alt = mods.HasFlag(ModifierKeys.Alt);
                spec.Shift = mods.HasFlag(ModifierKeys.Shift);
                spec.Win = mods.HasFlag(ModifierKeys.Windows);
                spec.Enabled = true;
            }
            listening = false;
            btn.Content = spec.Display();
            changed();
        };
        // Leaving the button mid-recording cancels the recording without touching the spec or
        // calling `changed`.
        btn.LostFocus += (_, _) =>
        {
            if (listening)
            {
                listening = false;
                btn.Content = spec.Display();
            }
        };

        Button disable = Ui.Btn("", () =>
        {
            // Disabling keeps the stored key and modifiers and only clears Enabled.
            spec.Enabled = false;
            btn.Content = spec.Display();
            changed();
        }, "BtnGhost", "\uE711", "Disable");

        return Ui.HStack(btn, disable);
    }
}
