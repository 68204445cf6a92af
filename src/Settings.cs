/*
 * Keeps per-user settings as named values under one HKEY_CURRENT_USER registry key. The static
 * constructor creates the key first, so the accessors' OpenSubKey calls find it. Each getter falls
 * back to a default when its value is absent.
 */
using System;
using Microsoft.Win32;

namespace ValriDex
{
	public static class Settings
	{
		private static string VALRIDEX_REGISTRY_KEY = @"SOFTWARE\DalvozaSoftware\ValriDex";

		static Settings()
		{
			// Make sure the registry key is present.
			Registry.CurrentUser.CreateSubKey(VALRIDEX_REGISTRY_KEY);
		}

		public static string LibraryName
		{
			// When unset, the default is built from the current Windows user name.
			get { return Registry.CurrentUser.OpenSubKey(VALRIDEX_REGISTRY_KEY).GetValue("LibraryName", System.Environment.UserName + "'s iTunes Library").ToString(); }
			set { Registry.CurrentUser.OpenSubKey(VALRIDEX_REGISTRY_KEY, true).SetValue("LibraryName", value); }
		}

		public static string Password
		{
			get { return Registry.CurrentUser.OpenSubKey(VALRIDEX_REGISTRY_KEY).GetValue("Password", "0000").ToString(); }
			// Whitespace is trimmed before storing, so " 1234 " is saved as "1234".
			set { Registry.CurrentUser.OpenSubKey(VALRIDEX_REGISTRY_KEY, true).SetValue("Password", value.Trim()); }
		}

		public static string ManualPort
		{
			// Read-only, and returned as text; "0" when no Port value exists.
			get { return Registry.CurrentUser.OpenSubKey(VALRIDEX_REGISTRY_KEY).GetValue("Port", "0").ToString(); }
		}

		public static bool ShowMissingBonjour
		{
			// The setter stores the bool as text through ToString, as "True" or "False".
			// Boolean.Parse throws on any other text.
			get { return Boolean.Parse(Registry.CurrentUser.OpenSubKey(VALRIDEX_REGISTRY_KEY).GetValue("ShowMissingBonjour", "True").ToString()); }
			set { Registry.CurrentUser.OpenSubKey(VALRIDEX_REGISTRY_KEY, true).SetValue("ShowMissingBonjour", value.ToString()); }
		}
	}
}
