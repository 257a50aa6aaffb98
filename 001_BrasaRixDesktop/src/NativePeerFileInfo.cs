/*
 * Reports a file's length, treating a file that does not exist as zero bytes.
 */
namespace BrasaRix.Desktop;

internal static class NativePeerFileInfo {
  internal static long LengthOrZero(this System.IO.FileInfo file) {
    if(!file.Exists)return 0;
    return file.Length;
  }
}
