/*
 * Packs a theme folder into a single archive, or unpacks such an archive back into a folder,
 * depending on whether the given path is a folder or a file. PackInfo works out every path from
 * that one input, extracts an archive into a sibling "~" folder, and reads the version and title
 * from description.xml. Main reports a missing or bad description and otherwise calls zipThemePack
 * for a folder or zipThemeUnPack for an archive. Both stage work in the "~" folder, treat preview,
 * unlock and wallpaper as plain folders and every other part as a nested zip, and delete the
 * staging folder at the end. Cmd wraps the file operations and the 7z calls.
 */
using System;
using System.IO;
using System.Xml; 

namespace Theme_PathTool
{
    /// <summary>
    /// The constructor sets every field from one input path; which fields get set depends on
    /// whether that path is a folder or a file.
    /// </summary>
    class PackInfo
    {
        /// <summary>
        /// Taken from the first &lt;title&gt; element and left null when no description file was
        /// read; it names the packed output file.
        /// </summary>
        public string themeName;
        /// <summary>
        /// -1 means no description file was read. -2 means the version's leading part was empty
        /// or not a number.
        /// </summary>
        public int emuiVersion = -1;
        /// <summary>
        /// For a folder this is its last path segment; for a file it is the name without extension,
        /// so "D:\t\MT_1.hwt" gives "MT_1".
        /// </summary>
        public string packOriginalName;
        //包类型 0：文件夹 1：压缩
        public int packType = -1;
        /// <summary>
        /// For an archive this points into the staging folder, so it only exists once extraction
        /// has run.
        /// </summary>
        public string packDescrXMLPath;

        //压缩包类型时： 
        public string packTmpFolder;

        //文件夹类型 爆款压制：
        public string packOrigDir;

        //文件夹类型 爆款解压：
        public string packDesDir;

        //保存路径
        public string rootDir;

        /// <summary>
        /// If the path is neither an existing folder nor a file, no branch runs, so packType and
        /// emuiVersion stay -1 and Main takes its -1 error case.
        /// </summary>
        public PackInfo(string path)
        {
            if (Directory.Exists(path))
            {
                //是文件夹
                rootDir = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
                packOriginalName = path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
               
                //G:\emuc\emu7.0\theme_185\MT_185MI1\description.xml
                packDescrXMLPath = path + Path.DirectorySeparatorChar + "description.xml";
                // Sibling staging folder, e.g. "D:\t\MT_1~" for "D:\t\MT_1"; zipThemePack rebuilds
                // it before use.
                packTmpFolder = rootDir + Path.DirectorySeparatorChar + packOriginalName + "~";
                packType = 0;

                packOrigDir = rootDir + Path.DirectorySeparatorChar + packOriginalName;
                // The description is read straight from the folder; no extraction is needed here.
                checkXML(packDescrXMLPath);

            }
            if (File.Exists(path))
            {
                //是压缩文件
                rootDir = Path.GetDirectoryName(path);
                packOriginalName = Path.GetFileNameWithoutExtension(path);
                packTmpFolder = rootDir + Path.DirectorySeparatorChar + packOriginalName + "~";
                packDescrXMLPath = packTmpFolder + Path.DirectorySeparatorChar + "description.xml";

                packType = 1;

                // Clearing old staging output first matters because extraction overwrites but
                // never removes files, and zipThemeUnPack treats every leftover top-level file as
                // a part.
                if (Directory.Exists(packTmpFolder))
                {
                    Cmd.del(packTmpFolder);
                }
                //调用7z解压到临时目录
                Cmd.unZipLock(path , packTmpFolder); 

                // Runs only after extraction, since the description path points into the staging
                // folder.
                checkXML(packDescrXMLPath);
                // Unpacked output goes beside the archive under its base name, e.g.
                // "D:\t\MT_1.hwt" unpacks to "D:\t\MT_1".
                packDesDir = rootDir + Path.DirectorySeparatorChar + packOriginalName;
            }
        }

