namespace Hermes.Menu;

/// <summary>A key with modifiers; Meta is the Windows/Command key.</summary>
public sealed record Accelerator(Key Key, bool Ctrl = false, bool Alt = false, bool Shift = false, bool Meta = false);

public enum Key
{
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,
    Space, Enter, Escape, Tab, Left, Up, Right, Down,
    /// <summary>The laptop Fn key; the keyboard handles it and Windows has no key code for it.</summary>
    Fn,
}
