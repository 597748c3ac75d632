// Stand-in for WPF's System.Windows.Input.KeyInterop and Key (WindowsBase), for the Linux tests only.
// It maps the virtual keys a shortcut label shows — letters, digits and F1–F24 — to WPF's Key values
// and names; any other key reads as None.
namespace System.Windows.Input;

public enum Key
{
    None = 0, Space = 18,
    D0 = 34, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    A = 44, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 90, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24
}

public static class KeyInterop
{
    public static Key KeyFromVirtualKey(int virtualKey) => virtualKey switch
    {
        0x20 => Key.Space,
        >= 0x30 and <= 0x39 => Key.D0 + (virtualKey - 0x30),
        >= 0x41 and <= 0x5A => Key.A + (virtualKey - 0x41),
        >= 0x70 and <= 0x87 => Key.F1 + (virtualKey - 0x70),
        _ => Key.None
    };
}
