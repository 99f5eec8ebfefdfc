/*
 * Gathers full .exe paths from the main modules of running processes and from App Paths registry
 * defaults in both hives and both registry views, then returns them sorted by file name. One
 * case-insensitive set and a shared filter merge both sources without duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;
namespace Age.Client;
internal static class InstalledApps
{
	public static IReadOnlyList<string> List()
	{
		HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
		static void Add(string? path, ref HashSet<string> paths)
		{
			if (path is null) return;
			path = path.Trim().Trim('"');
			// For example, "C:\Tools\x.exe" is unquoted, kept if the file exists, and stored as
			// C:/Tools/x.exe; UNC paths and names starting with AGE. are dropped.
			if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\") || !File.Exists(path) || Path.GetFileName(path).StartsWith("AGE.", StringComparison.OrdinalIgnoreCase)) return;
			paths.Add(path.Replace('\\', '/'));
		}
		// Reading MainModule can throw for some processes; the catch skips just that process.
		foreach (Process process in Process.GetProcesses()) try { using (process) Add(process.MainModule?.FileName, ref paths); } catch { }
		foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
			foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
			{
				try { using var root = RegistryKey.OpenBaseKey(hive, view); using var apps = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths"); if (apps is null) continue; foreach (string name in apps.GetSubKeyNames().Take(500)) using (RegistryKey? app = apps.OpenSubKey(name)) Add(app?.GetValue(null) as string, ref paths); } catch { }
			}
		return paths.OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).Take(1000).ToArray();
	}
}
