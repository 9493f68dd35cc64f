using System;
using System.IO;
using SyvoRia;

// One configuration for the whole test run, as Program makes it, with its data in a folder of its own.
static class TestStore
{
	public static string Dir;

	public static MC_Config Init()
	{
		if (Dir == null)
		{
			Dir = Path.Combine(Path.GetTempPath(), "syvoria-tests-" + Guid.NewGuid().ToString("N")) + "/";
			MC_Cache.ConfigObj = new MC_Config();
			MC_Cache.ConfigObj.StoreDir = Dir;
			MC_Cache.ConfigObj.InitConfig();
			MC_Cache.InitCache();
			MC_UITools.Init();
		}
		MC_Cache.ConfigObj.FirstUpdateDialogShowed = true;
		MC_Cache.ConfigObj.CheckForLatestVersion = false;
		return MC_Cache.ConfigObj;
	}
}
