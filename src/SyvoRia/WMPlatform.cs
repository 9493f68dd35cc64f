/*
 * Enumerates Windows Mobile platform variants: Professional, Standard, Compact and Mobile5.
 */
using Microsoft.WindowsMobile.PocketOutlook;

namespace SyvoRia
{
	public enum WMPlatform { Professional, Standard, Compact, Mobile5 }
}