        /// <summary>
        /// A missing file returns silently, leaving emuiVersion at -1 and themeName null; only the
        /// first &lt;version&gt; and first &lt;title&gt; anywhere under the root are read.
        /// </summary>
        public void checkXML(string packDescrPath)
        {
            if (File.Exists(packDescrPath))
            {

            XmlDocument doc = new XmlDocument();
            doc.Load(packDescrPath);
            XmlElement root = doc.DocumentElement;
            XmlNodeList versionNodes = root.GetElementsByTagName("version");
            XmlNodeList titleNodes = root.GetElementsByTagName("title");
  

            // Only the part before the first dot counts. "7.1" gives 7, and ".5" gives an empty
            // part, marked as -2, as is a non-numeric part such as "V7".
            string[] arr = versionNodes[0].InnerXml.Split('.');
            // TryParse writes straight into the field and stores 0 on failure, which the -2 then
            // overwrites.
            if (arr[0].Length == 0 || !int.TryParse(arr[0], out emuiVersion))//版本号整理
                emuiVersion = -2;

            // InnerXml keeps markup and entities as written, so "A&amp;B" stays "A&amp;B" in the
            // output file name.
            themeName = titleNodes[0].InnerXml;
            }
        }

        /// <summary>
        /// Builds the same name zipThemePack writes inline, e.g. "Blue" and 7 give "Blue_7.0";
        /// returns an empty string when no description or title was read.
        /// </summary>
        public string getPackName()
        {
            string tmp = "";
            if ((emuiVersion != -1) && (themeName != null))
            {
                tmp = themeName + "_" + emuiVersion.ToString() + ".0";
            }


            return tmp;

        }
    }

    class Program{

        public static void Main(string[] args){
            string path = "";
            PackInfo packInfo;

            if (args.Length == 0)
            {
                Console.WriteLine("请直接拖主题包到本程序上，就可以解压或拆包。。。");
                Console.WriteLine("PS：可参照OPPO的打包工具的使用方法！");
                Console.WriteLine("PS：本程序调用7z来压缩，使用前请安装7z，并设置好系统变量");
                Console.WriteLine("V1.2版新增功能：修复解压文件名问题");
                Console.WriteLine("V1.1版新增功能：1、添加可拖拉文件到控制台进行操作；；2、打包主题包以description.xml中的title+version为准");
                path = Console.ReadLine();
                // Every double quote is removed, so a pasted path wrapped in quotes still
                // resolves.
                path = path.Replace("\"", "");
            }
            else
            {
                path = args[0];
            }

            packInfo = new PackInfo(path);
            // Description errors are checked before the pack type, so a bad version stops both
            // packing and unpacking.
            switch (packInfo.emuiVersion)
            {
                case -1:
                    Console.WriteLine("Error:" + "不存在" + packInfo.packDescrXMLPath);
                    break;
                case -2:
                    Console.WriteLine("Error:description.xml中的<version>版本号异常");
                    break;
                default:
                    if (packInfo.packType == 0)//是文件夹的话：进行压缩操作
                    {
                        Console.WriteLine("正在打包EMIUI" + packInfo.emuiVersion + ".0主题包...");
                        zipThemePack(packInfo);



                    }
                    else if (packInfo.packType == 1)
                    {
                        Console.WriteLine("正在解压EMIUI" + packInfo.emuiVersion + ".0主题包...");
                        zipThemeUnPack(packInfo);
                    }
                    else
                    {

                        Console.WriteLine("不是压缩包或华为主题文件夹...");
                    }
                    break;
            }
            // Waits for a key so the console window stays open to show the result.
            Console.ReadKey(true);

        }

