/*
 * Gathers static helpers for WPF visual-tree searches, file and folder copying that reports Errors
 * values as ints, page-id range checks, RGB565 colour conversion and small string formatters. The
 * methods share no state and can be called in any order.
 */
using DGUSUtility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using Path = System.IO.Path;

namespace DGUSUtility.Common
{
    public class Utility
    {
        /// <summary>
        /// The filter callback sets the result and stops the walk at the first ScrollBar it is
        /// given. The result callback only lets the test go on, so the answer depends on the filter
        /// alone.
        /// </summary>
        public static bool IsMouseOverScrollBar(FrameworkElement element, Point hitPoint)
        {
            bool ret = false;

            //遍历所有元素
            VisualTreeHelper.HitTest(element,
            (DependencyObject e) =>
            {
                if (e is ScrollBar)
                {
                    ret = true;
                    return HitTestFilterBehavior.Stop;
                }

                return HitTestFilterBehavior.Continue;
            },
            (HitTestResult r) =>
            {
                return HitTestResultBehavior.Continue;
            },
            new PointHitTestParameters(hitPoint));

            return ret;
        }

        /// <summary>
        /// Searches depth-first, with the root checked before its children. A null or empty name
        /// matches the first element of type T. The method returns null when nothing matches.
        /// </summary>
        public static T FindChildOfType<T>(DependencyObject root, string name)
                        where T : FrameworkElement
        {
            if (root is T)
            {
                if (((T)root).Name == name || string.IsNullOrEmpty(name))
                {
                    return (T)root;
                }
            }

            T ret = default(T);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                ret = FindChildOfType<T>(VisualTreeHelper.GetChild(root, i), name);
                if (ret != null) { break; }
            }

            return ret;
        }

        /// <summary>
        /// The folders are compared as full paths, ignoring case, so copying a file onto itself is
        /// refused instead of attempted.
        /// </summary>
        public static int CopyFileToDir(string srcFile, string tarDir)
        {
            FileInfo fi = new FileInfo(srcFile);
            if (!fi.Exists)
            {
                return (int)Errors.ErrorSourceFileNotExist;
            }

            string fileDir = Path.GetFullPath(Path.GetDirectoryName(srcFile));
            string targetDir = Path.GetFullPath(tarDir);
            if (string.Equals(fileDir, targetDir, StringComparison.OrdinalIgnoreCase))
            {
                // same directory.
                return (int)Errors.ErrorSameDirectory;
            }

            string targetFile = tarDir + @"\" + fi.Name;
            // An existing file of the same name in the target is overwritten.
            fi.CopyTo(targetFile, true);

            return (int)Errors.OK;
        }

        public static int CopyDirectory(string srcDir, string tarDir)
        {
            if (!Directory.Exists(srcDir))
            {
                return (int)Errors.ErrorSourceDirectoryNotExist;
            }

            // A missing target folder is created, along with any missing parents.
            if (!Directory.Exists(tarDir))
            {
                Directory.CreateDirectory(tarDir);
            }

            DirectoryInfo dirInfo = new DirectoryInfo(srcDir);
            DirectoryInfo[] dirs = dirInfo.GetDirectories();
            FileInfo[] files = dirInfo.GetFiles();

            // Every file is checked before any copying starts, so a name clash at this level
            // leaves the target untouched. A clash inside a subfolder is found only during
            // recursion, and its error code is returned.
            foreach(FileInfo fi in files)
            {
                if (File.Exists(Path.Combine(tarDir, fi.Name)))
                {
                    return (int)Errors.ErrorTargetFileAlreadyExists;
                }
            }

            foreach(FileInfo fi in files)
            {
                string tarFile = Path.Combine(tarDir, fi.Name);
                // Overwrite is off here, since the check above has already cleared this level.
                fi.CopyTo(tarFile, false);
            }

            // Subfolders are copied after the files. If a nested clash stops the copy, the files
            // already copied stay in the target.
            foreach(DirectoryInfo di in dirs)
            {
                string tarSubDir = Path.Combine(tarDir, di.Name);
                int subRet = CopyDirectory(di.FullName, tarSubDir);
                if (subRet != (int)Errors.OK)
                {
                    return subRet;
                }
            }

            return (int)Errors.OK;
        }

        /// <summary>
        /// A missing source throws rather than returning a code. Both paths go through Uri, so they
        /// must be absolute; a relative path makes the Uri constructor throw.
        /// </summary>
        public static int RenameFile(string srcFile, string tarFile)
        {
            if (!File.Exists(srcFile))
            {
                throw new FileNotFoundException("File not found.", srcFile);
            }

            // rename file
            Uri sUri = new Uri(srcFile);
            Uri tUri = new Uri(tarFile);
            // Renaming a file to its own path does nothing. Without this check, the Delete below
            // would remove the source itself.
            if (sUri == tUri)
            {
                return (int)Errors.OK;
            }

            // Any existing target is deleted first, because File.Move won't replace a file.
            if (File.Exists(tarFile))
            {
                File.Delete(tarFile);
            }

            File.Move(srcFile, tarFile);

            return (int)Errors.OK;
        }

