using System;

namespace SyvoRia
{
    // Summary:
    //     Specifies the buffering strategy used on CreateBitmapFromGdiDib(int, int, uint,
    //     uint, IntPtr, out IntPtr).
    public enum BufferDisposalFlag
    {
        // Summary:
        //     Default. Indicates that the buffer is not disposed and that the consumer is
        //     expected to dispose of it.
        BufferDisposalFlagNone,
        //
        // Summary:
        //     Indicates that the buffer allocated by calling the GlobalAlloc method is freed
        //     by a call to the GlobalFree method when the image is disposed by the Dispose()
        //     method.
        BufferDisposalFlagGlobalFree,
        //
        // Summary:
        //     Indicates that the buffer allocated by using the CoTaskMemAlloc method is freed
        //     by a call to the CoTaskMemFree method when the image is disposed by a call to
        //     Dispose.
        BufferDisposalFlagCoTaskMemFree,
        //
        // Summary:
        //     Indicates that the buffer was memory-mapped, using a file, and the view should
        //     be unmapped by using the UnmapViewOfFile method.
        BufferDisposalFlagUnmapView
    }

}
