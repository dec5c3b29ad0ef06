/*
 * Guards file operations against paths inside OneDrive-synced folders and against cloud
 * placeholder items, throwing IOException before anything is touched. Roots collects sync folder
 * paths from environment variables and per-account registry values once and caches them, and
 * IsManaged tests a path against those roots through UnderRoot. RequireMove combines the
 * running-sync check, availability of the source and of every entry in a directory tree, and
 * availability of the nearest existing destination folder. RequireLocal refuses managed paths
 * outright. TestRoots and SyncRunningOverride let tests replace the cached roots and the process
 * check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Norvetra
{
    public static class CloudBoundary
    {
        /// <summary>
        /// When set, this replaces the process lookup, so tests decide whether sync counts as
        /// running.
        /// </summary>
        internal static Func<bool> SyncRunningOverride;
        /// <summary>
        /// Null means not yet computed; it is filled on the first Roots call and kept until
        /// TestRoots replaces it.
        /// </summary>
        static string[] cachedRoots;
        public static bool SyncRunning()
        {
            if(SyncRunningOverride!=null) return SyncRunningOverride();
            var processes=Process.GetProcessesByName("OneDrive");
            // The Process objects are disposed in finally even though only their count is read.
            try{return processes.Length>0;}finally{foreach(var p in processes)p.Dispose();}
        }
        public static void RequireMove(string source,string destination,bool directory)
        {
            // The process check runs only when either endpoint is managed, so moves between purely
            // local folders never query processes.
            if((IsManaged(source)||IsManaged(destination)) && SyncRunning()) throw new IOException("OneDrive同步仍在运行，暂不移动同步路径。请先退出同步程序后重试；原文件保留。");
            RequireAvailable(source);
            if(directory)
            {
                if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0) throw new IOException("这是链接或云盘占位文件夹，未移动。请使用已本地化的独立文件夹。");
                var stack=new Stack<string>(); stack.Push(source);
                // Iterative depth-first walk with an explicit stack: every entry is checked before
                // anything moves, and one reparse point anywhere in the tree aborts the whole
                // move.
                while(stack.Count>0) foreach(var item in Directory.EnumerateFileSystemEntries(stack.Pop()))
                {
                    RequireAvailable(item); var attributes=File.GetAttributes(item);
                    if((attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("文件夹包含链接或云端占位项，请先核对并本地化；未移动此文件夹。");
                    if((attributes&FileAttributes.Directory)!=0) stack.Push(item);
                }
            }
            // The destination may not exist yet, so the loop walks up its parents to the nearest
            // existing folder; for D:\a\b\new.txt with only D:\a present, D:\a is checked. If no
            // ancestor exists, no check is made.
            var target=Directory.Exists(destination)?destination:Path.GetDirectoryName(destination);
            while(!string.IsNullOrEmpty(target)&&!Directory.Exists(target)) target=Path.GetDirectoryName(target);
            if(!string.IsNullOrEmpty(target)) RequireAvailable(target);
        }
        /// <summary>
        /// Passing null clears the cache, so the next Roots call rereads the environment and the
        /// registry.
        /// </summary>
        internal static void TestRoots(string[] roots){cachedRoots=roots;}
        static string[] Roots()
        {
            if(cachedRoots!=null)return cachedRoots;
            var paths=new List<string>();
            foreach(var name in new[]{"OneDrive","OneDriveConsumer","OneDriveCommercial"})
            {
                var value=Environment.GetEnvironmentVariable(name);
                if(!string.IsNullOrWhiteSpace(value))paths.Add(value);
            }
            // Each subkey under Accounts is one account whose UserFolder value is its sync root;
            // lacking permission to read the registry is ignored, leaving only the environment
            // roots.
            try
            {
                using(var accounts=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts"))
                if(accounts!=null)foreach(var accountName in accounts.GetSubKeyNames())
                using(var account=accounts.OpenSubKey(accountName))
                {
                    var value=account==null?null:account.GetValue("UserFolder") as string;
                    if(!string.IsNullOrWhiteSpace(value))paths.Add(value);
                }
            }
            catch(System.Security.SecurityException){}
            // Duplicates between the environment variables and the registry collapse
            // case-insensitively, and the result is cached even when empty.
            return cachedRoots=paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        public static bool UnderRoot(string path,string root)
        {
            try
            {
                // Trimming trailing separators makes C:\Cloud\ and C:\Cloud compare equal, and
                // appending the separator to the root stops C:\CloudOther from matching C:\Cloud.
                // If either path cannot be resolved, the item is reported as under the root.
                var item=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                var managed=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(item,managed,StringComparison.OrdinalIgnoreCase) || item.StartsWith(managed+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
            }
            catch{return true;}
        }
        public static bool IsManaged(string path)
        {
            // A blank path is never managed.
            return !string.IsNullOrWhiteSpace(path)&&Roots().Any(r=>UnderRoot(path,r));
        }
        public static void RequireAvailable(params string[] paths)
        {
            foreach (var path in paths)
            {
                if (!File.Exists(path) && !Directory.Exists(path)) throw new FileNotFoundException("文件已不存在", path);
                var attributes = (int)File.GetAttributes(path);
                // The Offline flag and two further attribute bits mark items whose content is not
                // local. Any of them blocks the operation using only attributes, without opening
                // the file's content.
                if ((attributes & ((int)FileAttributes.Offline | 0x40000 | 0x400000))!=0)
                    throw new IOException("此项为云端占位资料，请先自行下载到本地；由我没有触发下载。");
            }
        }
        public static void RequireLocal(params string[] paths)
        {
            foreach(var path in paths)
            {
                if(IsManaged(path))throw new IOException("此路径由OneDrive管理，由我已停止读取、收纳或移动。请先通过系统核对并选择非同步目录。文件未改动。");
                // Unlike RequireAvailable, a missing path passes here, so destinations that do not
                // exist yet can still be checked.
                if(File.Exists(path)||Directory.Exists(path))
                {
                    var attributes=(int)File.GetAttributes(path);
                    if((attributes&((int)FileAttributes.Offline|0x40000|0x400000))!=0)
                        throw new IOException("此文件可能为云端占位文件，由我不触发下载或移动。");
                }
            }
        }
    }
}
