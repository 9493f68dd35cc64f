/*
 * Mirrors the list-view notification structure with explicit byte offsets, laid out for 4-byte
 * handles and pointers.
 */
using System;
using System.Drawing ;
using System.Runtime.InteropServices ;

namespace SyvoRia
{
   [StructLayout(LayoutKind.Explicit)]
      public struct NMLISTVIEW
      {
      [FieldOffset(0)]
      public IntPtr      hwndFrom ; // HWND
      [FieldOffset(4)]
      public uint idFrom ;  // UINT
      [FieldOffset(8)]
      public int code ;     // UINT
      [FieldOffset(12)]
      public int iItem ;    // int
      [FieldOffset(16)]
      public int iSubItem ; // int
      /// <summary>
      /// Declaration order differs from memory order; only FieldOffset sets placement: uNewState
      /// 20, uOldState 24, uChanged 28, ptAction 32–39, lParam 40.
      /// </summary>
      [FieldOffset(32)]
      public Point ptAction ; // POINT
      [FieldOffset(28)]
      public uint uChanged ; // int
      [FieldOffset(20)]
      public uint uNewState ; // int
      [FieldOffset(24)]
      public uint uOldState ; // int
      [FieldOffset(40)]
      public IntPtr lParam ; // LPARAM
      }

   }
