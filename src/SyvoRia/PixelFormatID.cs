using Microsoft.WindowsMobile.Status;
using Microsoft.WindowsCE.Forms;


using System.Windows.Forms ;

namespace SyvoRia
{
   //
   // Summary:
   //     Specifies the pixel format of an image.
   public enum PixelFormatID
   {
       // Is this an indexed pixel format?
       //
       // Summary:
       //     Specifies the format is indexed.
       PixelFormatIndexed          = (0x00010000),

       // Is this a GDI-supported 	format? 
       PixelFormatGDI              = (0x00020000),
      
       // Does this pixel format contain alpha values?
       PixelFormatAlpha            = (0x00040000),

       // Is this a pre-alpha pixel format?
       PixelFormatPAlpha           = (0x00080000),

       // Does this pixel format use 16 bits per channel?
       PixelFormatExtended         = (0x00100000),

       // Is this a canonical pixel format?
       PixelFormatCanonical        = (0x00200000),


       PixelFormatUndefined        = 0,
       PixelFormatDontCare         = 0,
       
       // Summary:
       //     Specifies the format is 1-bpp indexed.
       PixelFormat1bppIndexed      = (1 | ( 1 << 8) | PixelFormatIndexed | PixelFormatGDI),

       // Summary:
       //     Specifies the format is 4-bpp indexed.
       PixelFormat4bppIndexed      = (2 | ( 4 << 8) | PixelFormatIndexed | PixelFormatGDI),

       // Summary:
       //     Specifies the format is 8-bpp indexed.
       PixelFormat8bppIndexed      = (3 | ( 8 << 8) | PixelFormatIndexed | PixelFormatGDI),

       // Summary:
       //     Specifies the maximum format value.
       PixelFormatMax              = 15,

       // Summary:
       //     Specifies the format is 16 bits per pixel, with 5 bits each for red, green,
       //     and blue and 1 unused bit.
       PixelFormat16bppRGB555      = (5 | (16 << 8) | PixelFormatGDI),

       // Summary:
       //     Specifies the format is 16 bits per pixel, with 5 bits for red, 6 bits for
       //     green and 5 bits for blue.
       PixelFormat16bppRGB565      = (6 | (16 << 8) | PixelFormatGDI),

       // Summary:
       //     Specifies the format is 16 bits per pixel, with 1 bit for alpha, 5 bits for
       //     red, 5 bits for blue and 5 bits for green.
       PixelFormat16bppARGB1555    = (7 | (16 << 8) | PixelFormatAlpha | PixelFormatGDI),

       // Summary:
       //     Specifies the format is 24 bits per pixel, with 8 bits each for red, green,
       //     and blue.
       PixelFormat24bppRGB         = (8 | (24 << 8) | PixelFormatGDI),
       
       // Summary:
       //     Specifies the format is 32 bits per pixel, with 8 bits each for red, green,
       //     and blue and 8 unused bits.
       PixelFormat32bppRGB         = (9 | (32 << 8) | PixelFormatGDI),
       
       // Summary:
       //     Specifies the format is 32 bits per pixel, with 8 bits each for red, green,
       //     blue, and alpha.
       PixelFormat32bppARGB        = (10 | (32 << 8) | PixelFormatAlpha | PixelFormatGDI
         | PixelFormatCanonical),
       
       // Summary:
       //     Specifies the format is 32 bits per pixel, with 8 bits per color channel, additionally
       //     specified to have the color data have been pre-multiplied by the alpha.
       PixelFormat32bppPARGB       = (11 | (32 << 8) | PixelFormatAlpha | PixelFormatPAlpha
         | PixelFormatGDI),

       // Summary:
       //     Specifies the format is 48 bits per pixel, with a channel format of 16 bits
       //     per channel, with no alpha value.
       PixelFormat48bppRGB         = (12 | (48 << 8) | PixelFormatExtended),

       // Summary:
       //     Specifies the format is 64 bits per pixel, with a channel format of 16 bits
       //     per channel, with alpha.
       PixelFormat64bppARGB        = (13 | (64 << 8) | PixelFormatAlpha | PixelFormatCanonical
         | PixelFormatExtended),

       // Summary:
       //     Specifies the format is 64 bits per pixel, with a channel format of 16 bits
       //     per channel, with alpha, additionally specified to have the color data have
       //     been pre-multiplied by the alpha.
       PixelFormat64bppPARGB       = (14 | (64 << 8) | PixelFormatAlpha | PixelFormatPAlpha
         | PixelFormatExtended)
   } 

}
