using System;

namespace SyvoRia
{
	/// <summary>
	/// Describes an image of the imaging API (IImage.GetImageInfo): format, pixel format, size,
	/// tile size, resolution and flags, laid out as that API fills it.
	/// </summary>
	public struct ImageInfo
	{
		public Guid RawDataFormat;
		public PixelFormatID PixelFormat;
		public uint Width;
		public uint Height;
		public uint TileWidth;
		public uint TileHeight;
		public double Xdpi;
		public double Ydpi;
		public uint Flags;
	}
}
