using System.IO;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using TCX.Configuration;
using Xunit;

namespace BackupAndRestoreDb.Tests
{
    public class BackupTests
    {
        /// <summary>The entry names of a zip, and the database XML found at its root.</summary>
        internal static XmlDocument ReadBackup(string zip, out string[] names)
        {
            XmlDocument doc = new XmlDocument();
            using (ZipFile file = new ZipFile(zip))
            {
                names = file.Cast<ZipEntry>().Select(e => e.Name).ToArray();
                ZipEntry xml = file.Cast<ZipEntry>().Single(e => !e.Name.Contains("\\") && !e.Name.Contains("/") && e.Name.EndsWith("Db.xml"));
                using (Stream s = file.GetInputStream(xml))
                    doc.Load(s);
            }
            return doc;
        }

        [Fact]
        public void HiddenBackup_WritesTheConfigurationAndTheChosenFolders()
        {
            string root = Install.Make();
            Tenant tenant = PhoneSystem.Root.GetTenants()[0];
            Extension ext = tenant.CreateExtension();
            ext.Number = "100";
            ext.FirstName = "Ann";
            ext.Save();
            string mailbox = Path.Combine(root, "Data", "Ivr", "Voicemail", "Extensions", "100");
            Directory.CreateDirectory(mailbox);
            File.WriteAllText(Path.Combine(mailbox, "msg1.wav"), "voice");
            string zip = Path.Combine(root, "b.zip");

            string output = Install.Hidden("hidden", "backup", zip, "/voicemails", "/voiceprompts");

            Assert.Contains("Operation Successful", output);
            string[] names;
            XmlDocument doc = ReadBackup(zip, out names);
            Assert.Contains(names, n => n.Replace('\\', '/') == "voicemails/100/msg1.wav");
            Assert.Contains("BRIVOLIATunnel.ini", names);
            Assert.Equal("Ann", doc.SelectSingleNode("//Extension[Number='100']/FirstName").InnerText);
            Assert.NotNull(doc.SelectSingleNode("//PromptSet[Folder='8210986B-9412-497f-AD77-3A554F4A9BDB']"));
        }

        [Fact]
        public void HiddenBackup_RefusesAPathWhoseFolderIsMissing()
        {
            string root = Install.Make();

            string output = Install.Hidden("hidden", "backup", Path.Combine(root, "missing", "b.zip"));

            Assert.Contains("Please provide a valid file path", output);
            Assert.False(Directory.Exists(Path.Combine(root, "missing")));
        }
    }
}
