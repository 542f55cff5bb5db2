/*
 * Keeps a hidden one-pixel native edit box focused for whichever web text field currently owns
 * input, so that keyboard, IME and pasted or dictated text reach the page as event dictionaries
 * through the publish callback. ProcessRequest takes activate, caret, cancel and deactivate
 * requests, records the owning id, and moves the box to the page caret, converted to window
 * pixels. Key handlers, WndProc composition handling and OnTextChanged then turn native input into
 * keydown, keyup, input and composition events, and Emit drops them while no owner is set. Cancel
 * and the resetting flag stop the control's own clearing from being reported as input.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Cage.Windows;

// Text fields are painted by the web view, so an invisible native edit supplies IME and text-extraction services.
internal sealed class NativeInput : TextBox
{
    /// <summary>
    /// Receives every event dictionary this control produces; Emit and Key both call it with the
    /// current owner attached.
    /// </summary>
    private readonly Action<Dictionary<string, object?>> publish;
    /// <summary>
    /// True from composition start until the result text or composition end arrives; while set,
    /// typed characters and command keys are left to the IME.
    /// </summary>
    private bool composing;
    /// <summary>
    /// Set only inside Cancel, so that Clear and the IME notification there produce no input,
    /// keypress or composition events.
    /// </summary>
    private bool resetting;
    /// <summary>
    /// Key code of the latest keydown, reused by OnKeyPress to give a typed character its physical
    /// code.
    /// </summary>
    private Keys lastKey;
    /// <summary>
    /// Repeat flag, scan code and extended flag decoded from the latest key message's lParam by
    /// ReadKeyMessage.
    /// </summary>
    private bool repeating;
    private int scanCode;
    private bool extendedKey;
    /// <summary>
    /// First half of a surrogate pair, held until its low half arrives in OnKeyPress.
    /// </summary>
    private char? highSurrogate;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CompositionForm { public int Style; public Point Point; public Rect Area; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Candidate { public int Index, Style; public Point Point; public Rect Area; }

    [DllImport("imm32.dll")] private static extern nint ImmGetContext(nint window);
    [DllImport("imm32.dll")] private static extern bool ImmReleaseContext(nint window, nint context);
    [DllImport("imm32.dll", CharSet = CharSet.Unicode)] private static extern int ImmGetCompositionString(nint context, int index, byte[]? data, int length);
    [DllImport("imm32.dll", CharSet = CharSet.Unicode)] private static extern bool ImmSetCandidateWindow(nint context, ref Candidate candidate);
    [DllImport("imm32.dll", CharSet = CharSet.Unicode)] private static extern bool ImmSetCompositionWindow(nint context, ref CompositionForm composition);
    [DllImport("imm32.dll")] private static extern bool ImmNotifyIME(nint context, int action, int index, int value);
    [DllImport("user32.dll")] private static extern bool HideCaret(nint window);
    [DllImport("user32.dll")] private static extern bool ValidateRect(nint window, nint rect);

    /// <summary>
    /// Guid string of the web field that owns input; empty means inactive, and Emit and Key then
    /// publish nothing.
    /// </summary>
    private string owner = "";

    internal NativeInput(Action<Dictionary<string, object?>> publish)
    {
        this.publish = publish;
        BorderStyle = BorderStyle.None;
        Multiline = true;
        TabStop = false;
        ImeMode = ImeMode.On;
        // Multiline and a one-pixel width leave only a caret-sized box; it stays hidden until an
        // activate request arrives.
        Visible = false;
        Size = new Size(1, 24);
        LostFocus += delegate
        {
            // Deactivated is emitted before owner is cleared, because Emit publishes nothing once
            // owner is empty.
            Cancel();
            Emit("deactivated");
            owner = "";
            Visible = false;
        };
    }

    private void Emit(string kind, string? text = null, int start = 0, int end = 0)
    {
        // Events are dropped while no field owns the control, for example after deactivation or a
        // lost focus.
        if (owner.Length == 0) return;
        publish(new Dictionary<string, object?>
        {
            ["owner"] = owner,
            ["kind"] = kind,
            ["text"] = text,
            ["selectionStart"] = start,
            ["selectionEnd"] = end,
        });
    }

    // Returns false for malformed or stale requests.
    internal bool ProcessRequest(JsonElement request, Control web, double zoom)
    {
        // The owner must parse as a Guid. Only activate may change the owner, and every other
        // operation from a different owner is rejected as stale.
        var requestOwner = Backend.Text(request, "owner");
        if (!Guid.TryParse(requestOwner, out _)) return false;
        var operation = Backend.Text(request, "operation");
        if (operation == "activate")
        {
            // Switching to a new owner cancels the previous field's composition first, so its
            // compositionend still carries the old owner.
            if (owner != requestOwner) { Cancel(); owner = requestOwner; }
            Visible = true;
            BringToFront();
        }
        else if (owner != requestOwner)
        {
            return false;
        }
        if (operation is "activate" or "caret")
        {
            // Coordinates must be finite numbers within ±32768, and the height must lie in (0,
            // 4096]; anything else fails the request.
            if (!request.TryGetProperty("x", out var xv) || !xv.TryGetDouble(out var xn) ||
                !request.TryGetProperty("y", out var yv) || !yv.TryGetDouble(out var yn) ||
                !request.TryGetProperty("height", out var hv) || !hv.TryGetDouble(out var hn) ||
                !double.IsFinite(xn) || !double.IsFinite(yn) || !double.IsFinite(hn) ||
                Math.Abs(xn) > 32768 || Math.Abs(yn) > 32768 || hn <= 0 || hn > 4096) return false;
            // Page units become device pixels: at 144 DPI with zoom 1.25 the factor is 1.5 × 1.25
            // = 1.875, so x = 100 maps to 187 and height 20 maps to 37.
            var factor = web.DeviceDpi / 96.0 * zoom;
            // The point is relative to the web control, so it goes through screen coordinates into
            // the parent's client space. This requires a parent.
            var point = Parent!.PointToClient(web.PointToScreen(new Point((int)(xn * factor), (int)(yn * factor))));
            Bounds = new Rectangle(point, new Size(1, Math.Max(1, (int)(hn * factor))));
            // Only activate takes focus; caret requests merely move the box and re-anchor the IME
            // windows.
            if (operation == "activate") Focus();
            PositionCandidates();
        }
        else if (operation == "cancel") Cancel();
        else if (operation == "deactivate") { Cancel(); owner = ""; Visible = false; web.Focus(); }
        else return false;
        return true;
    }

    private void Cancel()
    {
        // A composition cut short is closed for the page with an empty compositionend before state
        // is reset.
        if (composing) Emit("compositionend", "");
        composing = false;
        resetting = true;
        if (IsHandleCreated)
        {
            var context = ImmGetContext(Handle);
            // The IME context is notified through ImmNotifyIME and then released; without a
            // created handle this step is skipped.
            if (context != nint.Zero) { ImmNotifyIME(context, 0x0015, 0x0004, 0); ImmReleaseContext(Handle, context); }
        }
        // Clearing raises OnTextChanged, which resetting mutes so that no input is emitted.
        Clear();
        highSurrogate = null;
        resetting = false;
    }

    /// <summary>
    /// Claims every key as input so that Tab, arrows and Enter reach the key events instead of
    /// dialog navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Control or Alt combinations may be consumed as command keys before
        // this control's key events; other keys continue as text input, and so
        // does Control with Alt, which AltGr reports on European layouts.
        if (!composing && (keyData & (Keys.Control | Keys.Alt)) is Keys.Control or Keys.Alt)
        {
            // Scan code, extended and repeat flags are refreshed from this message because Key
            // reads them to build code and repeat.
            ReadKeyMessage(msg);
            // Returning true consumes the combination, so the TextBox never applies its own
            // shortcut to it.
            Key(keyData & Keys.KeyCode);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        lastKey = e.KeyCode;
        // Modifier chords and command keys are published as keydown at once. Other keys wait for
        // OnKeyPress, which supplies their keydown together with the typed text.
        if (!composing && (e.Control || e.Alt || IsCommand(e.KeyCode))) { Key(e.KeyCode); e.Handled = true; }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Keyup is always published, even during composition, so the page sees every key released.
        Key(e.KeyCode, false);
        e.Handled = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (composing || resetting) return;
        e.Handled = true;
        if (char.IsHighSurrogate(e.KeyChar)) { highSurrogate = e.KeyChar; return; }
        // Combine surrogate pairs so characters outside the BMP are sent whole.
        if (char.IsLowSurrogate(e.KeyChar) && highSurrogate is { } high)
        {
            Emit("input", new string([high, e.KeyChar]));
            highSurrogate = null;
            return;
        }
        highSurrogate = null;
        if (!char.IsControl(e.KeyChar))
        {
            // ASCII text goes out as a keydown carrying the character: Shift+1 yields lastKey D1,
            // so code is "Digit1" and key is "!", with textKey true. Other characters become plain
            // input events.
            if (e.KeyChar <= 127) Key(lastKey, text: e.KeyChar.ToString());
            else Emit("input", e.KeyChar.ToString());
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // Plain typed text is emitted above; committed CJK text comes from composition events.
        // Text from paste/voice/dictation is sent here, then cleared so no private buffer grows.
        if (!composing && !resetting && Text.Length > 0) { Emit("input", Text); Clear(); }
    }

    private static bool IsCommand(Keys key)
    {
        // Only platform/application commands need keydown events. Letters and IME
        // keys remain free to reach the native TextBox for marked-text composition.
        return key is Keys.Back or Keys.Tab or Keys.Clear or Keys.Enter or Keys.Escape or
            Keys.PageUp or Keys.PageDown or Keys.End or Keys.Home or Keys.Left or Keys.Up or Keys.Right or Keys.Down or
            Keys.PrintScreen or Keys.Insert or Keys.Delete or
            Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.Pause or Keys.CapsLock or
            Keys.LWin or Keys.RWin or Keys.Apps or Keys.NumLock or Keys.Scroll or
            >= Keys.F1 and <= Keys.F24;
    }

    /// <summary>
    /// Builds the key and code strings, then refines the code using the scan code and extended flag
    /// from the last key message. For example, A gives ("a", "KeyA") and D3 gives ("3", "Digit3");
    /// unmapped keys use the typed text or "Unidentified".
    /// </summary>
    private void Key(Keys key, bool down = true, string? text = null)
    {
        if (owner.Length == 0) return;
        (string Key, string Code) raw = key switch
        {
            Keys.Enter => ("Enter", "Enter"),
            Keys.Tab => ("Tab", "Tab"),
            Keys.Back => ("Backspace", "Backspace"),
            Keys.Delete => ("Delete", "Delete"),
            Keys.Escape => ("Escape", "Escape"),
            Keys.Left => ("ArrowLeft", "ArrowLeft"),
            Keys.Right => ("ArrowRight", "ArrowRight"),
            Keys.Up => ("ArrowUp", "ArrowUp"),
            Keys.Down => ("ArrowDown", "ArrowDown"),
            Keys.ShiftKey => ("Shift", "ShiftLeft"),
            Keys.ControlKey => ("Control", "ControlLeft"),
            Keys.Menu => ("Alt", "AltLeft"),
            Keys.LWin => ("Meta", "MetaLeft"),
            Keys.RWin => ("Meta", "MetaRight"),
            Keys.CapsLock => ("CapsLock", "CapsLock"),
            Keys.Home => ("Home", "Home"),
            Keys.End => ("End", "End"),
            Keys.PageUp => ("PageUp", "PageUp"),
            Keys.PageDown => ("PageDown", "PageDown"),
            Keys.Space => (" ", "Space"),
            Keys.Insert => ("Insert", "Insert"),
            Keys.PrintScreen => ("PrintScreen", "PrintScreen"),
            Keys.Scroll => ("ScrollLock", "ScrollLock"),
            Keys.Pause => ("Pause", "Pause"),
            Keys.NumLock => ("NumLock", "NumLock"),
            Keys.Apps => ("ContextMenu", "ContextMenu"),
            Keys.Clear => ("Clear", "Numpad5"),
            Keys.Oem1 => (";", "Semicolon"),
            Keys.Oemplus => ("=", "Equal"),
            Keys.Oemcomma => (",", "Comma"),
            Keys.OemMinus => ("-", "Minus"),
            Keys.OemPeriod => (".", "Period"),
            Keys.OemQuestion => ("/", "Slash"),
            Keys.Oemtilde => ("`", "Backquote"),
            Keys.OemOpenBrackets => ("[", "BracketLeft"),
            Keys.OemPipe => ("\\", "Backslash"),
            Keys.OemCloseBrackets => ("]", "BracketRight"),
            Keys.OemQuotes => ("'", "Quote"),
            Keys.OemBackslash => ("\\", "IntlBackslash"),
            Keys.Multiply => ("*", "NumpadMultiply"),
            Keys.Add => ("+", "NumpadAdd"),
            Keys.Subtract => ("-", "NumpadSubtract"),
            Keys.Decimal => (".", "NumpadDecimal"),
            Keys.Divide => ("/", "NumpadDivide"),
            Keys.Separator => (",", "NumpadComma"),
            _ when key is >= Keys.A and <= Keys.Z => (key.ToString().ToLowerInvariant(), "Key" + key.ToString()),
            _ when key is >= Keys.D0 and <= Keys.D9 => ((key - Keys.D0).ToString(), "Digit" + (key - Keys.D0)),
            _ when key is >= Keys.NumPad0 and <= Keys.NumPad9 => ((key - Keys.NumPad0).ToString(), "Numpad" + (key - Keys.NumPad0)),
            _ when key is >= Keys.F1 and <= Keys.F24 => (key.ToString(), key.ToString()),
            _ => (text ?? "Unidentified", "Unidentified"),
        };
        // Scan code 0x36 marks the right Shift key, and the extended flag separates the right
        // Control and Alt keys and the keypad Enter from their main-block twins.
        var code = key switch
        {
            Keys.Enter when extendedKey => "NumpadEnter",
            Keys.ShiftKey when scanCode == 0x36 => "ShiftRight",
            Keys.ControlKey when extendedKey => "ControlRight",
            Keys.Menu when extendedKey => "AltRight",
            _ => raw.Code,
        };
        // Without the extended flag, navigation keys came from the keypad with Num Lock off, so
        // the scan code picks the matching Numpad code.
        if (!extendedKey && (key is Keys.Clear or >= Keys.PageUp and <= Keys.Down or Keys.Insert or Keys.Delete))
            code = scanCode switch
            {
                0x47 => "Numpad7", 0x48 => "Numpad8", 0x49 => "Numpad9",
                0x4B => "Numpad4", 0x4C => "Numpad5", 0x4D => "Numpad6",
                0x4F => "Numpad1", 0x50 => "Numpad2", 0x51 => "Numpad3",
                0x52 => "Numpad0", 0x53 => "NumpadDecimal",
                _ => code,
            };
        publish(new Dictionary<string, object?> {
            ["owner"] = owner,
            ["kind"] = down ? "keydown" : "keyup",
            ["key"] = text ?? raw.Key, ["code"] = code, ["textKey"] = text != null,
            ["repeat"] = repeating,
            ["ctrlKey"] = (ModifierKeys & Keys.Control) != 0,
            ["altKey"] = (ModifierKeys & Keys.Alt) != 0,
            ["shiftKey"] = (ModifierKeys & Keys.Shift) != 0,
            ["metaKey"] = false,
            ["modifierCapsLock"] = IsKeyLocked(Keys.CapsLock),
        });
    }

    private void ReadKeyMessage(Message message)
    {
        // Bits 16–23 of lParam hold the scan code, bit 24 the extended flag, and bit 30 is set
        // when the key was already down, meaning a repeat.
        scanCode = (int)((message.LParam.ToInt64() >> 16) & 0xFF);
        extendedKey = (message.LParam.ToInt64() & 0x1000000) != 0;
        repeating = (message.LParam.ToInt64() & 0x40000000) != 0;
    }

    protected override void WndProc(ref Message message)
    {
        var swallow = false;
        // Key messages are decoded before dispatch, so OnKeyDown, OnKeyUp and OnKeyPress see this
        // message's flags.
        if (message.Msg is 0x100 or 0x101 or 0x104 or 0x105) ReadKeyMessage(message);
        // Composition messages are ignored while no field owns the control or while Cancel is
        // resetting.
        if (!resetting && owner.Length > 0)
        {
            if (message.Msg == 0x10D) { composing = true; Emit("compositionstart"); }
            if (message.Msg == 0x10F)
            {
                var context = ImmGetContext(Handle);
                if (context != nint.Zero)
                {
                    var lparam = (int)(long)message.LParam;
                    // Committed text ends the composition and the message is swallowed, so the
                    // edit never inserts it. The deferred Clear runs after pending messages and
                    // skips if a new composition has begun by then.
                    if ((lparam & 0x800) != 0) { Emit("compositionend", CompositionText(context, 0x800)); composing = false; swallow = true; BeginInvoke(new Action(() => { if (!composing && !IsDisposed) Clear(); })); }
                    if ((lparam & 8) != 0)
                    {
                        // An update arriving without a start message still opens the composition
                        // for the page.
                        if (!composing) { composing = true; Emit("compositionstart"); }
                        var update = CompositionText(context, 8);
                        // A negative or out-of-range caret position from the IME is clamped into 0
                        // through the string's length.
                        var caret = Math.Clamp(ImmGetCompositionString(context, 0x80, null, 0), 0, update.Length);
                        Emit("compositionupdate", update, caret, caret);
                    }
                    ImmReleaseContext(Handle, context);
                }
                PositionCandidates();
            }
            if (message.Msg == 0x10E && composing) { composing = false; Emit("compositionend", ""); }
        }
        // A swallowed message returns zero without reaching the TextBox.
        if (swallow) { message.Result = nint.Zero; return; }
        if (message.Msg == 0x000F)
        {
            // The edit is never drawn; validate the client area instead of painting it.
            ValidateRect(Handle, nint.Zero);
            message.Result = nint.Zero;
            return;
        }
        base.WndProc(ref message);
        // After base handling, several messages, including the composition ones, re-anchor the IME
        // windows to the current box.
        if (owner.Length > 0 && message.Msg is 3 or 5 or 7 or 0x10D or 0x10F) PositionCandidates();
        // The native caret is hidden again after every message, since the page draws its own.
        if (IsHandleCreated) HideCaret(Handle);
    }

    private static string CompositionText(nint context, int index)
    {
        // Called first with a null buffer, the function returns the byte size. Sizes above 16 KB
        // (8192 UTF-16 characters) or non-positive results yield an empty string.
        var byteCount = ImmGetCompositionString(context, index, null, 0);
        if (byteCount <= 0 || byteCount > 16 * 1024) return "";
        var buffer = new byte[byteCount];
        var copied = ImmGetCompositionString(context, index, buffer, buffer.Length);
        // Only the copied byte count is decoded as UTF-16.
        return copied <= 0 ? "" : System.Text.Encoding.Unicode.GetString(buffer, 0, copied);
    }

    private void PositionCandidates()
    {
        if (!IsHandleCreated) return;
        var context = ImmGetContext(Handle);
        if (context == nint.Zero) return;
        // The candidate list is placed just below the box, with an exclusion area one pixel wide
        // and as tall as the box, and the composition window at the box's origin.
        var candidate = new Candidate { Style = 0x80, Point = new Point(0, Height), Area = new Rect { Bottom = Height, Right = 1 } };
        var composition = new CompositionForm { Style = 2, Point = Point.Empty };
        ImmSetCompositionWindow(context, ref composition);
        ImmSetCandidateWindow(context, ref candidate);
        ImmReleaseContext(Handle, context);
    }
}