        /// <summary>
        /// Removes the folder's contents but keeps the folder. A path that doesn't exist is
        /// ignored.
        /// </summary>
        public static void ClearDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                foreach (FileInfo file in dirInfo.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDir in dirInfo.GetDirectories())
                {
                    subDir.Delete(true);
                }
            }
        }

        /// <summary>
        /// For example, -203 looks up "L_Error_-203". A missing resource, or one that is not a
        /// string, gives null.
        /// </summary>
        public static string GetErrorString(FrameworkElement element, int err)
        {
            string key = "L_Error_" + err;
            return element.TryFindResource(key) as string;
        }

        /// <summary>
        /// Both bounds are exclusive, so 1000 and 2000 return false and only 1001–1999 return true.
        /// The two checks after this one use the same pattern.
        /// </summary>
        public static bool IsKeyboardPageId(int pageId)
        {
            if (pageId > 1000 && pageId < 2000)
            {
                return true;
            }
            return false;
        }

        public static bool IsUICFontPageId(int pageId)
        {
            if (pageId > 2000 && pageId < 3000)
            {
                return true;
            }
            return false;
        }

        public static bool IsSlideIconPageId(int pageId)
        {
            if (pageId > 3000 && pageId < 4000)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each channel is scaled up to 0–255 with integer division, which rounds down. For
        /// example, 0xF800 gives red 31*255/31 = 255 and returns 0xFF0000, while a green field of
        /// 32 gives 8160/63 = 129.
        /// </summary>
        public static int Rgb565To888(int color)
        {
            byte red = (byte)(((color >> 11) & 0x1f) * 255 / 0x1f);
            byte green = (byte)(((color >> 5) & 0x3f) * 255 / 0x3f);
            byte blue = (byte)((color & 0x1f) * 255 / 0x1f);

            return (red << 16) | (green << 8) | blue;
        }

        public static System.Windows.Media.Color Rgb565ToColor(int color)
        {
            byte red = (byte)(((color >> 11) & 0x1f) * 255 / 0x1f);
            byte green = (byte)(((color >> 5) & 0x3f) * 255 / 0x3f);
            byte blue = (byte)((color & 0x1f) * 255 / 0x1f);

            return System.Windows.Media.Color.FromRgb(red, green, blue);
        }

        /// <summary>
        /// Channels are rounded to the nearest 5- or 6-bit level, and bits above the low 24 are
        /// ignored. For example, 0xFF0000 gives red 31 and returns 0xF800, while a green of 128
        /// gives 31.6, which rounds to 32, or 0x400.
        /// </summary>
        public static int Rgb888To565(int color)
        {
            byte red = (byte)((color >> 16) & 0xff);
            byte green = (byte)((color >> 8) & 0xff);
            byte blue = (byte)(color & 0xff);

            int nred = (int)Math.Round((((double)red) / 255.0) * 31);
            int ngreen = (int)Math.Round((((double)green) / 255.0) * 63);
            int nblue = (int)Math.Round((((double)blue) / 255.0) * 31);

            return (nred << 11) + (ngreen << 5) + nblue;
        }

        /// <summary>
        /// The numbering starts at 0 for Sunday, as System.DayOfWeek does. Any other number gives
        /// an empty string.
        /// </summary>
        public static string GetWeekStr(int week)
        {
            switch (week)
            {
                case 0:
                    return "SUN";
                case 1:
                    return "MON";
                case 2:
                    return "TUE";
                case 3:
                    return "WED";
                case 4:
                    return "THU";
                case 5:
                    return "FRI";
                case 6:
                    return "SAT";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Input that is empty, has an odd length or holds a non-hex character gives an empty
        /// array. For example, "0A1F" gives { 0x0A, 0x1F }.
        /// </summary>
        public static byte[] HexStringToByteArray(string hexString)
        {
            if(IsHexStringValid(hexString) == false)
            {
                return new byte[] { };
            }   

            return Enumerable.Range(0, hexString.Length / 2)
                .Select(x => Convert.ToByte(hexString.Substring(x * 2, 2), 16))
                .ToArray();
        }

        private static bool IsHexStringValid(string hexString)
        {
            Regex regex = new Regex("^[A-Fa-f\\d]+$");
            return regex.Match(hexString).Success && hexString.Length % 2 == 0;
        }

        /// <summary>
        /// X4 sets only a minimum width, so "255" gives "0X00FF" and "-1" gives "0XFFFFFFFF". Empty
        /// or non-integer text gives "".
        /// </summary>
        public static string DecimalStringTo0XX4(string value)
        {
            int num;
            if (string.IsNullOrEmpty(value) || !int.TryParse(value, out num))
            {
                return "";
            }
            else
            {
                return string.Format("0X{0:X4}", num);
            }
        }

        public static string GetExeDirPath()
        {
            // Uses the file location of the assembly that holds this code.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
