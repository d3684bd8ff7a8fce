/*
 * Tests restoring version-6 backups, whose rows are mapped onto the object model through a
 * mappings table. The full restores run the tool in hidden mode on an archive built from a fixture
 * plus an ini and a prompt set, then check the outcome through a fresh backup and through the live
 * configuration. The rest build the converter by reflection and call LoadMappings against a table
 * patched into a renamed copy of the program image, or MapCustomData on single stored codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using TCX.Configuration;
using Xunit;

namespace BackupAndRestoreDb.Tests
{
    /// <summary>Restoring an old-format (version 6) backup: Xml6ToObjectModel and its mappings.table.</summary>
    public class V6RestoreTests
    {
        /// <summary>
        /// Read once, from Data/v6backup.xml beside the test binaries. Tests vary it with string
        /// Replace, which leaves it unchanged if the search text does not match the fixture
        /// exactly.
        /// </summary>
        static readonly string Fixture = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "v6backup.xml"));

        /// <summary>A version-6 backup: the database XML, the phone system's ini and a prompt set.</summary>
        static string V6Zip(string root, string db)
        {
            // The ini's Pickup=*20 and the frset prompt set reappear in the expected backup values
            // as the PICKUP parameter and the prompt p1.
            return Install.Zip(Path.Combine(root, "v6.zip"), "Db.xml", db, "BRIVOLIAPhoneSystem.ini", "[DialCodes]\r\nPickup=*20\r\n",
                @"ivrprompts\frset\prompts.xml", "<set><info name=\"French\" language=\"FR\" system=\"0\" id=\"frset\" version=\"6.0\"/>" +
                "<prompts><prompt id=\"p1\" file=\"hello.wav\">Bonjour</prompt></prompts></set>");
        }

        [Fact]
        public void HiddenRestore_RebuildsTheV6ConfigurationThatTheNextBackupHolds()
        {
            string root = Install.Make();
            File.Delete(Path.Combine(Path.GetTempPath(), "BRIVOLIAPhoneSystem.ini")); // where the restore keeps the ini
            Assert.Contains("Done: Import successful!", Install.Hidden("hidden", "restore", V6Zip(root, Fixture)));

            string zip = Path.Combine(root, "b.zip");
            // Only prompts are included; the checks below read the database XML of this backup.
            Assert.Contains("Operation Successful", Install.Hidden("hidden", "backup", zip, "/voiceprompts"));
            string[] names;
            XmlDocument doc = BackupTests.ReadBackup(zip, out names);
            // Each entry is an XPath query, then '=', then the expected inner text.
            string[] expected = {
                "//Parameter[Name='COMPANYNAME']/Value=Example Ltd",
                "//Parameter[Name='WELCOMEFILE']/Type=File",
                "//Parameter[Name='PICKUP']/Value=*20",
                "//Codec[Name='PCMU']/SamplingRate=8000",
                "//Gateway[Name='Office PSTN']/Type=Analog",
                "//Gateway[Name='Office PSTN']/Codecs/codec/@RFCName=PCMU",
                "//HoursRange/DayOfWeek=Monday",
                "//OfficeHoliday[Name='New Year']/IsRecurrent=True",
                "//PhoneBookEntry[LastName='Lee']/PhoneNumber=5550199",
                "//ExternalLine[Number='10000']/ExternalNumber=5550100",
                "//ExternalLine[Number='10000']/AnswerAfter=5",
                "//ExternalLine[Number='10000']/DIDNumbers=5550101",
                "//ExternalLineRule[RuleConditionGroup/Condition/@Type='Always' and RuleConditionGroup/Hours/@Type='Open']/Destination/To=IVR",
                "//ExternalLineRule[Data='5550101' and RuleConditionGroup/Hours/@Type='Open']/Destination/Internal/@DN=101",
                "//OutboundRule[Name='Local calls']/Priority=9995",
                "//OutboundRule[Name='Local calls']/OutboundRoutes/OutboundRoute[Prepend='9']/Gateway=Office PSTN",
                "//OutboundRule[Name='Local calls']/ExternalLines/ExternalLine=10000",
                "//Extension[Number='100']/LastName=Smith",
                "//Extension[Number='100']/VMPlayMsgDateTime=TwentyFourHour",
                "//Extension[Number='100']/VMEmailOptions=Notification",
                "//Extension[Number='101']/FirstName=Mary",
                "//Queue[Number='800']/Name=Sales",
                "//Queue[Number='800']/Destination/Internal/@DN=700",
                "//Queue[Number='800']/Members/Member[2]/@DN=101",
                "//RingGroup[Number='700']/RingStrategy=RingAll",
                "//IVR[Number='900']/PromptFilename=mainmenu.wav",
                "//IVR[Number='900']/Forwards/IVRForward[Number='1']/ForwardDN=800",
                "//IVR[Number='900']/Forwards/IVRForward[Number='2']/ForwardType=VMOfUser",
                "//PromptSet[Folder='frset']/Prompts/Prompt[ID='p1']/Filename=hello.wav",
            };
            foreach (string e in expected)
            {
                // The last '=' is used because the queries hold '=' in their predicates, e.g.
                // "//Parameter[Name='PICKUP']/Value=*20" splits into the Value path and "*20".
                string path = e.Substring(0, e.LastIndexOf('='));
                XmlNode n = doc.SelectSingleNode(path);
                // Comparing the whole string makes a failure show the query next to its actual
                // text, or "(missing)" when no node matches.
                Assert.Equal(e, path + "=" + (n == null ? "(missing)" : n.InnerText));
            }
            // The forward stays on the extension: the backup writes only its profiles.
            ExtensionRule forward = PhoneSystem.Root.GetTenants()[0].GetExtensions().Single(x => x.Number == "100").ForwardingRules.Single();
            Assert.Equal(RuleConditionType.WhenBusy, forward.Conditions.Condition.Type);
            Assert.Equal("101", forward.Forward.Internal.Number);
            // The echo-test code and park extension SP9 come from the fixture rather than from a
            // backup.
            Assert.Equal("*777", PhoneSystem.Root.GetParameterByName("ECHOTEST").Value);
            Assert.Contains(PhoneSystem.Root.GetTenants()[0].GetParkExtensions(), p => p.Number == "SP9");
        }

        [Fact]
        public void HiddenRestore_TypesAGenericGatewayByItsLinesChannels()
        {
            string root = Install.Make();
            // With the type code 0 the restore chooses the gateway type from its line's channel
            // count.
            Install.Hidden("hidden", "restore", V6Zip(root, Fixture.Replace("<field name=\"type\">3</field>", "<field name=\"type\">0</field>")));   // 2 channels

            Assert.Equal(GatewayType.ISDNBRI, PhoneSystem.Root.GetGateways().Single().Type);
        }

        [Fact]
        public void HiddenRestore_CountsARowWithABadCustomValueAndGoesOn()
        {
            string root = Install.Make();
            // An enabled code of 7 on the row after "Jones" makes that row fail.
            string db = Fixture.Replace("Jones</field><field name=\"enabled\">1", "Jones</field><field name=\"enabled\">7");

            string output = Install.Hidden("hidden", "restore", V6Zip(root, db));

            // The failing row is reported with its reason and counted, and the import carries on
            // with the other rows.
            Assert.Contains("Error: Failed to import extension '101'.", output);
            Assert.Contains("Reason: Unknown value for custom property 'Enabled' in class 'Extension'.", output);
            Assert.Contains("Done: 1 total errors occurred during the import process.", output);
            Assert.Contains("1 errors occurred during import of extensions.", output);
            Tenant tenant = PhoneSystem.Root.GetTenants()[0];
            // Only extension 100 exists, and queue 800 keeps just one member because 101 is
            // missing.
            Assert.Equal(new[] { "100" }, tenant.GetExtensions().Select(x => x.Number));
            Assert.Contains(tenant.GetDN(), d => d is Queue && d.Number == "800" && ((Queue)d).Members.Length == 1);
        }

        /// <summary>An Xml6ToObjectModel of the program, printing through a console front end made without its constructor.</summary>
        static object Converter(Assembly program)
        {
            // The form object is made without running its constructor, so no window or controller
            // is built; the converter only receives it as the place to print.
            object form = FormatterServices.GetUninitializedObject(program.GetType("BackupAndRestoreConsole.BackUpRestore"));
            return Activator.CreateInstance(program.GetType("BackupAndRestoreDb.Xml6ToObjectModel"), BindingFlags.NonPublic | BindingFlags.Instance,
                null, new object[] { "", form, true, "" }, null);
        }

        /// <summary>The program renamed, with `table` (padded) over its mappings.table.</summary>
        static Assembly ProgramWithTable(string table)
        {
            // The resource's bytes are located in the assembly file and overwritten in place.
            Assembly program = typeof(BkRInterface).Assembly;
            byte[] original;
            using (Stream s = program.GetManifestResourceStream("BackupAndRestoreDb.v6ConvFiles.mappings.table"))
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                original = m.ToArray();
            }
            byte[] image = File.ReadAllBytes(program.Location);
            // The new table is followed by "\n#" and padded with 'x' to the original length, so
            // the image keeps its size and the padding lies on a line starting with '#', the
            // comment marker the first table row relies on; the table plus those two characters
            // must fit in the original length.
            Replace(image, original, Encoding.ASCII.GetBytes((table + "\n#").PadRight(original.Length, 'x')));
            // A same-length change to the embedded name, so the image loads as a separate assembly
            // rather than the one already loaded.
            Replace(image, Encoding.ASCII.GetBytes("alviTia\0"), Encoding.ASCII.GetBytes("alviTib\0"));
            return Assembly.Load(image);
        }

        /// <summary>
        /// Copies `to` over the first match of `from` and stops; e.g. from "ab" in "xxab" matches
        /// at index 2. It throws when there is no match, e.g. if the resource is not stored as
        /// plain bytes in the file.
        /// </summary>
        static void Replace(byte[] image, byte[] from, byte[] to)
        {
            for (int i = 0; i + from.Length <= image.Length; i++)
            {
                int k = 0;
                while (k < from.Length && image[i + k] == from[k])
                    k++;
                if (k == from.Length)
                {
                    Array.Copy(to, 0, image, i, to.Length);
                    return;
                }
            }
            throw new InvalidOperationException("Not found in the program's image.");
        }

        [Theory]
        [InlineData("# a comment\n\nName,name", "mappings.table: 'class' definition must precede property definition on line 3.")]
        [InlineData("class:Parameter,parameter\nName", "mappings.table: Incorrect format on line 2.")]
        [InlineData("class:Parameter,parameter\nName,name,,dn,iddn", "mappings.table: Incorrect format on line 2.")]
        [InlineData("class:Parameter,parameter\nName,name\nName,value", "same key")]
        [InlineData("class:Queue,queue\nName,name,custom,dn,iddn,fkiddn\\ and 1=1\\,sysfile,idsysfile,fkidsysfile", null)]
        public void LoadMappings_RefusesAWrongTable(string table, string error)
        {
            object converter = Converter(ProgramWithTable(table));

            Exception e = Record.Exception(() => Install.Call(converter, "LoadMappings"));

            if (error == null)
                Assert.Null(e);
            else
                Assert.Contains(error, e.Message);
        }

        /// <summary>
        /// The row carries use24hours false; this is the row the VMPlayMsgDateTime cases are
        /// checked against.
        /// </summary>
        static object MapCustomData(string cls, string property, string value)
        {
            XmlDocument row = new XmlDocument();
            row.LoadXml("<row><field name=\"use24hours\">false</field></row>");
            return Install.Call(Converter(typeof(BkRInterface).Assembly), "MapCustomData", cls, property, value, row.DocumentElement);
        }

        /// <summary>
        /// Some codes are turned around, e.g. IsRecurrent "0" and Enabled "0" both give True. The
        /// text "null" gives an empty string for OutboundCallerID but no value at all for AuthID
        /// and ExternalNumber.
        /// </summary>
        [Theory]
        [InlineData("Parameter", "Type", "1", "ParameterType File")]
        [InlineData("HoursRange", "DayOfWeek", "1", "DayOfWeek Sunday")]
        [InlineData("OfficeHoliday", "IsRecurrent", "0", "Boolean True")]
        [InlineData("Extension", "Enabled", "0", "Boolean True")]
        [InlineData("Extension", "UserStatus", "2", "UserStatusType AvailableAndOffWork")]
        [InlineData("Extension", "VMPlayMsgDateTime", "TRUE", "VMPlayMsgDateTimeType TwelveHour")]
        [InlineData("Extension", "VMPlayMsgDateTime", "false", "VMPlayMsgDateTimeType None")]
        [InlineData("RingGroup", "RingStrategy", "2", "StrategyType RoundRobin")]
        [InlineData("Gateway", "MatchingStrategy", "9", "MatchingStrategyType LastDigits")]
        [InlineData("VoipProvider", "RequireRegistrationFor", "9", "RequireRegistrationForType IncomingCalls")]
        [InlineData("Gateway", "Type", "0", "GatewayType GenericGSM")]
        [InlineData("Gateway", "OutboundCallerID", "null", "String ")]
        [InlineData("Gateway", "AuthID", "null", null)]
        [InlineData("ExternalLine", "Direction", "2", "DirectionType OutboundOnly")]
        [InlineData("ExternalLine", "ExternalNumber", "null", null)]
        public void MapCustomData_TranslatesTheStoredCodes(string cls, string property, string value, string expected)
        {
            object result = MapCustomData(cls, property, value);

            // Writing the result as its type name plus its value checks the enum type and the
            // member together.
            Assert.Equal(expected, result == null ? null : result.GetType().Name + " " + result);
        }

        [Theory]
        [InlineData("Extension", "Enabled", "7", "Unknown value for custom property 'Enabled' in class 'Extension'.")]
        [InlineData("HoursRange", "DayOfWeek", "0", "Unknown value for custom property 'DayOfWeek' in class 'HoursRange'.")]
        [InlineData("Extension", "FirstName", "x", "Unknown value for custom property 'FirstName' in class 'Extension'.")]
        [InlineData("Queue", "Name", "x", "Unhandled custom property 'Name' for class 'Queue'.")]
        public void MapCustomData_RefusesAnUnknownCodeOrProperty(string cls, string property, string value, string error)
        {
            // An unknown code for a known property and a property with no custom handling give
            // different messages.
            Assert.Equal(error, Record.Exception(() => MapCustomData(cls, property, value)).Message);
        }
    }
}
