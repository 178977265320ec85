// Stand-in for Vortice.D3DCompiler (Vortice.Windows 3.8.3), here because 3.8.3 targets net8+ only and isn't
// served for net48. There is no HLSL compiler here; the callers only compile after a device was made, which
// this stand-in never gives.
using System;

namespace Vortice.D3DCompiler;

public static class Compiler
{
    /// <summary>Would give the shader bytecode of <paramref name="entryPoint"/>; here it always throws.</summary>
    public static ReadOnlyMemory<byte> Compile(string shaderSource, string entryPoint, string sourceName, string profile) =>
        throw new NotSupportedException("There is no HLSL compiler (d3dcompiler_47.dll) on this PC.");
}
