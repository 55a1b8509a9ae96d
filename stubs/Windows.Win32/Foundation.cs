// Stand-in for the CsWin32-generated Win32 interop (Windows.Win32.Foundation handle and value types).
namespace Windows.Win32.Foundation;

public readonly struct HWND : global::System.IEquatable<HWND>
{
    public readonly nint Value;
    public HWND(nint value) => Value = value;
    public static HWND Null => default;
    public bool IsNull => Value == 0;
    public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;
    public static bool operator !=(HWND left, HWND right) => left.Value != right.Value;
    public bool Equals(HWND other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is HWND other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
}

public readonly unsafe struct HANDLE
{
    public readonly void* Value;
    public HANDLE(void* value) => Value = value;
    public static HANDLE Null => default;
    public bool IsNull => Value == null;
}

public readonly unsafe struct HGLOBAL
{
    public readonly void* Value;
    public HGLOBAL(void* value) => Value = value;
    public static HGLOBAL Null => default;
    public bool IsNull => Value == null;
}

public readonly unsafe struct HINSTANCE
{
    public readonly void* Value;
    public HINSTANCE(void* value) => Value = value;
    public bool IsNull => Value == null;
}

public readonly struct BOOL
{
    public readonly int Value;
    public BOOL(bool value) => Value = value ? 1 : 0;
    public static implicit operator bool(BOOL value) => value.Value != 0;
    public static implicit operator BOOL(bool value) => new(value);
}

public readonly struct WPARAM
{
    public readonly nuint Value;
    public WPARAM(nuint value) => Value = value;
    public static implicit operator WPARAM(nuint value) => new(value);
}

public readonly struct LPARAM
{
    public readonly nint Value;
    public LPARAM(nint value) => Value = value;
    public static implicit operator LPARAM(nint value) => new(value);
}

public readonly struct LRESULT
{
    public readonly nint Value;
    public LRESULT(nint value) => Value = value;
}

public readonly unsafe struct PCWSTR
{
    public readonly char* Value;
    public PCWSTR(char* value) => Value = value;
    public static implicit operator PCWSTR(char* value) => new(value);
    public override string? ToString() => Value == null ? null : new string(Value);
}
