using System.Runtime.InteropServices;

namespace HubDesktop.RemoteDesktop;

/// <summary>
/// The Remote Desktop control's events, as the control calls them through IDispatch: only the ones
/// <see cref="RdpEvents"/> listens to, by their dispatch ids. Public because the sink that implements it is.
/// </summary>
[ComImport, Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    [DispId(2)] void OnConnected();
    [DispId(3)] void OnLoginComplete();
    [DispId(4)] void OnDisconnected(int discReason);
    [DispId(5)] void OnEnterFullScreenMode();
    [DispId(6)] void OnLeaveFullScreenMode();
    [DispId(10)] void OnFatalError(int errorCode);
    [DispId(14)] void OnRequestContainerMinimize();
    [DispId(22)] void OnLogonError(int error);
}

/// <summary>Named settings of the control that have no property of their own (the session's display scaling).</summary>
[ComImport, Guid("302D8188-0052-4807-806A-362B628F9AC5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMsRdpExtendedSettings
{
    /// <summary>put_Property(BSTR, VARIANT*), the first slot.</summary>
    void SetProperty([MarshalAs(UnmanagedType.BStr)] string name, ref object value);
}

/// <summary>
/// The control's non-scriptable settings: the password hand-off and the security prompts. A vtable
/// interface, so its slots follow the whole chain it extends, IMsTscNonScriptable →
/// IMsRdpClientNonScriptable → …2 → …3 → …4 → …5; the <c>_VtblGap{n}_{count}</c> methods hold the slots
/// of the members not called here (the runtime reserves <c>count</c> slots for each).
/// </summary>
[ComImport, Guid("4F6996D5-D7B1-412C-B0FF-063718566907"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMsRdpClientNonScriptable5
{
    // IMsTscNonScriptable: put_ClearTextPassword, then 9 password and salt accessors.
    void SetClearTextPassword([MarshalAs(UnmanagedType.BStr)] string password);
    void _VtblGap1_9();

    // IMsRdpClientNonScriptable (NotifyRedirectDeviceChange, SendKeys) and …2 (UIParentWindowHandle put/get),
    // then …3's ShowRedirectionWarningDialog put/get.
    void _VtblGap2_6();

    // IMsRdpClientNonScriptable3
    void SetPromptForCredentials([MarshalAs(UnmanagedType.VariantBool)] bool value);
    void _VtblGap3_1();
    void SetNegotiateSecurityLayer([MarshalAs(UnmanagedType.VariantBool)] bool value);
    void _VtblGap4_1();
    void SetEnableCredSspSupport([MarshalAs(UnmanagedType.VariantBool)] bool value);
    // get_EnableCredSspSupport, RedirectDynamicDrives/Devices put/get, DeviceCollection, DriveCollection.
    void _VtblGap5_7();
    void SetWarnAboutSendingCredentials([MarshalAs(UnmanagedType.VariantBool)] bool value);
    void _VtblGap6_1();
    void SetWarnAboutClipboardRedirection([MarshalAs(UnmanagedType.VariantBool)] bool value);
    // get_WarnAboutClipboardRedirection, ConnectionBarText put/get.
    void _VtblGap7_3();

    // IMsRdpClientNonScriptable4: RedirectionWarningType, MarkRdpSettingsSecure, PublisherCertificateChain and
    // WarnAboutPrinterRedirection, each put/get, come first.
    void _VtblGap8_8();
    void SetAllowCredentialSaving([MarshalAs(UnmanagedType.VariantBool)] bool value);
    void _VtblGap9_1();
    void SetPromptForCredsOnClient([MarshalAs(UnmanagedType.VariantBool)] bool value);
    // get_PromptForCredsOnClient, LaunchedViaClientShellInterface and TrustedZoneSite put/get.
    void _VtblGap10_5();

    // IMsRdpClientNonScriptable5: UseMultimon put/get, RemoteMonitorCount, GetRemoteMonitorsBoundingBox,
    // RemoteMonitorLayoutMatchesLocal, DisableConnectionBar, DisableRemoteAppCapsCheck put/get and
    // WarnAboutDirectXRedirection put/get come first.
    void _VtblGap11_10();
    void SetAllowPromptingForCredentials([MarshalAs(UnmanagedType.VariantBool)] bool value);
}
