/*
 * Runs the built tool as a separate process under mono against theme folders written into a
 * per-test temporary directory, then checks both its console output and the files it leaves
 * behind. Each test builds a sample theme with MakeTheme and passes a folder or package path to
 * Run, either as the single argument or on standard input. Results are compared with Tree, which
 * flattens a folder into sorted "path=content" strings, or with Files, which lists a zip's file
 * entries. Run fails the test on any non-zero exit code, so every call must exit cleanly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Theme_PathTool.Tests
{
    // Starts the built Theme_PathTool.exe under mono, as a user would, on theme folders made here.
    public class ThemeToolTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh directory, and
        /// Dispose deletes it recursively.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("theme").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        static string Run(string? arg, string input = "")
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "Theme_PathTool.exe");
            // Redirecting standard input and output requires UseShellExecute to be false.
            var info = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(exe);
            if (arg != null)
                info.ArgumentList.Add(arg);
            // Sets a UTF-8 locale for mono so that non-ASCII text in the output is read back as
            // the expected strings.
            info.Environment["LANG"] = "C.UTF-8";
            using var p = Process.Start(info)!;
            // Input is written and the stream is closed before output is read, so a tool prompting
            // on the console sees end of input rather than waiting.
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            // Output is read to the end before WaitForExit, so the child cannot block on a full
            // output pipe.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        /// <summary>
        /// The version is inserted verbatim into description.xml, so a test can supply a malformed
        /// value such as ".5".
        /// </summary>
        string MakeTheme(string version = "7.1")
        {
            var theme = Path.Combine(dir, "Blue");
            Write(theme, "description.xml", $"<HwTheme><title>Blue</title><version>{version}</version></HwTheme>");
            Write(theme, "preview/p.png", "p");
            Write(theme, "unlock/u.xml", "u");
            Write(theme, "wallpaper/w.jpg", "w");
            Write(theme, "icons/a.png", "a");
            Write(theme, "icons/sub/b.png", "b");
            Write(theme, "com.android.systemui/theme.xml", "s");
            return theme;
        }

        static void Write(string root, string name, string text)
        {
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Replacing backslashes and sorting ordinally keep the comparison independent of path
        /// separators and enumeration order.
        /// </summary>
        static string[] Tree(string root) =>
            Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/') + "=" + File.ReadAllText(f))
                .OrderBy(s => s, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Entries with an empty Name are directory entries, so only files are listed.
        /// </summary>
        static string[] Files(ZipArchive zip) =>
            zip.Entries.Where(e => e.Name != "").Select(e => e.FullName.Replace('\\', '/')).Order().ToArray();

        [Fact]
        public void PackWritesPackageWithInnerArchives()
        {
            var output = Run(MakeTheme());

            Assert.Contains("爆款主题已经生成", output);
            // The package is written next to the theme folder; with version 7.1 the expected name
            // is Blue_7.0.hwt.
            Assert.Equal(new[] { "Blue", "Blue_7.0.hwt" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());
            using var package = ZipFile.OpenRead(Path.Combine(dir, "Blue_7.0.hwt"));
            Assert.Equal(new[] { "com.android.systemui", "description.xml", "icons", "preview/p.png", "unlock/u.xml", "wallpaper/w.jpg" },
                Files(package));
            // The icons folder is stored as a single entry that is itself a zip, and it is opened
            // in place.
            using var icons = new ZipArchive(package.GetEntry("icons")!.Open());
            Assert.Equal(new[] { "a.png", "sub/b.png" }, Files(icons));
        }

        [Fact]
        public void UnpackRestoresThemeFolder()
        {
            var theme = MakeTheme();
            Run(theme);
            var expected = Tree(theme);
            var package = Path.Combine(dir, "Blue_7.0.hwt");

            var output = Run(package);

            Assert.Contains("解包成功", output);
            Assert.Equal(expected, Tree(Path.Combine(dir, "Blue_7.0")));
            Assert.True(File.Exists(package));
            Assert.Equal(new[] { "Blue", "Blue_7.0", "Blue_7.0.hwt" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());

            // A second pack and unpack after an icon changes checks that the existing Blue_7.0
            // folder ends up with the new content.
            Write(theme, "icons/a.png", "a2");
            Run(theme);
            Run(package);
            Assert.Equal(Tree(theme), Tree(Path.Combine(dir, "Blue_7.0")));
        }

        [Fact]
        public void NoArgumentReadsQuotedPathFromConsole()
        {
            var theme = MakeTheme();

            var output = Run(null, "\"" + theme + "\"\n");

            Assert.Contains("请直接拖主题包到本程序上", output);
            Assert.True(File.Exists(Path.Combine(dir, "Blue_7.0.hwt")));
        }

        [Fact]
        public void OtherExtensionIsUnpackedAndKeepsItsName()
        {
            Run(MakeTheme());
            // A non-folder path with any extension is unpacked into a folder named after the file
            // without its extension, here dir/Blue.
            var package = Path.Combine(dir, "Blue.pkg");
            File.Move(Path.Combine(dir, "Blue_7.0.hwt"), package);

            Run(package);

            Assert.True(File.Exists(package));
            Assert.False(File.Exists(package + ".zip"));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "Blue", "icons", "sub", "b.png")));
        }

        [Theory]
        [InlineData(".5", "Error:description.xml中的<version>版本号异常")]
        [InlineData(null, "Error:不存在")]
        public void CheckedMistakesPrintMessageAndWriteNothing(string? version, string message)
        {
            // A null version means description.xml is deleted, while ".5" keeps the file with a
            // bad version.
            var theme = MakeTheme(version ?? "7.1");
            if (version == null)
                File.Delete(Path.Combine(theme, "description.xml"));
            var before = Tree(dir);

            var output = Run(theme);

            Assert.Contains(message, output);
            // Both the unchanged snapshot and the single entry in dir show that no package or
            // folder was created.
            Assert.Equal(before, Tree(dir));
            Assert.Single(Directory.GetFileSystemEntries(dir));
        }
    }
}
