// Stand-in for Vortice.Direct3D (Vortice.Windows 3.8.3), here because 3.8.3 targets net8+ only and isn't served
// for net48. Only the enums src/ names.
namespace Vortice.Direct3D;

/// <summary>D3D_DRIVER_TYPE values.</summary>
public enum DriverType
{
    /// <summary>Required when an explicit adapter is passed.</summary>
    Unknown = 0,
    Hardware = 1,
}

/// <summary>D3D_FEATURE_LEVEL. The callers only pass empty lists (the runtime's defaults), so no level is
/// named.</summary>
public enum FeatureLevel { }

/// <summary>D3D_PRIMITIVE_TOPOLOGY values.</summary>
public enum PrimitiveTopology
{
    TriangleList = 4,
}
