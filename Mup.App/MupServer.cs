/*
 * Holds the app version and one shared server client, created on first use of Current with the
 * instance name, version and device info.
 */
using Mup.Core;
using Welsarel.Connect;

namespace Mup.App;

internal static class MupServer
{
	public static string Version { get; }

	private static readonly Lazy<AppServer> Instance;
	public static AppServer Current => Instance.Value;

	static MupServer()
	{
		Version = typeof(MupServer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
		Instance = new Lazy<AppServer>(() => AppServer.For(
			MupInstall.InstanceName,
			Version,
			DeviceInfo.Current(MupInstall.InstanceName, MupIdentity.Current.LocalFolder),
			// MUP_API_BASE points it at a loopback server; otherwise the fixed address.
			MupInstall.Loopback("MUP_API_BASE")));
	}
}
