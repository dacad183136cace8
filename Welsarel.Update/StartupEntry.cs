/*
 * Manages one named startup command under a registry key below the current user's hive, by default
 * the Run key. Register stores the quoted executable path followed by any arguments, Read returns
 * the stored string or null, and IsRegistered compares only that quoted-path prefix.
 */
using System;
using Microsoft.Win32;

namespace Welsarel.Update {
	public static class StartupEntry {
		public const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

		public static void Register(string name, string exePath, string arguments, string root = RunKey) {
			using var key = Registry.CurrentUser.CreateSubKey(root, true)!;
			// The quotes keep a path that contains spaces together as one token ahead of the
			// arguments.
			key.SetValue(name, string.IsNullOrEmpty(arguments) ? "\"" + exePath + "\"" : "\"" + exePath + "\" " + arguments);
		}

		public static void Unregister(string name, string root = RunKey) {
			using var key = Registry.CurrentUser.OpenSubKey(root, true);
			key?.DeleteValue(name, false);
		}

		public static string? Read(string name, string root = RunKey) {
			using var key = Registry.CurrentUser.OpenSubKey(root);
			return key?.GetValue(name) as string;
		}

		public static bool IsRegistered(string name, string exePath, string root = RunKey)
			=> Read(name, root) is { } value && value.StartsWith("\"" + exePath + "\"", StringComparison.OrdinalIgnoreCase);
	}
}
