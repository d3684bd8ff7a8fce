/*
 * Checks the backup in two ways: through the hidden console front end, reading the printed text
 * and then the zip's entries and root database XML with ReadBackup, and by running
 * ObjectModelToXml directly into a memory stream with Write after Configure has filled a fresh
 * system. Each test starts with Install.Make, so it works on its own new temporary installation
 * and phone system. The theories show which parameters survive, depending on the prompts and
 * support flags, and that IsBackupInvalid notices a node removed from the written XML.
 */
using System.IO;
using System.Linq;
using System.Text;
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
                // Single fails the test when no root entry ends in Db.xml or when more than one
                // does; names holding either separator are skipped because they lie in subfolders.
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

            // The arguments are the mode, the operation, the zip path and then the folders to
            // include.
            string output = Install.Hidden("hidden", "backup", zip, "/voicemails", "/voiceprompts");

            Assert.Contains("Operation Successful", output);
            string[] names;
            XmlDocument doc = ReadBackup(zip, out names);
            // Separators are normalised first because the entry name may use backslashes.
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
            // A refused path must not leave a newly created folder behind.
            Assert.False(Directory.Exists(Path.Combine(root, "missing")));
        }

        /// <summary>A system with parameters, a codec, an extension with a password and a phone-book entry.</summary>
        static void Configure()
        {
            Install.Make();
            PhoneSystem ps = PhoneSystem.Root;
            // Each parameter's value is its lowercased name; the theories below show which of
            // these six names are written.
            foreach (string name in new[] { "BUILD", "DEFAULTLOCALIP", "MUSICONHOLDFILE", "WEBSERVERPASS", "WEBSERVERUSER", "MYPARAM" })
            {
                Parameter prm = ps.CreateParameter();
                prm.Name = name;
                prm.Value = name.ToLower();
                prm.Save();
            }
            Codec codec = ps.CreateCodec();
            codec.Name = "G711";
            codec.Save();
            Tenant tenant = ps.GetTenants()[0];
            Extension ext = tenant.CreateExtension();
            ext.Number = "100";
            ext.AuthID = "100";
            ext.AuthPassword = "secret";
            ext.Save();
            PhoneBookEntry entry = tenant.CreatePhoneBookEntry();
            entry.FirstName = "Bob";
            entry.PhoneNumber = "555";
            entry.Save();
        }

        /// <summary>Writes the database XML as BkUpDB does; ok is what Save says.</summary>
        static XmlDocument Write(bool prompts, bool genSupport, out bool ok)
        {
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            // Recorder's InclVoicePropts and the last constructor argument both get prompts, and
            // what Save returns comes out as ok.
            ok = new ObjectModelToXml(writer, new Recorder { InclVoicePropts = prompts }, GenericUtilsNet.GlobalProperties.AppDataPath, prompts).Save(genSupport);
            writer.Flush();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF'));
            return doc;
        }

        static string[] Parameters(XmlDocument doc)
        {
            return doc.SelectNodes("/PhoneSystem/Parameters/Parameter/Name").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        /// <summary>
        /// Without prompts, BUILD, DEFAULTLOCALIP and MUSICONHOLDFILE are dropped, leaving three
        /// names; with prompts, MUSICONHOLDFILE stays, giving four. Either way the extension
        /// password is written.
        /// </summary>
        [Theory]
        [InlineData(false, new[] { "WEBSERVERPASS", "WEBSERVERUSER", "MYPARAM" })]
        [InlineData(true, new[] { "MUSICONHOLDFILE", "WEBSERVERPASS", "WEBSERVERUSER", "MYPARAM" })]
        public void Backup_LeavesOutMachineParametersAndMusicOnHoldWithoutPrompts(bool prompts, string[] written)
        {
            Configure();
            bool ok;

            XmlDocument doc = Write(prompts, false, out ok);

            Assert.True(ok);
            Assert.Equal(written, Parameters(doc));
            Assert.Equal("secret", doc.SelectSingleNode("//Extension/AuthPassword").InnerText);
        }

        [Fact]
        public void SupportCopy_LeavesOutWebServerCredentialsAndPasswords()
        {
            Configure();
            bool ok;

            // A support copy (genSupport true) also drops both web server parameters, leaving only
            // MYPARAM, and writes AuthPassword empty while AuthID stays "100".
            XmlDocument doc = Write(false, true, out ok);

            Assert.True(ok);
            Assert.Equal(new[] { "MYPARAM" }, Parameters(doc));
            Assert.Equal("", doc.SelectSingleNode("//Extension/AuthPassword").InnerText);
            Assert.Equal("100", doc.SelectSingleNode("//Extension/AuthID").InnerText);
        }

        /// <summary>
        /// Each path removes one written node: a parameter, the codec list, a tenant's first DN
        /// child or its first phone-book entry. Null leaves the XML as written, so only that case
        /// expects false.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("/PhoneSystem/Parameters/Parameter[1]")]
        [InlineData("/PhoneSystem/Codecs")]
        [InlineData("//Tenant/DN/*[1]")]
        [InlineData("//Tenant/PhoneBookEntries/*[1]")]
        public void IsBackupInvalid_CountsWhatWasWritten(string missing)
        {
            Configure();
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            ObjectModelToXml backup = new ObjectModelToXml(writer, new Recorder(), GenericUtilsNet.GlobalProperties.AppDataPath, false);
            Assert.True(backup.Save(false));
            XmlDocument doc = new XmlDocument();
            // The stream is rewound before parsing. Loading from bytes lets the reader deal with
            // the byte order mark that Write has to trim.
            stream.Position = 0;
            doc.Load(stream);
            if (missing != null)
            {
                XmlNode node = doc.SelectSingleNode(missing);
                node.ParentNode.RemoveChild(node);
            }
            MemoryStream changed = new MemoryStream();
            doc.Save(changed);

            Assert.Equal(missing != null, backup.IsBackupInvalid(changed));
        }

        [Fact]
        public void Backup_OfASystemWithNoTenantIsInvalid()
        {
            Install.Make();
            // This deletes the one tenant of the new installation, after which Save must report
            // failure.
            PhoneSystem.Root.GetTenants()[0].Delete();
            bool ok;

            Write(false, false, out ok);

            Assert.False(ok);
        }
    }
}
