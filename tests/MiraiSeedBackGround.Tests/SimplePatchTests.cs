/*
 * Checks the built SimplePatch executable without starting WPF. It reads the StartupUri from
 * App.xaml, turns it into the expected BAML resource name, and looks that name up in the exe's
 * g.resources, loaded reflection-only.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace MiraiSeedBackGround.Tests
{
    /// <summary>
    /// SimplePatch(WPF)はここでは起動できないため、ビルドされた exe のリソースに
    /// App.xaml の StartupUri が指す BAML があることを確かめる。
    /// </summary>
    public class SimplePatchTests
    {
        [Fact]
        public void Build_HoldsTheBamlThatAppStartupUriNames()
        {
            // tests/MiraiSeedBackGround.Tests/bin/<構成>/net48/ から見たソリューションのフォルダ
            DirectoryInfo bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // bin is the net48 folder. Its parent names the build configuration, and five parents
            // up is the solution folder, so SimplePatch is looked up under the same configuration.
            string configuration = bin.Parent.Name;
            string root = bin.Parent.Parent.Parent.Parent.Parent.FullName;

            string startupUri = XDocument.Load(Path.Combine(root, "SimplePatch", "src", "App.xaml")).Root.Attribute("StartupUri").Value;
            // The XAML extension becomes .baml and the name is lowercased to match the keys stored
            // in g.resources.
            string baml = Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant();

            // Reflection-only loading allows the manifest resources to be read without running any
            // code from the exe.
            Assembly exe = Assembly.ReflectionOnlyLoadFrom(Path.Combine(root, "SimplePatch", "bin", configuration, "net48", "SimplePatch.exe"));
            using (Stream stream = exe.GetManifestResourceStream("SimplePatch.g.resources"))
            using (ResourceReader reader = new ResourceReader(stream))
            {
                Assert.Contains(baml, reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key));
            }
        }
    }
}
