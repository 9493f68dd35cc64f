using Microsoft.WindowsMobile.PocketOutlook;

namespace SyvoRia
{
	public enum WMPlatform { Professional, Standard, Compact, Mobile5 }

	public static class PlatformType { public const WMPlatform PocketPC = WMPlatform.Professional; }
	public static class MC_EPlatformType { public const WMPlatform Pocket_PC = WMPlatform.Professional; }
	public static class MC_PlatformType { public const WMPlatform WM5 = WMPlatform.Mobile5; }

	namespace MC_Common
	{
		public static class MC_Configuration
		{
			public static class PlatformTypeEnum { public const WMPlatform Standard = WMPlatform.Standard; }
		}
	}
}
