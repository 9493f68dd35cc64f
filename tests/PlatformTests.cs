using Xunit;

public class PlatformTests
{
	[Fact]
	public void Probe()
	{
		Assert.Equal(SyvoRia.WMPlatform.Professional, SyvoRia.PlatformType.PocketPC);
	}
}