        /// <summary>
        /// Expects packTmpFolder to already hold the extracted archive, as the PackInfo constructor
        /// leaves it for a file input.
        /// </summary>
        public static void zipThemeUnPack(PackInfo packInfo)
        {
            //根据packInfo里的目录进行操作
            //建文件夹
            Cmd.md(packInfo.packDesDir);
            //描述文件
            Cmd.copy(packInfo.packTmpFolder + Path.DirectorySeparatorChar + "description.xml", packInfo.packDesDir + Path.DirectorySeparatorChar + "description.xml");
            //必须复制的文件夹
            Cmd.copy(packInfo.packTmpFolder + Path.DirectorySeparatorChar + "preview", packInfo.packDesDir + Path.DirectorySeparatorChar + "preview");
            // These folders are copied as-is; a missing one is skipped by copy without error.
            Cmd.copy(packInfo.packTmpFolder + Path.DirectorySeparatorChar + "unlock", packInfo.packDesDir + Path.DirectorySeparatorChar + "unlock");
            Cmd.copy(packInfo.packTmpFolder + Path.DirectorySeparatorChar + "wallpaper", packInfo.packDesDir + Path.DirectorySeparatorChar + "wallpaper");

            DirectoryInfo dirInfo = new DirectoryInfo(packInfo.packTmpFolder);
            // Only top-level files are listed, so the copied folders are not touched by this loop.
            FileInfo[] files = dirInfo.GetFiles("*.*");
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo fileInfo = files[i];
                // The name comparison is case-sensitive and ordinal-by-culture, so only the exact
                // name "description.xml" is kept out of the loop.
                if (String.Compare(fileInfo.Name, "description.xml") != 0)
                {
                    Console.WriteLine("解压:" + fileInfo.Name);
                    // Each part file is given a .zip name and extracted into a folder of its own
                    // name, e.g. "icons" becomes "icons.zip" and unpacks to packDesDir\icons.
                    Cmd.ren(packInfo.packTmpFolder + Path.DirectorySeparatorChar + fileInfo.Name, packInfo.packTmpFolder + Path.DirectorySeparatorChar + fileInfo.Name + ".zip");
                    Cmd.unZip(packInfo.packTmpFolder + Path.DirectorySeparatorChar + fileInfo.Name + ".zip", packInfo.packDesDir + Path.DirectorySeparatorChar + fileInfo.Name);
                }

            }

            //删除过渡文件夹
            Cmd.del(packInfo.packTmpFolder);
            // The staging folder is gone by now; only the output folder and the untouched archive
            // remain.
            Console.WriteLine("解包成功，按任意键返回。。");
        }

