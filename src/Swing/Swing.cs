// RemoteDesktopService.cs imports this namespace but uses nothing from it; declared so that import resolves.
namespace HubDesktop.Swing;
