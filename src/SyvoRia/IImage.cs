using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Drawing;

namespace SyvoRia
{
    // Summary:
    //     Represents an image.
    [ComImport]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("327ABDA9-072B-11D3-9D7B-0000F81EF32E")]
    public interface IImage
    {
        // Summary:
        //     Gets the physical dimensions of the image.
        //
        // Parameters:
        //   size:
        //     When this method returns, contains the physical size of the image.
        uint GetPhysicalDimension(out Size size);
        //
        // Summary:
        //     Gets information about an image.
        //
        // Parameters:
        //   info:
        //     When this method returns, contains an ImageInfo structure that describes information about an image, such as its size, pixel encoding, and format.
        uint GetImageInfo(out ImageInfo info);

        //
        // Summary:
        //     Sets one or more flags that specify during scaling whether to use bilinear interpolation, to dither, and to darken the resulting image.
        //
        // Parameters:
        //   flags:
        //     A value or combination of values of the ImageFlags enumeration that specify characteristics of the image.
        uint SetImageFlags(uint flags);

        //
        // Summary:
        //     Draws the image into a rectangle on the specified device.
        //
        // Parameters:
        //   hdc:
        //     Handle to a device context (DC) for the destination device.
        //
        //   dstRect:
        //     A Rectangle that represents the bounding rectangle for the destination.
        uint Draw(IntPtr hdc, ref Rectangle dstRect,IntPtr NULL);

        //
        // Summary:
        //     Pushes the image into a sink.
        uint PushIntoSink();

        //
        // Summary:
        //     Gets a thumbnail of the image.
        //
        // Parameters:
        //   thumbWidth:
        //     Width, in pixels, of the thumbnail being retrieved.
        //
        //   thumbHeight:
        //     Height, in pixels, of the thumbnail being retrieved.
        //
        //   thumbImage:
        //     When this method returns, contains the new thumbnail image.
        uint GetThumbnail(uint thumbWidth, uint thumbHeight,out IImage thumbImage);
    }
}
