/*
 * Loads images, icons and animations that are embedded in the assembly. Each resource name is
 * built from an icon size, or from the device platform and screen resolution. It also builds the
 * shared icon lists once per process. A single, lazily created MC_ResourceManager owns the
 * assembly handle, the small font and four size-keyed lists. Its constructor makes the font first
 * and then fills the lists, so MC_Cache.ConfigObj and MC_UITools.ScreenLayout must be ready before
 * Instance is first read. Every loader logs failures and returns null rather than throwing, while
 * a static helper scales thumbnails and a nested converter rewrites icon files on disk as opaque
 * 24-bit ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Microsoft.WindowsCE.Forms;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyvoRia
{
    #region "Supporting classes"

    /// <summary>
    /// Keeps one icon list per pixel size in a hashtable keyed by int, so lists for several sizes
    /// can sit side by side; ImageSize only picks which list Images returns.
    /// </summary>
    public class IconList
    {
        /// <summary>
        /// Maps an int size to its List&lt;Icon&gt;; entries are added lazily by GetImageList and
        /// never removed.
        /// </summary>
        private Hashtable imagesHT = new Hashtable();
        private Size imageSize = new Size(0,0);

        public Size ImageSize
        {
            get { return imageSize; }
            set { imageSize = value; }
        }

        public List<Icon> Images
        {
            // Looks the list up by ImageSize.Width while LoadIconLists fills it by height; for the
            // square sizes used there both keys agree, e.g. 16x16 reads key 16.
            get { return GetImageList(imageSize.Width); }
        }

        public List<Icon> GetImageList(int size)
        {
            // Creates and stores an empty list on first request, so this never returns null and
            // repeated calls with the same size share one list that callers fill or clear.
            if (!imagesHT.Contains(size))
                imagesHT.Add(size, new List<Icon>());

            return (List<Icon>)imagesHT[size];
        }
    }

    /// <summary>
    /// Thrown by the icon converter for a bad directory header or an entry whose data runs past the
    /// end of the file, and used to wrap any other failure during conversion.
    /// </summary>
    public class ResourceException : Exception
    {
        public ResourceException()
        {}

        public ResourceException( string message )
            : base( message )
        {}

        public ResourceException( string message, Exception innerException )
            : base( message, innerException )
        {}
    }
    #endregion

    class MC_ResourceManager
    {
        /// <summary>
        /// Sources narrower or shorter than this many pixels get no thumbnail.
        /// </summary>
        private const int minimumThumbSourceSize = 20;
        /// <summary>
        /// Created on the first read of Instance and then kept for the rest of the process.
        /// </summary>
        private static MC_ResourceManager instance;
        private Assembly resourceAssembly;
        /// <summary>
        /// Set once by CreateFonts during construction.
        /// </summary>
        private Font smallFont = null;
        private IconList channelImages = new IconList();
        private IconList bundleImages = new IconList();
        private AlphaBitmapList carouselImages = new AlphaBitmapList();
        private AlphaBitmapList carouselSelectedImages = new AlphaBitmapList();
        private Font defaultFont;

        public static MC_ResourceManager Instance
        {
            get
            {
                // The first caller runs the private constructor, which reads the platform type and
                // screen resolution, so those must already be available.
                if (instance == null)
                    instance = new MC_ResourceManager();
                return instance;
            }
        }

        public Font SmallFont
        {
            get { return smallFont; }
        }

        public IconList ChannelImages
        {
            get { return channelImages; }
        }

        public IconList BundleImages
        {
            get { return bundleImages; }
        }

        public AlphaBitmapList CarouselImages
        {
            get { return carouselImages; }
        }
        public AlphaBitmapList CarouselSelectedImages
        {
            get { return carouselSelectedImages; }
        }

        public Font DefaultFont
        {
            get
            {
                return defaultFont;
            }
        }
        private MC_ResourceManager()
        {
            // All resource names below are resolved against the assembly that contains this class.
            resourceAssembly = Assembly.GetExecutingAssembly();
            CreateFonts();
            LoadIconLists();
        }

        public Icon LoadIcon(string iconName, int iconSize)
        {
            try
            {
                // For size 16 and "ChannelAd.ico" the name becomes
                // "SyvoRia.Images.Icons16.ChannelAd.ico"; the size alone picks the folder, with
                // no platform or resolution part.
                string iconPath = "SyvoRia.Images.Icons" + iconSize.ToString() + ".";
                iconPath = iconPath + iconName;
                Stream iconStream = resourceAssembly.GetManifestResourceStream(iconPath);

                return new Icon(iconStream);
            }
            catch (Exception e)
            {
                // Any failure, such as no resource by that name, is logged and yields null, so
                // callers must check the result.
                MC_Logger.logException(e.ToString(), "Error loading icon: " + iconName);
                return null;
            }
        }

        public Bitmap LoadBitmap(string bmpName)
        {
            // Uses the platform-specific folder.
            return LoadBitmap(bmpName, true);
        }

        public Bitmap LoadBitmap(string bmpName, bool platformSpecific)
        {
            try
            {
                string bmpPath = null;
                string resolution = "";

                // Only VGA gets the high-resolution subfolder; every other resolution type shares
                // the base folder.
                if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
                    resolution = "HiRes.";

                if (platformSpecific)
                {
                    // On a VGA WM5 device, "X.bmp" resolves to "SyvoRia.Images.WM5.HiRes.X.bmp";
                    // the platform part is the enum name of PlatformType.
                    bmpPath = "SyvoRia.Images." + MC_Cache.ConfigObj.PlatformType + "." + resolution;
                    bmpPath = bmpPath + bmpName;
                }
                else
                {
                    // Resources shared by all platforms live under "Common", still split by
                    // resolution, e.g. "SyvoRia.Images.Common.HiRes.X.bmp" on VGA.
                    bmpPath = "SyvoRia.Images.Common." + resolution;
                    bmpPath = bmpPath + bmpName;
                }

                Stream bmpStream = resourceAssembly.GetManifestResourceStream(bmpPath);

                return new Bitmap(bmpStream);
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Error loading bitmap: " + bmpName);
                return null;
            }
        }

        public AlphaBitmap LoadAlphaIcon(string iconName, int iconSize)
        {
            try
            {
                string iconPath = "SyvoRia.Images.Icons" + iconSize.ToString() + ".";
                iconPath = iconPath + iconName;
                // Uses the same naming as LoadIcon but decodes into an AlphaBitmap to keep
                // per-pixel alpha; any failure, such as no resource by that name,
                // is logged and returns null.
                Stream bmpStream = resourceAssembly.GetManifestResourceStream(iconPath);
                
                AlphaBitmap bmp = new AlphaBitmap();
                bmp.LoadFromResource(bmpStream);
                return bmp;
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Error loading bitmap: " + iconName);
                return null;
            }
        }

        public AlphaBitmap LoadAlphaBitmap(string bmpName)
        {
            return LoadAlphaBitmap(bmpName, true);
        }

        /// <summary>
        /// Resolves the resource path exactly as LoadBitmap does, then decodes the stream into an
        /// AlphaBitmap.
        /// </summary>
        public AlphaBitmap LoadAlphaBitmap(string bmpName, bool platformSpecific)
        {
            try
            {
                string bmpPath = null;
                string resolution = "";

                if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
                    resolution = "HiRes.";

                if (platformSpecific)
                {
                    bmpPath = "SyvoRia.Images." + MC_Cache.ConfigObj.PlatformType + "." + resolution;
                    bmpPath = bmpPath + bmpName;
                }
                else
                {
                    bmpPath = "SyvoRia.Images.Common." + resolution;
                    bmpPath = bmpPath + bmpName;
                }
                
                Stream bmpStream = resourceAssembly.GetManifestResourceStream(bmpPath);

                AlphaBitmap bmp = new AlphaBitmap();
                bmp.LoadFromResource(bmpStream);
                return bmp;
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Error loading bitmap: " + bmpName);
                return null;
            }
        }

        public AlphaBitmapAnim LoadAlphaBitmapAnim(string bmpName, int frameCount)
        {
            return LoadAlphaBitmapAnim(bmpName, frameCount, true);
        }

        public AlphaBitmapAnim LoadAlphaBitmapAnim(string bmpName, int frameCount, bool platformSpecific)
        {
            try
            {
                string bmpPath = null;
                string resolution = "";

                if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
                    resolution = "HiRes.";

                if (platformSpecific)
                {
                    bmpPath = "SyvoRia.Images." + MC_Cache.ConfigObj.PlatformType + "." + resolution;
                    bmpPath = bmpPath + bmpName;
                }
                else
                {
                    bmpPath = "SyvoRia.Images.Common." + resolution;
                    bmpPath = bmpPath + bmpName;
                }
                
                Stream bmpStream = resourceAssembly.GetManifestResourceStream(bmpPath);

                // frameCount is handed to the AlphaBitmapAnim constructor before loading; how the
                // frames are taken from the image is up to that class.
                AlphaBitmapAnim bmp = new AlphaBitmapAnim(frameCount);
                bmp.LoadFromResource(bmpStream);
                return bmp;
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Error loading bitmap: " + bmpName);
                return null;
            }
        }

        private void CreateFonts()
        {
            // Negative LogFont heights ask, by LOGFONT convention, for a character height of that
            // many pixels: 15 by default and 12 on WM5, both doubled on VGA to 30 or 24.
            LogFont logFont = new LogFont();
            // The temporary TextBox only supplies the system's default face name, so the small
            // font matches ordinary control text.
            TextBox templateTextBox = new TextBox();
            logFont.Quality = LogFontQuality.AntiAliased;
            logFont.FaceName = templateTextBox.Font.Name;
            logFont.Weight = LogFontWeight.Normal;
            logFont.Height = -15;
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Mobile5)
                logFont.Height = -12;

            if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
                logFont.Height = logFont.Height * 2;

            smallFont = logFont.ToFont();
        }

        /// <summary>
        /// Create thumbnail will return a thumbnail created using the specified size
        /// It can return a null BITMAP if an error occured
        /// </summary>
        /// <param name="source"></param>
        /// <param name="thumbnailSize"></param>
        /// <returns></returns>
        public static Bitmap CreateThumbnail(Bitmap source, Size thumbnailSize)
        {
            if (source == null)
                return null;

            Bitmap thumbnail = null;
            Graphics g = null;
            try
            {
                // This check returns null before anything is allocated, so small sources such as
                // 16x16 icons never get a thumbnail.
                if (source.Width < minimumThumbSourceSize || source.Height < minimumThumbSourceSize)
                    return null;

                thumbnail = new Bitmap(thumbnailSize.Width, thumbnailSize.Height);
                g = Graphics.FromImage(thumbnail);
                
                // get a full resolution rectangle
                Rectangle sourceRect = new Rectangle(0, 0, source.Width, source.Height);

                // The whole source is stretched onto the whole target without keeping its aspect
                // ratio, e.g. a 200x100 source drawn at 50x50 shrinks its width by 4 and its
                // height by 2.
                Rectangle destinationRect = new Rectangle(0, 0, thumbnailSize.Width, thumbnailSize.Height);

                //save the mapping in full resolution
                g.DrawImage(source, destinationRect, sourceRect, GraphicsUnit.Pixel);
            }
            catch (Exception ex)
            {
                //log it
                MC_Logger.logException(ex.ToString(), "Error creating image thumbnail");
            }
            finally
            {
                // clean up graphics context
                if (g != null)
                    g.Dispose();
            }
            // After a caught failure this is null if the allocation failed, or the blank bitmap
            // already created if drawing failed; the caller owns the returned bitmap.
            return thumbnail;
        }

        private void LoadIconLists()
        {
            // The selected carousel icon defaults to 44 pixels and the others to 22; only WM5 with
            // a VGA screen doubles both, to 88 and 44.
            Size selectedSize = new Size(44, 44);
            Size carouselSize = new Size(22, 22);
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Mobile5 && MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
            {
                selectedSize = new Size(88, 88);
                carouselSize = new Size(44, 44);
            }

            // List icons are 16 pixels except on WM5, where square QVGA uses 22 and VGA uses 32;
            // other platforms keep 16 at every resolution.
            Size listIconSize = new Size(16, 16);
            if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Mobile5)
            {
                if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.SquareQVGA)
                    listIconSize = new Size(22, 22);
                else if (MC_UITools.ScreenLayout.ResolutionType == MC_UITools.DeviceResolutionType.VGA)
                    listIconSize = new Size(32, 32);
            }

            int listHeight = listIconSize.Height;
            // Clearing first keeps a second call from appending duplicates. The order of the Add
            // calls fixes each icon's index, and a failed load adds null, so later indices never
            // shift.
            ChannelImages.GetImageList(listHeight).Clear();
            ChannelImages.ImageSize = listIconSize;
            // Icons come from the folder named by the list height, e.g. Icons32 on a WM5 VGA
            // device.
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelAd.ico", listHeight));
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelDefault.ico", listHeight));
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelAudioOffline.ico", listHeight));
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelAudioDownloaded.ico", listHeight));
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelAudioDownloading.ico", listHeight));
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelAudioQueued.ico", listHeight));
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelVideoOffline.ico", listHeight));
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelVideoDownloaded.ico", listHeight));
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelVideoDownloading.ico", listHeight));
            ChannelImages.GetImageList(listHeight).Add(LoadIcon("ChannelVideoQueued.ico", listHeight));

            // Bundle icons share the channel list's size and are keyed the same way.
            BundleImages.GetImageList(listHeight).Clear();
            BundleImages.ImageSize = listIconSize;
            BundleImages.GetImageList(listHeight).Add(LoadIcon("BundleDefault.ico", listHeight));
            BundleImages.GetImageList(listHeight).Add(LoadIcon("BundleVideo.ico", listHeight));
            BundleImages.GetImageList(listHeight).Add(LoadIcon("BundleAudio.ico", listHeight));

            int carouselHeight = carouselSize.Height;
            CarouselImages.ImageSize = carouselSize;
            CarouselImages.GetImageList(carouselHeight).Clear();
            // Carousel entries are PNGs loaded with alpha, normally from the Icons22 folder.
            CarouselImages.GetImageList(carouselHeight).Add(LoadAlphaIcon("CatalogAll.png", carouselHeight));
            CarouselImages.GetImageList(carouselHeight).Add(LoadAlphaIcon("CatalogArticles.png", carouselHeight));
            CarouselImages.GetImageList(carouselHeight).Add(LoadAlphaIcon("CatalogPodcasts.png", carouselHeight));
            CarouselImages.GetImageList(carouselHeight).Add(LoadAlphaIcon("CatalogNowPlaying.png", carouselHeight));
            CarouselImages.GetImageList(carouselHeight).Add(LoadAlphaIcon("CatalogBundle.png", carouselHeight));

            int selectedHeight = selectedSize.Height;
            CarouselSelectedImages.ImageSize = selectedSize;
            CarouselSelectedImages.GetImageList(selectedHeight).Clear();
            // The selected variants follow the same five-entry order as the plain carousel list,
            // so one index picks the same catalog in both.
            CarouselSelectedImages.GetImageList(selectedHeight).Add(LoadAlphaIcon("CatalogAllSelected.png", selectedHeight));
            CarouselSelectedImages.GetImageList(selectedHeight).Add(LoadAlphaIcon("CatalogArticlesSelected.png", selectedHeight));
            CarouselSelectedImages.GetImageList(selectedHeight).Add(LoadAlphaIcon("CatalogPodcastsSelected.png", selectedHeight));
            CarouselSelectedImages.GetImageList(selectedHeight).Add(LoadAlphaIcon("CatalogNowPlayingSelected.png", selectedHeight));
            CarouselSelectedImages.GetImageList(selectedHeight).Add(LoadAlphaIcon("CatalogBundleSelected.png", selectedHeight));
        }

        public void ConvertToNonAlphaIcon(string strIconPath)
        {
            // A missing file is silently ignored; conversion errors reach the caller as
            // ResourceException.
            if (System.IO.File.Exists(strIconPath))
                IconConverter.ConvertToNonAlphaIcon(strIconPath);
        }

        /// <summary>
        /// Mirrors an icon file with sequential structs read and written through Marshal.Copy: a
        /// directory header, then one fixed-size entry per image, then the image data.
        /// </summary>
        private class IconConverter
        {
            /// <summary>
            /// wType must be 0 or 1, and wCount gives the number of directory entries that follow.
            /// </summary>
            private unsafe struct MEMICONDIR
            {
                public ushort wReserved;
                public ushort wType;
                public ushort wCount;
            }

            /// <summary>
            /// During conversion, dwBytesInRes is rewritten for 32-bit entries and wBitCount for those
            /// converted, and dwFileOffset is recomputed for every entry.
            /// </summary>
            private unsafe struct MEMICONDIRENTRY
            {
                public byte bWidth;        // Width in pixels, 0 equals 256
                public byte bHeight;       // Height in pixels, 0 equals 256
                public byte bColorCount;   // Number of colors in the palette, 0 means no palette (e.g. TrueColor)
                public byte bReserved;     // Reserved, should be 0
                public ushort wPlanes;      // Bit plane number of the color bitmap
                public ushort wBitCount;    // Number of bits per pixel
                public uint dwBytesInRes;  // Byte count
                public uint dwFileOffset;  // Absolute file offset to bitmap start
            }

            /// <summary>
            /// Sits at the start of each image's data, 40 bytes as laid out here; for icon entries
            /// biHeight covers both the color image and its mask.
            /// </summary>
            private unsafe struct BITMAPINFOHEADER
            {
                public uint biSize;
                public int biWidth;
                public int biHeight;
                public ushort biPlanes;
                public ushort biBitCount;
                public uint biCompression;
                public uint biSizeImage;
                public int biXPelsPerMeter;
                public int biYPelsPerMeter;
                public uint biClrUsed;
                public uint biClrImportant;
            }

            /// <summary>
            /// The four fields take a pixel's four stored bytes in order, and the first three are
            /// written back in that same order.
            /// </summary>
            private struct RGBA
            {
                public byte red;
                public byte green;
                public byte blue;
                public byte alpha;

                public void WriteRGBToArray(byte[] array, int offset)
                {
                    // remove pre-multiplication
                    byte r = (byte)((red * alpha + 255 * (255 - alpha)) >> 8);
                    byte g = (byte)((green * alpha + 255 * (255 - alpha)) >> 8);
                    byte b = (byte)((blue * alpha + 255 * (255 - alpha)) >> 8);

                    array[offset] = r;
                    array[offset + 1] = g;
                    array[offset + 2] = b;
                }
            }

            /// <summary>
            /// Rewrites one image in place from four to three bytes per pixel and returns its new
            /// length. The array keeps its size, and bytes past the returned length are leftovers.
            /// </summary>
            unsafe private static uint Convert32AlphaToOpaque(byte[] rgbaArray)
            {
                int newIconSize = 0;
                try
                {
                    // Grab information from the current bitmap
                    newIconSize = rgbaArray.Length;
                    BITMAPINFOHEADER oldHeader;
                    Marshal.Copy(rgbaArray, 0, (IntPtr)(&oldHeader), sizeof(BITMAPINFOHEADER));

                    // Conversion runs when the header says 32 bits or declares palette colors in
                    // use; otherwise the original length comes back.
                    if (oldHeader.biBitCount == 32 || oldHeader.biClrUsed != 0)
                    {
                        int dwDelta = sizeof(BITMAPINFOHEADER);

                        //
                        // Find the minimum side length, maintains least perceptively noticeable distortion
                        //
                        int minLength = Math.Min(oldHeader.biWidth, oldHeader.biHeight);

                        // The pixel data described by the header has to fit in the image
                        if (minLength <= 0 || (long)minLength * minLength * 4 > rgbaArray.Length - dwDelta)
                            return (uint)newIconSize;

                        // Convert the bitmap to a legacy-supported format
                        oldHeader.biBitCount = 24;
                        // The header is written back with 24 bits before the pixels are packed;
                        // biSizeImage and the other fields keep their old values.
                        Marshal.Copy((IntPtr)(&oldHeader), rgbaArray, 0, sizeof(BITMAPINFOHEADER));

                        // find the image section
                        int bitmapBits = minLength * minLength;
                        // Each 24-bit row is padded to a multiple of four bytes
                        int rowBytes = (minLength * 3 + 3) & ~3;

                        // This is the mask section that we have blown away, we want to keep track of this 
                        // so we can put it back in later.
                        int maskBits = rgbaArray.Length - dwDelta - bitmapBits * 4;
                        // For a 32x32 image with a 40-byte header, 4096 pixel bytes and 128 mask
                        // bytes, maskBits is 128. The saved mask is then zeroed, and an all-zero
                        // AND mask means every pixel is drawn.
                        byte[] maskSection = null;
                        if (maskBits != 0)
                        {
                            // Keep the mask section and clear it so the whole image is opaque
                            maskSection = new byte[maskBits];
                            Array.Copy(rgbaArray, dwDelta + bitmapBits * 4, maskSection, 0, maskSection.Length);
                            for (int i = 0; i < maskSection.Length; i++)
                                maskSection[i] = 0;
                        }

                        // Packing in place is possible because pixel i is read from i*4 and
                        // written at i*3 plus at most three padding bytes per earlier row, which
                        // still ends before (i+1)*4, so a write never reaches a pixel not yet read.
                        for (int i = 0; i < bitmapBits; i++)
                        {
                            RGBA pixel;
                            int offset = (i << 2);
                            pixel.red = rgbaArray[dwDelta + offset];
                            pixel.green = rgbaArray[dwDelta + offset + 1];
                            pixel.blue = rgbaArray[dwDelta + offset + 2];
                            pixel.alpha = rgbaArray[dwDelta + offset + 3];

                            pixel.WriteRGBToArray(rgbaArray, dwDelta + i / minLength * rowBytes + i % minLength * 3);
                        }

                        // For the 32x32 case this is 40 + 1024*3 = 3112 bytes, and with the
                        // 128-byte mask appended the returned length becomes 3240.
                        newIconSize = dwDelta + minLength * rowBytes;

                        if (maskSection != null)
                        {
                            // The cleared mask moves down to sit directly behind the packed
                            // pixels, where the shorter pixel section now ends.
                            Array.Copy(maskSection, 0, rgbaArray, newIconSize, maskSection.Length);
                            newIconSize += maskSection.Length;
                        }
                    }
                }
                catch (Exception)
                {
                }

                return (uint)newIconSize;
            }

            /// <summary>
            /// Reads the whole icon file, converts its 32-bit entries in memory, rebuilds the
            /// directory and image data in one buffer, and then recreates the file from that
            /// buffer.
            /// </summary>
            unsafe public static void ConvertToNonAlphaIcon(string strIconPath)
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(strIconPath, FileMode.Open);
                    long fileSize = fs.Length;

                    // Read the header
                    int memIconDirSize = sizeof(MEMICONDIR);
                    int memIconDirEntrySize = sizeof(MEMICONDIRENTRY);

                    byte[] mdbuf = new byte[memIconDirSize];
                    byte[] dirEntryBuf = new byte[memIconDirEntrySize];
                    fs.Read(mdbuf, 0, memIconDirSize);
                    MEMICONDIR memIconDir;
                    Marshal.Copy(mdbuf, 0, (IntPtr)(&memIconDir), memIconDirSize);

                    // Verify the header
                    if (memIconDir.wReserved != 0 || memIconDir.wType > 1 || memIconDir.wCount == 0 || memIconDir.wCount > 20)
                    {
                        throw new ResourceException("Invalid icon format");
                    }

                    // Read the directory entries
                    MEMICONDIRENTRY[] memIconDirEntries = new MEMICONDIRENTRY[memIconDir.wCount];
                    for (int i = 0; i < memIconDir.wCount; i++)
                    {
                        fs.Read(dirEntryBuf, 0, memIconDirEntrySize);
                        MEMICONDIRENTRY mediEntry;
                        Marshal.Copy(dirEntryBuf, 0, (IntPtr)(&mediEntry), memIconDirEntrySize);
                        memIconDirEntries[i] = mediEntry;
                    }

                    // Read the image information and change pixel data
                    byte[] newBuffer = new byte[fileSize];

                    // New file offset is equal to the header size + entry size * num entries
                    int newFileSize = memIconDirSize + memIconDir.wCount * memIconDirEntrySize;
                    for (int i = 0; i < memIconDir.wCount; i++)
                    {
                        // The image data of an entry has to lie within the file
                        if (memIconDirEntries[i].dwBytesInRes > fileSize - fs.Position)
                        {
                            throw new ResourceException("Invalid icon format");
                        }

                        byte[] iconimage = new byte[(int)memIconDirEntries[i].dwBytesInRes];
                        fs.Read(iconimage, 0, iconimage.Length);
                        // Only 32-bit entries are converted and get a new size; the others are
                        // copied through unchanged.
                        if (memIconDirEntries[i].wBitCount == 32)
                        {
                            memIconDirEntries[i].dwBytesInRes = Convert32AlphaToOpaque(iconimage);
                            // A skipped image keeps its header, and the entry its bit count
                            if (iconimage.Length >= 16 && BitConverter.ToUInt16(iconimage, 14) == 24)
                                memIconDirEntries[i].wBitCount = 24;
                        }
                        // Each entry's offset is set to where its image lands in the new buffer.
                        memIconDirEntries[i].dwFileOffset = (uint)newFileSize;

                        // Copy the icon data into the buffer
                        Array.Copy(iconimage, 0, newBuffer, newFileSize, (int)memIconDirEntries[i].dwBytesInRes);

                        // Note the new byte offset of the next item
                        newFileSize += (int)memIconDirEntries[i].dwBytesInRes;
                    }
                    // The input is closed before the path is reopened with FileMode.Create, which
                    // truncates the file.
                    fs.Close();

                    // Write back to the stream
                    fs = new FileStream(strIconPath, FileMode.Create);
                    int offset = 0;
                    // The directory header and then the updated entries are written over the space
                    // reserved at the start of the buffer.
                    Marshal.Copy((IntPtr)(&memIconDir), newBuffer, offset, memIconDirSize);
                    offset += memIconDirSize;
                    for (int i = 0; i < memIconDir.wCount; i++)
                    {
                        MEMICONDIRENTRY memiEntry = memIconDirEntries[i];
                        Marshal.Copy((IntPtr)(&memiEntry), newBuffer, offset, memIconDirEntrySize);
                        offset += memIconDirEntrySize;
                    }

                    // Only the bytes up to newFileSize are written, so the file shrinks when
                    // entries were converted.
                    fs.Write(newBuffer, 0, newFileSize);
                }
                catch (Exception ex)
                {
                    // Only the exception type is logged; the original exception, including a
                    // ResourceException from the format checks, becomes the inner exception of the
                    // rethrown one.
                    MC_Logger.logException(ex.GetType().ToString(), "Error converting icon to NonAlpha");
                    throw new ResourceException("Error occured while converting the icon", ex);
                }
                finally
                {
                    // This closes whichever stream is current. If the failure came after
                    // reopening, the first stream was already closed at the explicit Close.
                    if (fs != null)
                        fs.Close();
                }
            }
        }
    }
}
