/*
 * Holds a 64-bit file time as two 32-bit halves, low half first.
 */
namespace SyvoRia
{
public struct FileTime
{
  public uint dwLowDateTime ;
  public uint dwHighDateTime ;
}

}
