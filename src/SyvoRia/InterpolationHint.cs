using System.Drawing.Imaging;
using Microsoft.Win32;

namespace SyvoRia
{
    //
    // Summary:
    //     Specifies the color mode to use when interpolating or stretching an image.
    public enum InterpolationHint
    {
        //
        // Summary:
        //     Default value.
        InterpolationHintDefault,
        //
        // Summary:
        //     Specifies nearest neighbor interpolation.
        InterpolationHintNearestNeighbor,
        //
        // Summary:
        //     Specifies bilinear interpolation.
        InterpolationHintBilinear,
        //
        // Summary:
        //     Specifies averaging interpolation.
        InterpolationHintAveraging,
        //
        // Summary:
        //     Specifies bi-cubic interpolation.
        InterpolationHintBicubic
    }

}
