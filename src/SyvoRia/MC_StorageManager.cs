/*
 * Static file-system helpers for a Windows CE device, using coredll calls and native wrappers
 * where the managed API falls short. It measures folder sizes with a recursive walk that records
 * totals only for paths pre-seeded in a shared Hashtable. It queries free space and picks the
 * largest storage card above 16 MiB for the data folder. It deletes, moves and copies files while
 * logging errors instead of throwing, and queues files it cannot delete on the configuration's
 * ToBeDeletedList. A Startup-folder shortcut switches launch at boot, and a native SetFileTime
 * call changes a file's last write time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Data;
using System.IO;
using Microsoft.Win32;
using System.Collections;

namespace SyvoRia
{
    class MC_StorageManager
    {
        /// <summary>
        /// The creation-time and access-time arguments are passed as IntPtr.Zero by
        /// SetLastWriteTime, so only the last write time is changed.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        static extern bool SetFileTime(IntPtr hFile, IntPtr ignore, IntPtr ignore2, [In] ref long lpLastWriteTime);
        

        /// <summary>
        /// Maps a folder path to its byte total. GetFolderSize only overwrites keys that already
        /// exist, so a caller must seed each path it wants before the walk and clear the table
        /// afterwards. The table is static and shared by all callers.
        /// </summary>
        static Hashtable folderSizeCacheHT = new Hashtable();

        /// <summary>
        /// Get the total number of bytes for the path folder.
        /// Will recursively traverse the sub folders.
        /// Will cache any returned result for sub folders.
        /// </summary>
        /// <param name="path">
        /// The path should end with a terminating '\'
        /// </param>
        /// <returns>Total bytes inside path</returns>
        public static long GetFolderSize(string path)
        {
            long size = 0;

            try
            {
                string[] dirs = Directory.GetDirectories(path);

                //recursivly check all sub-directories
                foreach (string dir in dirs)
                {
                    // Each subfolder gets a trailing "/" before recursing. Cache keys compare as
                    // exact strings, so a seeded path records a size only if it is spelled exactly
                    // as this walk builds it, trailing "/" included.
                    if (!dir.EndsWith("/"))
                    {
                        size += GetFolderSize(dir + "/");
                    }
                    else
                    {
                        size += GetFolderSize(dir);
                    }
                }

                //get size of all files in this directory
                string[] files = Directory.GetFiles(path);
                foreach (string file in files)
                {
                    FileInfo fi = new FileInfo(file);
                    size += fi.Length;
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Error getting folder size: " + path);
            }

            // Contains is an exact key match. Unseeded paths are never added, so the table never
            // grows during the walk.
            if (folderSizeCacheHT.Contains(path))
            {
                folderSizeCacheHT[path] = size;
            }

            return size;
        }

        /// <summary>
        /// Seeds three cache keys with 0, walks StoreDir once, then reads all three totals back.
        /// The images and podcast totals are filled only if those folders are reached inside
        /// StoreDir with exactly matching spelling; otherwise they stay 0. If two configured paths
        /// are equal, Hashtable.Add throws, and the method returns false with the refs unchanged.
        /// The finally block empties the cache on every path.
        /// </summary>
        public static bool GetDratarelMemoryUsage(ref long totalBytes, ref long imagesBytes, ref long podcastsBytes)
        {
            try
            {
                folderSizeCacheHT.Clear();

                folderSizeCacheHT.Add(MC_Cache.ConfigObj.StoreDir, 0L);
                folderSizeCacheHT.Add(MC_Cache.ConfigObj.ImagesDir, 0L);
                folderSizeCacheHT.Add(MC_Cache.ConfigObj.PodDir, 0L);

                GetFolderSize(MC_Cache.ConfigObj.StoreDir);

                totalBytes = (long)folderSizeCacheHT[MC_Cache.ConfigObj.StoreDir];
                imagesBytes = (long)folderSizeCacheHT[MC_Cache.ConfigObj.ImagesDir];
                podcastsBytes = (long)folderSizeCacheHT[MC_Cache.ConfigObj.PodDir];

                return true;
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Error getting syvofen memory usage");
            }
            finally
            {
                folderSizeCacheHT.Clear();
            }

            return false;
        }

        /// <summary>
        /// Reports free and total bytes for scDir. If that query fails, the root "/" is queried
        /// instead, so the numbers may describe the main store rather than the card. Returns false
        /// only for an empty or null scDir, or when both queries fail.
        /// </summary>
        public static bool GetStorageCardSize(string scDir, ref long _FreeBytesAvailable, ref long _TotalBytes)
        {
            string defaultDir = "/";

            if(string.IsNullOrEmpty(scDir))
            {
                return false;
            }

            long freeBytesAvailable, totalBytes, totalFreeBytes;

            freeBytesAvailable = totalBytes = totalFreeBytes = 0;

            // get free bytes
            // use the SCDir directory
            if (!NativeTapi.GetDiskFreeSpaceEx(scDir, ref freeBytesAvailable, ref totalBytes, ref totalFreeBytes))
            {
                if (!NativeTapi.GetDiskFreeSpaceEx(defaultDir, ref freeBytesAvailable, ref totalBytes, ref totalFreeBytes))
                {
                    MC_Logger.logit("ERROR: cannot get root or storage card information");
                    return false;
                }
            }

            scDir = "\\Storage Card\\";

            _FreeBytesAvailable = freeBytesAvailable;
            _TotalBytes = totalBytes;

            return true;
        }

        /// <summary>
        /// Returns false only when the requested minimum is larger than the free bytes. If the size
        /// query fails, free stays 0, so any positive minimum also gives false, while a minimum of
        /// 0 or less gives true. An exception gives true. Example: a 5 MB minimum with 3 MB free
        /// gives false.
        /// </summary>
        public static bool CheckForFreeStorageSpace(long minimumValue)
        {
            try
            {
                long _TotalBytes, _FreeBytesAvailable;
                _TotalBytes = _FreeBytesAvailable = 0;

                MC_StorageManager.GetStorageCardSize(MC_Cache.ConfigObj.StoreDir,
                                                     ref _FreeBytesAvailable, ref _TotalBytes);

                if (minimumValue > _FreeBytesAvailable)
                {
                    return false;
                }
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// Builds the data folder path below the given base path
        /// </summary>
        /// <returns>Path to use. If the base path is missing, uses the largest storage card</returns>
        public static string GetStorageFolderPath(string basePath)
        {
            string path = "";

            try
            {
                // new attempt for storage card
                if (String.IsNullOrEmpty(basePath) || 
                    !Directory.Exists(basePath))
                {
                    basePath = MC_StorageManager.GetLargestStorageCardName();
                }

                if (basePath == null || String.Compare(basePath, "/", true) == 0)
                {
                    basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }

                string program_files_path = basePath + "/Program Files/SyvoFen";
                path = program_files_path + "/Data/";
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Couldn't get storage card folder path. Returning default...");
                path = "\\Program Files\\SyvoFen\\Data\\";
            }

            return path;
        }

        /// <summary>
        /// Reads the InstallDir registry value, then the InstlDir value, and uses the process base
        /// directory when both are null or empty.
        /// </summary>
        public static string GetInstallationFolderPath()
        {
            String path = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Apps\\SyvoFen Inc., SyvoFen", "InstallDir", "");
            if (path == null || path.Length == 0)
            {
                // check for the older value
                path = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Apps\\SyvoFen Inc., SyvoFen", "InstlDir", "");
                if (path == null || path.Length == 0)
                {
                    path = AppDomain.CurrentDomain.BaseDirectory;
                }
            }
            return path;
        }

        /// <summary>
        /// Enumerates flash cards and returns "/" plus the name of the card with the largest total
        /// size. Only cards larger than 16 MiB count. On a tie, the first card found wins, because
        /// the comparison is strict. Returns null when no card qualifies or when an exception
        /// occurs.
        /// </summary>
        public static String GetLargestStorageCardName()
        {
            String path = null;
                         
            try
            {
                Win32FindData fd;
                IntPtr findHandle = WinApi.FindFirstFlashCard(out fd);

                String storagePath = "";
                long largestMemory = 0;
                while (findHandle != IntPtr.Zero)
                {
                    long free = 0, total = 0;
                    long totalFree = 0;

                    storagePath = "/" + fd.cFileName;
                    // An entry with an empty name is the root store, so it is never chosen here.
                    if (fd.cFileName.Length != 0)//skip old root directory
                    {
                        // If the size query fails, total is set to 0, so that card cannot pass the
                        // size threshold.
                        if (!NativeTapi.GetDiskFreeSpaceEx(storagePath, ref free, ref total, ref totalFree))
                        {
                            total = 0;
                        }

                        if (total > 16777216L && total > largestMemory)
                        {
                            largestMemory = total;
                            path = "/" + fd.cFileName;
                        }
                    }

                    if (WinApi.FindNextFlashCard(findHandle, out fd) == IntPtr.Zero)
                        break;
                }

                WinApi.FindClose(findHandle);
            }
            catch (Exception ex)
            {
                path = null;
            }

            return path;
        }

        /// <summary>
        /// Deletes each subfolder recursively, deletes the files through SafeDelete (which queues
        /// the ones it cannot delete), then removes path itself. Success means the folder is gone,
        /// or it still exists but is empty. Any error along the way is logged, and the method goes
        /// on to the final check.
        /// </summary>
        public static bool DeleteDirectoryContents(String path)
        {
            try
            {
                // delete directories first
                String[] dirs = Directory.GetDirectories(path);
                foreach (String dir in dirs)
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch(Exception ex)
                    {
                    }
                }

                // delete files
                String[] files = Directory.GetFiles(path);
                foreach (String file in files)
                {
                    SafeDelete(file);
                }

                // This non-recursive delete fails if anything survived the steps above. That
                // failure is caught, and the emptiness check below decides the result.
                Directory.Delete(path);
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Error getting folder size: " + path);
            }

            if (path != null && !Directory.Exists(path))
            {
                return true;
            }

            // check directories
            // check files
            String[] dirsCheck = Directory.GetDirectories(path);
            String[] filesCheck = Directory.GetFiles(path);

            return dirsCheck.Length == 0 &&
                filesCheck.Length == 0;
        }

        /// <summary>
        /// A missing file is a no-op. When a delete fails, the error is logged and the path is
        /// added to ToBeDeletedList once (no duplicates, never an empty path), so it can be retried
        /// later.
        /// </summary>
        public static void SafeDelete(String path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Safe Delete: cannot delete <" + path + ">");
                if (path.Length > 0 && !MC_Cache.ConfigObj.ToBeDeletedList.Contains(path))
                {
                    MC_Cache.ConfigObj.ToBeDeletedList.Add(path);
                }
            }
        }

        /// <summary>
        /// Replaces the file at "to" with the file at "from". If the source is missing, nothing
        /// happens and the target is left alone. Errors from the final move are logged, not thrown.
        /// </summary>
        public static void SafeMove(String from, String to)
        {
            // delete target file
            try
            {
                if (!File.Exists(from))
                {
                    return;
                }

                if (File.Exists(to))
                {
                    File.Delete(to);
                }
            }
            catch (Exception e)  // res as file "TMP"
            {
                MC_Logger.logException(e.ToString(), "WARNING ONLY: SafeMove: cannot delete" + to + ">");

                // do an workarounf
                String tmp = to.Substring(0, to.Length - 3);
                tmp += "TMP";
                try
                {
                    File.Move(to, tmp);
                    SafeDelete(tmp);
                }
                catch (Exception e1)
                {
                    MC_Logger.logException(e1.ToString(), "SafeMove: cannot move" + to + "> to <" + tmp + ">");
                }
            }

            // move the new one
            try
            {
                File.Move(from, to);
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "SafeMove: cannot move" + from + "> to <" + to + ">");
            }
        }

        /// <summary>
        /// Computed once on first use, then reused for the rest of the process.
        /// </summary>
        static String bootLinkPath = null;

        private static String BootLinkPath
        {
            get
            {
                if (bootLinkPath == null)
                {
                    StringBuilder strSMFolder = new StringBuilder(WinApi.MAX_PATH);

                    // Asks the shell for the Startup folder; the shortcut inside it is what makes
                    // the program start at boot.
                    WinApi.SHGetSpecialFolderPath(IntPtr.Zero, strSMFolder, WinApi.CSIDL_STARTUP, false);

                    bootLinkPath = strSMFolder.ToString() + "/SyvoFen.lnk";
                }

                return bootLinkPath;
            }
        }

        /// <summary>
        /// Boot start counts as enabled whenever the shortcut file exists, whatever its target.
        /// </summary>
        public static bool IsBootStartEnabled()
        {
            return File.Exists(MC_StorageManager.BootLinkPath);
        }

        /// <summary>
        /// Any delayTime of 0 or more enables boot start; a negative value disables it. When
        /// enabling, the old shortcut is deleted first, so the new one always points at the current
        /// launcher path with the -bootstart argument.
        /// </summary>
        public static void EnableBootStart(int delayTime)
        {
            bool enable = delayTime >= 0;

            try
            {
                if (enable)
                {
                    MC_StorageManager.SafeDelete(MC_StorageManager.BootLinkPath);
                    MC_WinAPIHelper.CreateShortcut(MC_StorageManager.BootLinkPath, '\"' + MC_Cache.ConfigObj.LauncherPath + "\" -bootstart");
                }
                else
                {
                    MC_StorageManager.SafeDelete(MC_StorageManager.BootLinkPath);
                }
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.GetType().ToString(), "Failed to enable/disable bootstart");
            }
        }

        /// <summary>
        /// Opens the existing file with write access, and treats both zero and -1
        /// (INVALID_HANDLE_VALUE) as failure. ToFileTime converts the local DateTime to a UTC
        /// FILETIME count before the native call. Errors are logged, and the finally block closes
        /// any valid handle.
        /// </summary>
        public static void SetLastWriteTime(string filePath, DateTime dateTime)
        {
            IntPtr hFile = IntPtr.Zero;

            try
            {
                const uint GENERIC_WRITE = 0x40000000;
                const uint FILE_SHARE_READ = 0x00000001;
                const uint OPEN_EXISTING = 3;
                const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

                hFile = WinApi.CreateFile(filePath, GENERIC_WRITE, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);

                if (hFile != IntPtr.Zero && hFile != new IntPtr(-1))
                {
                    long filetime = dateTime.ToFileTime();
                    SetFileTime(hFile, IntPtr.Zero, IntPtr.Zero, ref filetime);
                }
            }
            catch (Exception ex)
            {
                MC_Logger.logException(ex.ToString(), "Failed to set last write time");
            }
            finally
            {
                if(hFile != IntPtr.Zero && hFile != new IntPtr(-1))
                {
                    WinApi.CloseHandle(hFile);
                }
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue on any error, so callers can compare the result without
        /// catching exceptions.
        /// </summary>
        public static DateTime SafeGetCreationTime(string filePath)
        {
            try
            {
                return File.GetCreationTime(filePath);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Splits on both kinds of path separator and returns the last piece. For example,
        /// "a\b/c.txt" gives "c.txt", and "dir/" gives an empty string.
        /// </summary>
        public static String GetFileName(String filePath)
        {
            String s = "";
            String[] array = filePath.Split('\\', '/');
            if (array.Length > 0)
            {
                s = array[array.Length - 1];
            }
            return s;
        }

        /// <summary>
        /// Returns quietly if the source is missing, and creates the destination when needed. Files
        /// are copied with overwrite, and any file that fails is skipped silently by SafeCopyFile.
        /// Subfolders are copied recursively only when copySubDirs is true.
        /// </summary>
        public static void CopyDirectory(string sourcePath, string destinationPath, bool copySubDirs)
        {
            DirectoryInfo sourceDir = new DirectoryInfo(sourcePath);

            if (!sourceDir.Exists)
            {
                return;
            }

            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            //copy all the files in this directory
            String[] files = Directory.GetFiles(sourcePath);
            foreach(String file in files)
            {
                String destFilePath = destinationPath + "/" + GetFileName(file);
                SafeCopyFile(file, destFilePath, true);
            }

            //if copySubdirs recursively copy the sub directories
            if (copySubDirs)
            {
                String[] dirs = Directory.GetDirectories(sourcePath);
                foreach(String dir in dirs)
                {
                    String destDirPath = destinationPath + "/" + GetFileName(dir);

                    CopyDirectory(dir, destDirPath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Any copy failure is swallowed, so callers cannot tell whether the copy succeeded.
        /// </summary>
        public static void SafeCopyFile(String sourceFileName, String destFileName, bool overwrite)
        {
            try
            {
                File.Copy(sourceFileName, destFileName, overwrite);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Lists flash-card names without a "/" prefix. The empty-named root entry is always
        /// included, while real cards need more than 0x1000000 bytes (16 MiB) in total. After an
        /// exception, the names gathered so far are returned, and the finally block always closes
        /// the search handle.
        /// </summary>
        public static List<String> GetStorageCardNames()
        {
            List<String> list = new List<String>();
            IntPtr findHandle = IntPtr.Zero;

            try
            {
                Win32FindData fd;
                findHandle = WinApi.FindFirstFlashCard(out fd);
                String storagePath = "";

                while (findHandle != IntPtr.Zero)
                {
                    long size = 0, free = 0, totalFree = 0;

                    storagePath = fd.cFileName;

                    if (storagePath.Length == 0)//old root directory
                    {
                        list.Add(fd.cFileName);
                    }
                    else
                    {
                        storagePath = "/" + storagePath;

                        // If the size query fails, size is set to 0, which keeps that card out of
                        // the list.
                        if (!NativeTapi.GetDiskFreeSpaceEx(storagePath, ref free, ref size, ref totalFree))
                        {
                            size = 0;
                        }
                        if (size > 0x1000000)
                        {
                            list.Add(fd.cFileName);
                        }
                    }

                    if (WinApi.FindNextFlashCard(findHandle, out fd) == IntPtr.Zero)
                        break;
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (findHandle != IntPtr.Zero)
                {
                    WinApi.FindClose(findHandle);
                }
            }

            return list;
        }
    }
}
