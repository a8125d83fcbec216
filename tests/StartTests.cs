using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        /// <summary>
        /// WPF opens an App's StartupUri as the lower-cased BAML of that name in the exe's
        /// g.resources. Both exes are read from TalvoTo.exe's folder, where the production server
        /// starts Production.exe.
        /// </summary>
        [Theory]
        [InlineData("005_TalvoTo", "TalvoTo")]
        [InlineData("010_Production", "Production")]
        public void StartupWindowIsAmongTheCompiledResources(string part, string assembly)
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TalvoTo.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string startupUri = (string)XDocument.Load(Path.Combine(root, part, "src", "App.xaml")).Root.Attribute("StartupUri");
            string exeFolder = AppContext.BaseDirectory.Replace(Path.Combine(root, "tests"), Path.Combine(root, "005_TalvoTo"));

            Assembly exe = Assembly.LoadFile(Path.Combine(exeFolder, assembly + ".exe"));
            using (var reader = new ResourceReader(exe.GetManifestResourceStream(assembly + ".g.resources")))
            {
                var names = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToList();
                Assert.Contains(Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant(), names);
            }
        }
    }
}