        /// <summary>
        /// Builds the package in the staging folder from packOrigDir, then writes the final file
        /// into rootDir.
        /// </summary>
        public static void zipThemePack(PackInfo packInfo)
        {
            //首先建Temp
            if (Directory.Exists(packInfo.packTmpFolder))
                Cmd.del(packInfo.packTmpFolder);
            // Recreated empty so parts from an earlier run cannot leak into this package.
            Cmd.md(packInfo.packTmpFolder);
            //描述文件
            Cmd.copy(packInfo.packOrigDir + Path.DirectorySeparatorChar + "description.xml", packInfo.packTmpFolder + Path.DirectorySeparatorChar + "description.xml");
            //必须复制的文件夹
            Cmd.copy(packInfo.packOrigDir + Path.DirectorySeparatorChar + "preview", packInfo.packTmpFolder + Path.DirectorySeparatorChar + "preview");
            Cmd.copy(packInfo.packOrigDir + Path.DirectorySeparatorChar + "unlock", packInfo.packTmpFolder + Path.DirectorySeparatorChar + "unlock");
            Cmd.copy(packInfo.packOrigDir + Path.DirectorySeparatorChar + "wallpaper", packInfo.packTmpFolder + Path.DirectorySeparatorChar + "wallpaper");
            //压缩目录
            DirectoryInfo dirInfo = new DirectoryInfo(packInfo.packOrigDir);
            //以下代码获取文件夹的名称 
            DirectoryInfo[] subDir = dirInfo.GetDirectories();
            // Only subfolders become parts; top-level files other than description.xml are not
            // packed.
            for (int i = 0; i < subDir.Length; i++)
            {
                DirectoryInfo subDirInfo = subDir[i];
                if (String.Compare(subDirInfo.Name, "preview") != 0 &&
                     String.Compare(subDirInfo.Name, "unlock") != 0 &&
                     String.Compare(subDirInfo.Name, "wallpaper") != 0)
                {
                    Console.WriteLine("压缩:" + subDirInfo.Name);
                    // Each part folder's contents, not the folder itself, are zipped because of
                    // separator + "*". The archive is then renamed to the bare folder name, so "icons"
                    // becomes a file "icons" inside the package.
                    Cmd.zip(packInfo.packOrigDir + Path.DirectorySeparatorChar + subDirInfo.Name + Path.DirectorySeparatorChar + "*", packInfo.packTmpFolder + Path.DirectorySeparatorChar + subDirInfo.Name + ".zip");
                    Cmd.ren(packInfo.packTmpFolder + Path.DirectorySeparatorChar + subDirInfo.Name + ".zip", packInfo.packTmpFolder + Path.DirectorySeparatorChar + subDirInfo.Name);
                }
            }
            //压缩Temp
            Cmd.zip(packInfo.packTmpFolder + Path.DirectorySeparatorChar + "*", packInfo.rootDir + Path.DirectorySeparatorChar + packInfo.themeName + ".zip");
            // The zip is renamed to the theme name plus version, e.g. title "Blue" and version 7
            // give "rootDir\Blue_7.0.hwt"; ren removes any older file of that name first.
            Cmd.ren(packInfo.rootDir + Path.DirectorySeparatorChar + packInfo.themeName + ".zip", packInfo.rootDir + Path.DirectorySeparatorChar + packInfo.themeName + "_" + packInfo.emuiVersion + ".0.hwt");

            //删除Temp
            Cmd.del(packInfo.packTmpFolder);
            Console.WriteLine("爆款主题已经生成，请按任意键返回。。"); 
        }
    }

    /// <summary>
    /// Static helpers for file moves and copies, and for starting 7z or cmd.exe.
    /// </summary>
    class Cmd
    {
        /// <summary>
        /// Fixed absolute path; RunCmd does not look cmd.exe up through PATH.
        /// </summary>
        static string CmdPath = @"C:\Windows\System32\cmd.exe";

        /// <summary>
        /// 执行cmd命令
        /// 多命令请使用批处理命令连接符：
        /// <![CDATA[
        /// &:同时执行两个命令
        /// |:将上一个命令的输出,作为下一个命令的输入
        /// &&：当&&前的命令成功时,才执行&&后的命令
        /// ||：当||前的命令失败时,才执行||后的命令]]>
        /// </summary>
        /// <param name="cmd">执行的命令</param>
        public static void RunCmd(string cmd)
        {
            // "&exit" makes the shell quit after the command so ReadToEnd can return; a trailing
            // '&' is trimmed first so "dir &" becomes "dir&exit" rather than "dir&&exit", which
            // would exit only on success.
            cmd = cmd.Trim().TrimEnd('&') + "&exit";

            using (System.Diagnostics.Process p = new System.Diagnostics.Process())
            {
                p.StartInfo.FileName = CmdPath;
                p.StartInfo.UseShellExecute = false;        //是否使用操作系统shell启动
                p.StartInfo.RedirectStandardInput = true;   //接受来自调用程序的输入信息
                p.StartInfo.RedirectStandardOutput = true;  //由调用程序获取输出信息
                p.StartInfo.RedirectStandardError = true;   //重定向标准错误输出
                p.StartInfo.CreateNoWindow = true;          //不显示程序窗口
                p.Start();//启动程序

                //向cmd窗口写入命令
                p.StandardInput.WriteLine(cmd);
                p.StandardInput.AutoFlush = true;

                //获取cmd窗口的输出信息
                string output = p.StandardOutput.ReadToEnd();
                //等待程序执行完退出进程
                p.WaitForExit();
                p.Close();
            }
        }

        //直接启动7z，参数不经过cmd解析
        private static void Run7z(string arguments)
        {
            // Arguments go straight to 7z, so the quotes built by zip and unZip are parsed by 7z,
            // not by a shell.
            using (System.Diagnostics.Process p = new System.Diagnostics.Process())
            {
                p.StartInfo.FileName = "7z";
                p.StartInfo.Arguments = arguments;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                try
                {
                    // 7z is found through the PATH. If it cannot be started, an error is printed
                    // and the call returns, so nothing is extracted or written and later steps
                    // see missing files.
                    p.Start();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    //未安装7z或未设置系统变量
                    Console.WriteLine("Error:未安装7z或未设置系统变量");
                    return;
                }
                // Waiting keeps calls in order, so later steps see finished files; the exit code
                // is not read.
                p.WaitForExit();
            }
        }

        void check7z()
        {

        }

        //重命名
        public static void ren(string source, string target)
        {
            //如果要修改名字的文件已经存在，删除
            if (File.Exists(target))
                File.Delete(target);

            // Deleting the target first lets File.Move succeed when that name already exists; it
            // handles files only, not folders.
            File.Move(source, target);
        }

        //解压
        public static void unZip(string source, string target)
        {
            // -aoa overwrites files left by an earlier unpack instead of asking on the console.
            string cmd = "x -aoa \"" + source + "\" -o\"" + target + "\"";
            Run7z(cmd);
        }

        //压缩
        public static void zip(string source, string target)
        {
            // -tzip forces zip format whatever the target extension, and source may end in "*" to
            // add a folder's contents rather than the folder.
            string cmd = "a -tzip \"" + target + "\" \"" + source + "\"";
            Run7z(cmd);
        }

        //压缩特殊处理，防止压缩包被锁定
        public static void unZipLock(string source, string target)
        {
            // The archive is renamed to a .zip name, extracted, then renamed back, so the input
            // file ends with its own name again.
            string zipPath;

            if (File.Exists(source))
            {
                // Only ".hwt" and ".HWT" match exactly; "a.Hwt" takes the other branch and becomes
                // "a.Hwt.zip" for the extraction.
                if ((string.Compare(Path.GetExtension(source), ".hwt") == 0 || string.Compare(Path.GetExtension(source), ".HWT") == 0))
                {
                    //改名为zip解压后再改回来
                    zipPath = source.Replace(".hwt", ".zip");
                    zipPath = zipPath.Replace(".HWT", ".zip");
                    ren(source, zipPath);
                    unZip(zipPath, target);
                    ren(zipPath, source);
                }
                else
                {
                    // Any other extension keeps its name and gains ".zip", e.g. "MT.zip" becomes
                    // "MT.zip.zip" while being extracted.
                    zipPath = source + ".zip";
                    ren(source, zipPath);
                    unZip(zipPath, target);
                    ren(zipPath, source);
                }
            }
        }

        /// <summary>
        /// Does nothing when the folder exists; CreateDirectory also creates any missing parent
        /// folders.
        /// </summary>
        public static void md(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Deletes a folder with everything in it, or a single file; a missing path is ignored.
        /// </summary>
        public static void del(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Recursive copy that overwrites existing files and returns quietly when the source folder
        /// is missing.
        /// </summary>
        public static void CopyDir(string fromDir, string toDir)
        {
            if (!Directory.Exists(fromDir))
                return;

            if (!Directory.Exists(toDir))
            {
                Directory.CreateDirectory(toDir);
            }

            string[] files = Directory.GetFiles(fromDir);
            foreach (string fromFileName in files)
            {
                string fileName = Path.GetFileName(fromFileName);
                string toFileName = Path.Combine(toDir, fileName);
                File.Copy(fromFileName, toFileName, true);
            }

            string[] fromDirs = Directory.GetDirectories(fromDir);
            foreach (string fromDirName in fromDirs)
            {
                string dirName = Path.GetFileName(fromDirName);
                string toDirName = Path.Combine(toDir, dirName);
                CopyDir(fromDirName, toDirName);
            }
        }

        /// <summary>
        /// Picks a file copy or a recursive folder copy by what exists at source; a missing source
        /// does nothing.
        /// </summary>
        public static void copy(string source, string target)
        {
            if (File.Exists(source))
            {
                File.Copy(source, target, true);
            }
            else if (Directory.Exists(source))
            {
                //递归复制文件夹
                CopyDir(source, target);
            }

        }
    }
}
