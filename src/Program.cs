/*
 * Updates an installed program from an archive. It acts only when started with a first argument of
 * the form "lr|<install dir>|<program to start>". It kills processes whose names are in a fixed
 * list, then uses the bundled rar tool to extract update.rar from the install directory into a
 * staging folder that is recreated on each run. The staged tree is then copied over the install
 * directory, and the copy failures and the staged product version are saved as a record. If the
 * staging folder can't be made, the archive is extracted straight into the install directory.
 * After either path the archive is deleted and the target program is started.
 */
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System;
using System.IO.Compression;
using TelroLin.UpdateRecord;

namespace TelroLin
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                ErrorLog.AddLog("解压升级文件1:" + (args != null && args.Length > 0 ? args[0] : string.Empty));
                Console.WriteLine("启动升级程序成功");
                // Any other argument is only logged, and the run then ends without changes.
                if (args != null && args.Length>0 && args[0].StartsWith("lr|"))
                {
                    var tag = args[0].Split('|');
                    // The split must give exactly three parts. For "lr|D:\App|D:\App\main.exe",
                    // tag[1] is the install directory "D:\App" and tag[2] is "D:\App\main.exe". A
                    // fourth field makes the length differ from 3, and nothing is done.
                    if (tag.Length == 3)
                    {
                        string[] names = new string[] { "忠仕智能云客", "HistoryRecord", "LRAnalysis", "LRArchive", "LRBDAppClient", "LRBizWeChat", "LRDouYinClient", "LRFastClient", "LRFormSystemClient", "LRRobotClient", "LRServiceCenterClient", "LRSystemConfig", "LRTikTokClient", "LRTinyProgramClient", "LRWechatKFClient","LRWeiBoManage"};
                        var processes = Process.GetProcesses();
                        foreach (var process in processes)
                        {
                            // ProcessName carries no ".exe" suffix, and the match is an exact,
                            // case-sensitive comparison against the list. Matched processes are
                            // killed so that their files can be overwritten by the extraction and
                            // the copy.
                            if (names.Contains(process.ProcessName))
                            {
                                Console.WriteLine("关闭进程：" + process.ProcessName);
                                process.Kill();
                            }
                        }
                        string rarFilePath = tag[1] + @"\update.rar";
                        ErrorLog.AddLog("解压升级文件2:" + rarFilePath);

                        // The process is created outside the branches because both branches
                        // configure and start it.
                        Process exep = new Process();
                        //如果能创建更新包解压缩目录，才将更新包解压缩到其下
                        string updateBackupcopyPath = GetUpdateBackupcopyPath();
                        // An empty string is what GetUpdateBackupcopyPath returns when it could
                        // not prepare the folder.
                        if (!String.IsNullOrEmpty(updateBackupcopyPath))
                        {
                            ErrorLog.AddLog("解压升级文件2：创建更新包解压缩目录成功，开始解压缩");

                            exep.StartInfo.FileName = tag[1] + @"\tools\rar.exe";
                            // "x -o+" extracts with full paths and overwrites existing files. The
                            // trailing separator makes rar treat the destination as a directory.
                            exep.StartInfo.Arguments = string.Format("x -o+ \"{0}\" \"{1}{2}\"", rarFilePath, updateBackupcopyPath, Path.DirectorySeparatorChar);
                            exep.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            exep.Start();
                            // Waiting here ensures the staged files are complete before the
                            // version is read and the files are copied.
                            exep.WaitForExit();

                            var record = new Record()
                            {
                                update_time = DateTime.Now
                            };
                            // The version is read from the staged executable. If the file or its
                            // ProductVersion is missing, the version stays null.
                            if (File.Exists(updateBackupcopyPath + "\\忠仕智能云客.exe"))
                            {
                                var fv = FileVersionInfo.GetVersionInfo(updateBackupcopyPath + "\\忠仕智能云客.exe");
                                if (fv != null  && !String.IsNullOrWhiteSpace(fv.ProductVersion))
                                {
                                    record.version = fv.ProductVersion;
                                }
                            }
                            // Copy failures are appended to record.failed instead of aborting, so
                            // the update continues file by file.
                            DirectoryTransfer(updateBackupcopyPath, tag[1], record); //更新程序
                            record.Save();
                        }
                        else
                        {
                            // In this fallback no Record is built or saved.
                            ErrorLog.AddLog("解压升级文件2：无法创建更新包解压缩目录，直接将更新文件解压缩到商务通安装目录");


                            
                            exep.StartInfo.FileName = tag[1] + @"\tools\rar.exe";
                            exep.StartInfo.Arguments = string.Format("x -o+ \"{0}\" \"{1}{2}\"", rarFilePath, tag[1], Path.DirectorySeparatorChar);
                            exep.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            exep.Start();
                            exep.WaitForExit();
                        }

                       
                        // This runs after either branch. If the delete throws, control jumps to
                        // the catch below, and the target program is not started.
                        File.Delete(rarFilePath);
                        ErrorLog.AddLog("解压升级文件3:" + rarFilePath);
                        Console.WriteLine("解压程序升级包成功");
                        Process program = new Process();
                        // tag[2] is started as given, so it can be a full path to the executable.
                        program.StartInfo.FileName = tag[2];
                        program.Start();
                        exep.WaitForExit();

                        ErrorLog.AddLog("解压升级文件4:" + tag[2]);
                        Console.WriteLine("升级成功，启动主程序");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any uncaught failure ends the run after it is logged.
                ErrorLog.AddErrorLog(ex, "解压升级文件 Error：");
            }
        }

        /// <summary>
        /// 获取更新包解压缩目录
        /// 若原更新包解压缩目录已经存在，则先删除其，然后重新创建
        /// </summary>
        /// <returns></returns>
        private static string GetUpdateBackupcopyPath()
        {
            try
            {
                // The staging folder lives under the local application data folder.
                string updateBackupcopyPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\ZoosLR_update_backupcopy";
                if (!Directory.Exists(updateBackupcopyPath))
                {
                    Directory.CreateDirectory(updateBackupcopyPath);
                }
                else
                {
                    // The recursive delete clears files left from an earlier run so that they are
                    // not copied again. If the delete fails, the catch returns String.Empty, and
                    // Main falls back to extracting directly.
                    Directory.Delete(updateBackupcopyPath, true);
                    Directory.CreateDirectory(updateBackupcopyPath);
                }

                return updateBackupcopyPath;
            }
            catch (Exception ex)
            {
                ErrorLog.AddErrorLog(ex, "GetUpdateBackupcopyPath Error:");
                return String.Empty;
            }
        }

        /// <summary>
        /// Copies oldPath's files into newPath, then recurses into each subdirectory with the same
        /// record, so failures from the whole tree collect in one list. For example,
        /// oldPath\sub\b.dll is copied to newPath\sub\b.dll.
        /// </summary>
        private static void DirectoryTransfer(string oldPath, string newPath, Record record)
        {
            try
            {
                DirectoryInfo oldInfo = new DirectoryInfo(oldPath);
                DirectoryInfo newInfo = new DirectoryInfo(newPath);

                // If the source is missing, the target is left untouched.
                if (!oldInfo.Exists)
                {
                    Console.WriteLine(oldPath + "目录不存在");
                    ErrorLog.AddLog(oldPath + "目录不存在");
                    return;
                }
                // The target is created when missing, so copies into new subdirectories succeed.
                if (!newInfo.Exists)
                {
                    newInfo.Create();
                }

                FileInfo[] fileInfos = oldInfo.GetFiles();
                foreach (FileInfo f in fileInfos)
                {
                    try
                    {
                        // true overwrites the existing file. A locked file throws and is only
                        // recorded.
                        f.CopyTo(newPath + "\\" + f.Name, true);//替换存在文件
                        Console.WriteLine("更新文件" + newPath + "\\" + f.Name);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.AddErrorLog(ex, "解压升级文件2:更新文件" + f.Name + "失败");
                        Console.WriteLine("更新文件" + f.Name + "失败 , Error:" + ex.ToString());
                        record.failed.Add(new FileRecord() {  time = DateTime.Now,name = f.Name, msg = ex.Message});
                    }
                }
                DirectoryInfo[] directoryInfos = oldInfo.GetDirectories();
                foreach (DirectoryInfo d in directoryInfos)
                {
                    // Each subtree is wrapped on its own, so a failure in one does not stop its
                    // siblings.
                    try
                    {
                        DirectoryTransfer(d.FullName, newPath + "\\" + d.Name, record);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.AddErrorLog(ex, "迁移目录" + d.FullName + "失败");
                        Console.WriteLine("迁移目录" + d.FullName + "失败 , Error:" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures of Create, GetFiles or GetDirectories at this level.
                ErrorLog.AddErrorLog(ex, "DirectoryTransfer Error:");
                Console.WriteLine("更新目录遇到异常：" + ex.Message);
            }
          
        }
    }
}
