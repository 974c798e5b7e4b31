/*
 * Tests that build .vcx zip archives in a temporary folder, open them with VCX, and check the
 * resulting package tree, the rule lookup a loader walk performs, and the error messages for
 * broken archives. MakeVcx writes each archive from name/content pairs, Text decodes a file's
 * bytes as UTF-8, and RootVdb is the shared root content.vdb. xUnit creates a new instance per
 * test, so the constructor and Dispose give every test its own empty folder and remove it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using FileHandler;
using Xunit;

namespace SUT.Tests
{
    public class VcxTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every instance gets a distinct
        /// folder name.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "vcx-" + Guid.NewGuid().ToString("N"));

        public VcxTests()
        {
            // MakeVcx calls File.Create inside this folder, which fails unless the folder already
            // exists.
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            // Recursive, so every archive a test wrote is removed along with the folder.
            Directory.Delete(m_dir, true);
        }

        /// <summary>Writes a zip archive of (name, content) pairs, as any zip tool would.</summary>
        private string MakeVcx(params string[] nameThenContent)
        {
            // A fresh random name lets one test write several archives without collisions.
            string path = Path.Combine(m_dir, Guid.NewGuid().ToString("N") + ".vcx");
            // The archive must be disposed before the path is returned, because only then is the
            // zip fully written for VCX to read.
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // Arguments are taken in pairs: even index is the entry name, odd index its
                // content, so the count must be even. Slashes in a name, as in
                // "2_App/x/deep/d.bin", put the entry in folders.
                for (int i = 0; i < nameThenContent.Length; i += 2)
                {
                    // Disposing the writer closes the entry stream, which must happen before the
                    // next CreateEntry in Create mode. StreamWriter writes UTF-8 without a byte
                    // order mark, so Text returns exactly the string written.
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(nameThenContent[i]).Open()))
                    {
                        w.Write(nameThenContent[i + 1]);
                    }
                }
            }
            return path;
        }

        private static string Text(VCXFile file)
        {
            // A file with no bytes yields "", which the mkdir entry relies on.
            return Encoding.UTF8.GetString(file.Content);
        }

        /// <summary>
        /// One root package with two loaders, a sendfile and a mkdir file, and rules at every
        /// place: loader, the package itself, at a file, after the files, before, at and after the
        /// child packages.
        /// </summary>
        private const string RootVdb =
            "<Package Name='Drive' SyntaxVer='2' Protocol='Mboot' Route='x.1.2' ResetCommand='HMI'>" +
            "<Loader Code='L1' File='boot/l1.hex' Path='flash:boot' Address='0x00001000' Key='k1'/>" +
            "<Loader File='l2.hex' Address='0x2000'/>" +
            "<File Name='a.bin' PathOnDrive='flash:/a.bin' Action='sendfile' PreHook='eraseflash(30)' PostHook='reset' Key='2' Attrib='1'/>" +
            "<File PathOnDrive='flash:/data' Action='mkdir'/>" +
            "<Rule Place='loader' Symbol='loader1'/>" +
            "<Rule Place='loader' Symbol='loader2'/>" +
            "<Rule Number='7' Symbol='package' Value='v' Min='1' Max='n/a' Inverse='true' Optional='true' Action='-2' Message='m #RESULT#'/>" +
            "<Rule File='1' Symbol='file1'/>" +
            "<Rule Place='at' File='2' Symbol='file2'/>" +
            "<Rule Place='after' File='2' Symbol='afterfiles'/>" +
            "<Rule Place='before' Package='1' Symbol='beforechildren'/>" +
            "<Rule Package='2' Symbol='child2'/>" +
            "<Rule Place='after' Package='2' Symbol='afterchildren'/>" +
            "</Package>";

        [Fact]
        public void A_zipped_vcx_opens_with_its_package_tree_files_loaders_logic_and_ui_flags()
        {
            // The child folders are written 2_App before 1_boot. The assertions below show that
            // children follow the number prefixes, not archive order. Folder x has no content.vdb
            // of its own.
            string path = MakeVcx(
                "content.vdb", RootVdb,
                "a.bin", "AAA",
                "boot/l1.hex", "L1",
                "l2.hex", "L2",
                "MbootLogic.dll", "DLL",
                "ScriptCommandDefinitions.xml", "<Commands/>",
                "2_App/content.vdb", "<Package Name='App' UIChecked='false' UIOption='1'/>",
                "2_App/x/deep/content.vdb", "<Package Name='Deep'><File Name='d.bin' PathOnDrive='/d'/></Package>",
                "2_App/x/deep/d.bin", "D",
                "1_boot/content.vdb", "<Package Name='Boot' Protocol='HMI' UIEnabled='false' UIHidden='true' Radio='true' RadioDefault='true' RadioGroupNumber='3'><File Name='b.bin'/></Package>",
                "1_boot/b.bin", "B");

            // as SUTDomainMain.LoadVCX
            VCX vcx = new VCX(path);
            VCXPackage root = vcx.RootFolder;
            Assert.Equal("2", root.ContentFile.SyntaxVer);
            Assert.Equal("DLL", Text(vcx.MbootLogicDLL));
            Assert.Equal("<Commands/>", Text(vcx.ScriptCommandsXML));

            ContentVDB c = root.ContentFile;
            Assert.Equal("Drive", c.PackageName);
            Assert.Equal(ContentVDB.Protocol.Mboot, c.UsedProtocol);
            Assert.Equal("x.1.2", c.Route);
            Assert.Equal("HMI", c.ResetCommand);
            // The second loader has no Code, and the expected value "l2.hex" shows File is used in
            // its place.
            Assert.Equal(new[] { "L1", "l2.hex" }, c.LoaderCode);
            // "boot/l1.hex" is resolved from the root of the archive.
            Assert.Equal(new[] { "L1", "L2" }, root.LoaderFile.ConvertAll(Text));
            Assert.Equal("flash:boot", ContentVDB.GetStringFromList(c.LoaderPath, 0));
            Assert.Equal("0x2000", ContentVDB.GetStringFromList(c.LoaderAddress, 1));
            Assert.Equal("k1", ContentVDB.GetStringFromList(c.LoaderKey, 0));
            // The second loader has no Key; the expected value is "" rather than an exception.
            Assert.Equal("", ContentVDB.GetStringFromList(c.LoaderKey, 1));
            Assert.True(root.HasFiles);
            Assert.Null(root.Parent);
            // The root package's Path is the empty string, while child paths are folder paths
            // inside the archive.
            Assert.Equal("", root.Path);

            // Children: the child packages by folder name, then the files in content.vdb order
            Assert.Equal(4, root.Children.Count);
            VCXPackage boot = (VCXPackage)root.Children[0];
            VCXPackage app = (VCXPackage)root.Children[1];
            VCXFile a = (VCXFile)root.Children[2];
            VCXFile mkdir = (VCXFile)root.Children[3];
            Assert.Equal("AAA", Text(a));
            Assert.Equal(new[] { "flash:/a.bin", "sendfile", "eraseflash(30)", "reset", "2", "1" },
                new[] { a.PathOnDrive, a.Action, a.PreHook, a.PostHook, a.Key, a.Attrib });
            // Attributes missing from a File element are expected as "".
            Assert.Equal(new[] { "flash:/data", "mkdir", "", "", "", "" },
                new[] { mkdir.PathOnDrive, mkdir.Action, mkdir.PreHook, mkdir.PostHook, mkdir.Key, mkdir.Attrib });
            // The mkdir entry has no Name, so there is no content to read.
            Assert.Empty(mkdir.Content);

            // Boot is child package 1 and not the last; app is package 2 and LastPackage.
            Assert.Equal(new object[] { "1_boot", root, 1, false, ContentVDB.Protocol.HMI, "B" },
                new object[] { boot.Path, boot.Parent, boot.NumberInParent, boot.LastPackage, boot.ContentFile.UsedProtocol, Text((VCXFile)boot.Children[0]) });
            // app has no files of its own; the file of the nested Deep package does not count
            // toward it.
            Assert.Equal(new object[] { "2_App", root, 2, true, false },
                new object[] { app.Path, app.Parent, app.NumberInParent, app.LastPackage, app.HasFiles });
            // An absent Loader element yields an empty list, not null.
            Assert.Empty(app.LoaderFile);

            // a package below a folder that is no package belongs to the nearest package above it
            VCXPackage deep = (VCXPackage)Assert.Single(app.Children);
            // The path keeps the intermediate folder x even though x holds no package.
            Assert.Equal(new object[] { "2_App/x/deep", app, "Deep", "D" },
                new object[] { deep.Path, deep.Parent, deep.ContentFile.PackageName, Text((VCXFile)deep.Children[0]) });

            // UI flags as written, the others at their defaults
            Assert.Equal(new object[] { false, false, true, true, true, true, 3 },
                new object[] { boot.UIOption, boot.UIEnabled, boot.UIChecked, boot.UIHidden, boot.Radio, boot.RadioDefault, boot.RadioGroupNumber });
            // app's UIOption='1' is read as true and UIChecked='false' overrides the default true.
            Assert.Equal(new object[] { true, true, false, false, false, false, 0 },
                new object[] { app.UIOption, app.UIEnabled, app.UIChecked, app.UIHidden, app.Radio, app.RadioDefault, app.RadioGroupNumber });
            Assert.True(app.Include);

            vcx.ReleaseVCX();
            // ReleaseVCX drops the tree, leaving RootFolder null.
            Assert.Null(vcx.RootFolder);
        }

        [Fact]
        public void Each_rule_is_found_at_its_place_by_the_loader_walk()
        {
            // Loader and file entries must exist, because a missing one makes the constructor
            // throw; their content does not matter here.
            VCXPackage root = new VCX(MakeVcx(
                "content.vdb", RootVdb, "a.bin", "", "boot/l1.hex", "", "l2.hex", "",
                "1_boot/content.vdb", "<Package Name='Boot'/>",
                "2_App/content.vdb", "<Package Name='App'/>")).RootFolder;
            ContentVDB c = root.ContentFile;
            List<string> found = new List<string>();
            // Each hit is recorded as "place:symbol", so the final assertion checks both which
            // rules are found and in what order.
            Action<string, List<Rule>> note = (where, rules) => rules.ForEach(r => found.Add(where + ":" + r.Symbol));

            // as FileLoader.LoadPackageToDrive: file counter 0 = the package itself, then one per child
            note("loader", c.GetPreLoaderFileRules());
            int fileCount = 0;
            note("file0", c.GetRules(fileCount, true));
            foreach (VCXFileSystemElement element in root.Children)
            {
                fileCount++;
                // Child packages advance the counter but are not queried here. With children boot,
                // app, a.bin and mkdir, the files fall on counters 3 and 4.
                if (element is VCXFile)
                {
                    note("file" + fileCount, c.GetRules(fileCount, true));
                }
            }
            // The loop leaves fileCount at 4. The rule with Place after and File 2 is expected
            // here.
            note("afterfiles", c.GetRulesAfter(fileCount, true));

            // as SUTDomainMain.LoadPackageToDrive for each child package of the root
            bool first = true;
            foreach (VCXFileSystemElement element in root.Children)
            {
                VCXPackage package = element as VCXPackage;
                if (package != null)
                {
                    if (first)
                    {
                        note("before", c.GetRulesBefore(1, false));
                    }
                    // Package 1 has only a before rule, so "package1" does not appear. The rule
                    // with Package='2' and no Place is found at package 2.
                    note("package" + package.NumberInParent, c.GetRules(package.NumberInParent, false));
                    if (package.LastPackage)
                    {
                        note("after", c.GetRulesAfter(package.NumberInParent, false));
                    }
                }
                first = false;
            }

            Assert.Equal(new[] { "loader:loader1", "loader:loader2", "file0:package", "file3:file1", "file4:file2", "afterfiles:afterfiles",
                "before:beforechildren", "package2:child2", "after:afterchildren" }, found);

            // The Number 7 rule has neither File nor Package and is expected at counter 0. Number
            // and Action are parsed as integers, Min and Max stay strings ("n/a" is accepted), and
            // ResultValue starts as "".
            Rule rule = c.GetRules(0, true)[0];
            Assert.Equal(new object[] { 7, "v", "1", "n/a", true, true, -2, "m #RESULT#", "" },
                new object[] { rule.Number, rule.Value, rule.Min, rule.Max, rule.Inverse, rule.Optional, rule.Action, rule.Message, rule.ResultValue });
        }

        /// <summary>
        /// Each row is an archive layout and a fragment its error message must contain; null means
        /// no file is written at all.
        /// </summary>
        [Theory]
        [InlineData(null, "not found")]
        [InlineData(new[] { "sub/content.vdb", "<Package Name='S'/>" }, "no content.vdb at the archive root")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'>" }, "content.vdb is not well-formed XML")]
        [InlineData(new[] { "content.vdb", "<Root/>" }, "content.vdb: the root element is <Root>, not <Package>")]
        [InlineData(new[] { "content.vdb", "<Package/>" }, "content.vdb: <Package> has no attribute Name")]
        [InlineData(new[] { "content.vdb", "<Package Name='R' Protocol='CAN'/>" }, "content.vdb: Protocol 'CAN' is neither Mboot nor HMI")]
        [InlineData(new[] { "content.vdb", "<Package Name='R' UIHidden='maybe'/>" }, "<Package> attribute UIHidden = 'maybe' is not true or false")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'/>", "s/content.vdb", "<Package Name='S'><File Name='x.bin'/></Package>" },
            "s/content.vdb: file x.bin is not in the package folder")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'><Loader File='l.hex'/></Package>" }, "content.vdb: file l.hex is not in the package folder")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'><Rule Place='after' File='1' Symbol='s'/></Package>" },
            "content.vdb: rule 1 stands at File 1, but the package has 0 files")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'><Rule Package='1' Symbol='s'/></Package>" },
            "content.vdb: rule 1 stands at Package 1, but the package has 0 child packages")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'><Rule Place='first' Symbol='s'/></Package>" }, "rule 1: Place 'first' is not loader, before, at or after")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'><Rule Action='stop' Symbol='s'/></Package>" }, "<Rule> attribute Action = 'stop' is not a whole number")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'><Rule/></Package>" }, "<Rule> has no attribute Symbol")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'><Loader File='l'/><Loader File='l'/><Rule Place='loader' Symbol='s'/></Package>", "l", "" },
            "content.vdb: 1 loader rules for 2 loaders")]
        [InlineData(new[] { "content.vdb", "<Package Name='R'/>", "MbootLogic.dll", "" }, "MbootLogic.dll at the archive root, but no ScriptCommandDefinitions.xml")]
        public void A_missing_or_broken_vcx_throws_naming_the_problem(string[] files, string problem)
        {
            // missing.vcx is only named, never created.
            string path = files == null ? Path.Combine(m_dir, "missing.vcx") : MakeVcx(files);
            Exception e = Assert.ThrowsAny<Exception>(() => new VCX(path));
            Assert.Contains(problem, e.Message);
            // Each message must also name the archive path, not only the problem.
            Assert.Contains(path, e.Message);
        }

        [Fact]
        public void A_file_that_is_no_zip_archive_is_refused()
        {
            string path = Path.Combine(m_dir, "text.vcx");
            File.WriteAllText(path, "<Package Name='R'/>");
            // Unlike the theory above, the exact exception type is required.
            Exception e = Assert.Throws<InvalidDataException>(() => new VCX(path));
            // The content is a valid root package, so the refusal can only come from reading it as
            // a zip archive.
            Assert.Contains(path + " is not a readable zip archive", e.Message);
        }
    }
}
