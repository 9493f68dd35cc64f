using System;

namespace SyvoRia
{
   public struct LINEEXTENSIONID
   {
      public IntPtr dwExtensionID0 ; // DWORD
      public IntPtr dwExtensionID1 ; // DWORD
      public IntPtr dwExtensionID2 ; // DWORD
      public IntPtr dwExtensionID3 ; // DWORD
   } ; // Structure size = 0x10 (16)

   public struct LINEINITIALIZEEXPARAMS
   {
      public uint dwTotalSize ;          // DWORD
      public uint dwNeededSize ;         // DWORD
      public uint dwUsedSize ;           // DWORD
      public uint dwOptions ;            // DWORD
      public IntPtr hEvent ;             // HANDLE
      public IntPtr hCompletionPort ;    // HANDLE
      public uint dwCompletionKey ;      // DWORD
   } ; // Structure size = 0x20 (32)
}
