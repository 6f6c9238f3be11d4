namespace WorldEventAnimControl;

internal static partial class PerfExp
{
    // Engine settings read and written straight through their internal calls. A call that does
    // not resolve gives the caller's default, and a set on it does nothing.
    private static unsafe int GetInt(string name, int def = 0)
    {
        nint f = ICall(name);
        return f == 0 ? def : ((delegate* unmanaged<int>)f)();
    }

    private static unsafe bool GetBool(string name, bool def = false)
    {
        nint f = ICall(name);
        return f == 0 ? def : ((delegate* unmanaged<byte>)f)() != 0;
    }

    private static unsafe float GetFloat(string name, float def = 0f)
    {
        nint f = ICall(name);
        return f == 0 ? def : ((delegate* unmanaged<float>)f)();
    }

    private static unsafe void SetInt(string name, int v)
    {
        nint f = ICall(name);
        if (f != 0) ((delegate* unmanaged<int, void>)f)(v);
    }

    private static unsafe void SetBool(string name, bool v)
    {
        nint f = ICall(name);
        if (f != 0) ((delegate* unmanaged<byte, void>)f)(v ? (byte)1 : (byte)0);
    }

    private static unsafe void SetFloat(string name, float v)
    {
        nint f = ICall(name);
        if (f != 0) ((delegate* unmanaged<float, void>)f)(v);
    }
}
