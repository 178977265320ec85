// Stand-in for SharpGen.Runtime (the COM base types under Vortice.Windows 3.8.3), here because Vortice 3.8.3
// targets net8+ only and isn't served for net48. Only what src/ calls: ComObject, Result and the exception a
// failing Result throws.
using System;

namespace SharpGen.Runtime;

/// <summary>
/// A COM interface. This stand-in is a PC without a graphics card: apart from the DXGI factory (which finds
/// no adapter) no interface is ever handed out, so the interfaces are abstract and nothing outside this
/// assembly can make one.
/// </summary>
public abstract class ComObject : IDisposable
{
    private protected ComObject() { }

    public abstract IntPtr NativePointer { get; }

    /// <summary>Throws a <see cref="SharpGenException"/> when the object doesn't implement T.</summary>
    public T QueryInterface<T>() where T : ComObject =>
        QueryInterfaceOrNull<T>() ?? throw new SharpGenException(Result.NoInterface);

    public T? QueryInterfaceOrNull<T>() where T : ComObject => this as T;

    public abstract void Dispose();
}

/// <summary>An HRESULT: negative codes are failures.</summary>
public readonly struct Result
{
    /// <summary>E_NOINTERFACE.</summary>
    internal static readonly Result NoInterface = new(unchecked((int)0x80004002));

    public Result(int code) => Code = code;

    public int Code { get; }
    public bool Success => Code >= 0;
    public bool Failure => Code < 0;

    /// <summary>Turns a failure into an exception, as callers that don't test Success expect.</summary>
    public void CheckError()
    {
        if (Failure) throw new SharpGenException(this);
    }
}

/// <summary>A failed HRESULT; its HResult is the code.</summary>
public sealed class SharpGenException : Exception
{
    public SharpGenException(Result result) : base($"HRESULT: [0x{result.Code:X8}]") => HResult = result.Code;
}
