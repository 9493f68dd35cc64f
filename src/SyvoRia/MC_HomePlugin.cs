using System;
using Microsoft.Win32;

namespace SyvoRia
{
	/// <summary>
	/// The home-screen plug-in reads its settings from the registry: whether it is on, and the
	/// unread count of the feeds it shows (the config's PluginFeedList).
	/// </summary>
	public class MC_HomePlugin
	{
		// Mono's registry rejects a key name with a leading backslash.
		private const string REGISTRY_KEY_NAME = @"Software\DratarelClient\HomePlugin";
		private const string VALUE_ENABLED = "Enabled";
		private const string VALUE_UNREADFEEDSCOUNT = "UnreadFeedsCount";

		public static bool IsPluginEnabled
		{
			get
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_NAME))
				{
					return key != null && Convert.ToInt32(key.GetValue(VALUE_ENABLED, 0)) != 0;
				}
			}
		}

		public static void Enable(bool enable)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_NAME))
			{
				key.SetValue(VALUE_ENABLED, enable ? 1 : 0);
			}
			SetUnreadFeedsCount();
		}

		/// <summary>
		/// Stores the unread count of the plug-in's feeds while the plug-in is on.
		/// </summary>
		public static void SetUnreadFeedsCount()
		{
			if (!IsPluginEnabled)
				return;
			int count = 0;
			foreach (string feedId in MC_Cache.ConfigObj.PluginFeedList)
				count += ReadItemsManager.Instance.GetFeedUnreadCount(feedId);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_NAME))
			{
				key.SetValue(VALUE_UNREADFEEDSCOUNT, count);
			}
		}
	}
}
