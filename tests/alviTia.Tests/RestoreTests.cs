/*
 * Builds a populated phone-system configuration and checks that the backup tool's restore puts it
 * back as it was. Configure writes a tenant's objects through the configuration API and seeds
 * files under the install root. The hidden-mode test takes a backup, changes and deletes things,
 * restores, takes a second backup and compares both archives as sorted lists of canonical object
 * strings from Objects and Canon. The other tests call controller members directly, some by name
 * through Install.Call, and each starts from a fresh root returned by Install.Make.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using TCX.Configuration;
using Xunit;

namespace BackupAndRestoreDb.Tests
{
    public class RestoreTests
    {
        /// <summary>
        /// Backslash-separated paths under the root. Configure writes each one with its own path as
        /// its content, the restore test deletes them and then expects each back with that same
        /// content.
        /// </summary>
        static readonly string[] Files = { @"Data\Ivr\Voicemail\Extensions\100\msg1.wav", @"Data\Ivr\Prompts\hold.wav", @"Bin\Cert\server.crt", @"Data\Fax\Cfg\fax.cfg", @"Data\Http\Interface\Wallboard\Config\wb.xml" };

        /// <summary>
        /// Splits the backslash path into segments and joins them with the platform separator, so
        /// the same literals work where the separator is '/'; e.g. root "/r" with
        /// "Bin\Cert\server.crt" gives "/r/Bin/Cert/server.crt".
        /// </summary>
        static string InRoot(string root, string rel)
        {
            return Path.Combine(new[] { root }.Concat(rel.Split('\\')).ToArray());
        }

        /// <summary>
        /// First name, auth ID and password all derive from the number, e.g. "100" gives FirstName
        /// "First100" and password "pw100". The PROVPATH property names TcxProvFiles/100.xml, a
        /// file the restore test later expects to find under the provisioning folder.
        /// </summary>
        static Extension Ext(Tenant t, string number)
        {
            return Fill(t.CreateExtension(), e => { e.Number = number; e.FirstName = "First" + number; e.AuthID = number; e.AuthPassword = "pw" + number;
                e.SetProperty("PROVPATH", "TcxProvFiles/" + number + ".xml", PropertyType.String, "The provisioning file"); });
        }

        /// <summary>
        /// Runs the setter on the item and returns the same item, so an object can be created,
        /// filled and saved inside one expression and still be assigned or placed in an array.
        /// </summary>
        static T Fill<T>(T item, Action<T> fill)
        {
            fill(item);
            return item;
        }

        /// <summary>
        /// Gives a routing rule the Auto condition, the given hours and inbound calls, each looked
        /// up on the root; the external line uses it once for office hours and once for the hours
        /// outside them.
        /// </summary>
        static void Cond(RuleConditionGroup g, RuleHoursType h)
        {
            g.Condition = PhoneSystem.Root.GetRuleConditionByType(RuleConditionType.Auto);
            g.Hours = PhoneSystem.Root.GetRuleHourTypeByType(h);
            g.CallType = PhoneSystem.Root.GetRuleCallTypeByType(RuleCallTypeType.Inbound);
        }

        /// <summary>A tenant with extensions, a queue, a ring group, an IVR, gateways with a line, an outbound rule and the rest.</summary>
        static void Configure(string root)
        {
            PhoneSystem ps = PhoneSystem.Root;
            Tenant t = ps.GetTenants()[0];
            // Each entry is split at '=' into name and value, e.g. "PARK=*0" gives Name PARK and
            // Value *0; a value containing '=' would be cut at the second part.
            foreach (string prm in new[] { "PARK=*0", "UNPARK=*1", "OPERATOR=100", "MYPARAM=mine" })
                Fill(ps.CreateParameter(), p => { p.Name = prm.Split('=')[0]; p.Value = prm.Split('=')[1]; p.Save(); });
            // Kept so the gateway below can list it among its codecs.
            Codec codec = Fill(ps.CreateCodec(), c => { c.Name = "PCMU"; c.RFCName = "PCMU"; c.SamplingRate = 8000; c.Visibility = true; c.Save(); });
            Fill(ps.CreateBlackListEntry(), d => { d.IPAddr = "192.0.2.7"; d.IPMask = "255.255.255.255"; d.Save(); });
            Fill(ps.CreatePromptSet(), s => { s.PromptSetName = "Custom"; s.Folder = "custom1"; s.PromptSetType = PromptSetType.PS_Cust;
                s.Prompts = new[] { Fill(s.CreatePrompt(), p => { p.ID = "1"; p.Filename = "hello.wav"; p.Transcription = "Hello"; }) }; s.Save(); });
            // The only gateway; the restore test deletes it before restoring, so it must come back
            // with its codec and its Region choice.
            Gateway gw = Fill(ps.CreateGateway(), g => { g.Name = "GW1"; g.Type = GatewayType.SIP; g.Host = "gw.example.org"; g.Codecs = new[] { codec }; g.VariableChoices["Region"] = "EU"; g.Save(); });
            VoipProvider vp = Fill(ps.CreateVoipProvider(), v => { v.Name = "VP1"; v.Host = "sip.example.net"; v.AuthID = "user";
                // Binds FromDisplayName to $OutboundCallerId; the restore test checks that the
                // first backup holds this binding, so the backup comparison really covers it.
                v.OutboundParams = new[] { Fill(v.CreateGatewayParameterBinding(), b => { b.Param = ps.GetGatewayParameterByName("FromDisplayName"); b.Value = ps.GetGatewayParameterValueByName("$OutboundCallerId"); }) };
                v.Save(); });

            // One Monday range of eight hours from 9:00, stored on the tenant by the Save that
            // follows.
            t.OfficeHoursRanges = new[] { Fill(t.CreateHoursRange(), h => { h.StartTime = new DateTime(2000, 1, 3, 9, 0, 0); h.EndTime = h.StartTime.AddHours(8); h.DayOfWeek = DayOfWeek.Monday; }) };
            t.Save();
            Fill(t.CreateProperty(), b => { b.Name = "BILLENTRIES"; b.Value = "0"; b.Type = PropertyType.Int; b.Save(); });
            Fill(t.CreateOfficeHoliday(), h => { h.Name = "New Year"; h.IsRecurrent = true; h.Save(); });
            Fill(t.CreatePhoneBookEntry(), b => { b.FirstName = "Bob"; b.LastName = "Stone"; b.PhoneNumber = "5550199"; b.Save(); });

            // 100 carries the profiles and the devices, 101 is deleted by the restore test, 102
            // serves only as a forward target.
            Extension e100 = Ext(t, "100"), e101 = Ext(t, "101"), e102 = Ext(t, "102");
            // The two MACs name the provisioning directory files that the restore test reads back.
            e100.PhoneDevices = new[] { Fill(e100.CreatePhoneDevice(), d => { d.MAC = "0011223344aa"; d.Interface = Utilities.FirstAvIp; d.TemplateFilename = "polycom.ph.xml"; }) };
            e101.PhoneDevices = new[] { Fill(e101.CreatePhoneDevice(), d => { d.MAC = "0011223344bb"; d.Interface = Utilities.FirstAvIp; d.TemplateFilename = "polycom.ph.xml"; }) };
            // Personal entries go to different extensions (Dad on 101, Mum on 100); the final
            // assertion of the restore test checks each lands only in its own phone's directory
            // file.
            Fill(e101.CreatePhoneBookEntry(), b => { b.FirstName = "Dad"; b.PhoneNumber = "5550112"; b.Save(); });
            e100.SetProperty("MYPROP", "1", PropertyType.String, "mine");
            Fill(e100.CreatePhoneBookEntry(), b => { b.FirstName = "Mum"; b.PhoneNumber = "5550111"; b.Save(); });
            // The queue is kept for the IVR timeout, the Away profile and the after-hours line
            // rule.
            TCX.Configuration.Queue queue = Fill(t.CreateQueue(), q => { q.Number = "800"; q.Name = "Sales"; q.OnHoldFile = "hold.wav"; q.Members = new DN[] { e100, e101 };
                q.ForwardNoAnswer.To = DestinationType.Extension; q.ForwardNoAnswer.Internal = e102; q.Save(); });
            Fill(t.CreateRingGroup(), r => { r.Number = "801"; r.Name = "Desk"; r.RingStrategy = RingGroup.StrategyType.HuntGroup; r.Members = new DN[] { e101, e102 };
                r.ForwardNoAnswer.To = DestinationType.VoiceMailOfExtension; r.ForwardNoAnswer.Internal = e100; r.Save(); });
            // On a 10 second timeout the menu goes to the queue; key 1 goes to extension 100.
            Fill(t.CreateIVR(), i => { i.Number = "802"; i.Name = "Menu"; i.PromptFilename = "menu.wav"; i.Timeout = 10; i.TimeoutForwardDN = queue; i.TimeoutForwardType = IVRForwardType.Queue;
                i.Forwards = new[] { Fill(i.CreateIVRForward(), k => { k.Number = 1; k.ForwardDN = e100; k.ForwardType = IVRForwardType.Extension; }) }; i.Save(); });
            Fill(t.CreateFaxExtension(), f => { f.Number = "888"; f.Save(); });

            // Available sends no-answer calls to 101 and busy calls to 100's own voicemail; Away
            // sends every call to the queue.
            FwdProfile available = Fill(e100.CreateFwdProfile("Available"), p => { p.ForwardingRules = new[] {
                Utilities.CreateForwardRule(e100, RuleConditionType.WhenNoAnswer, RuleHoursType.AllHours, RuleCallTypeType.All, e101, DestinationType.Extension, ps),
                Utilities.CreateForwardRule(e100, RuleConditionType.WhenBusy, RuleHoursType.AllHours, RuleCallTypeType.All, e100, DestinationType.VoiceMailOfExtension, ps) }; p.Save(); });
            FwdProfile away = Fill(e100.CreateFwdProfile("Away"), p => { p.ForwardingRules = new[] {
                Utilities.CreateForwardRule(e100, RuleConditionType.Always, RuleHoursType.AllHours, RuleCallTypeType.All, queue, DestinationType.Queue, ps) }; p.Save(); });
            // Given the same ForwardingRules value as Available, so the round trip includes two
            // profiles holding the same rules.
            Fill(e100.CreateFwdProfile("AvailableDummy"), p => { p.ForwardingRules = available.ForwardingRules; p.Save(); });
            // Both profiles exist and are saved before they are assigned, and the extension is
            // saved once afterwards.
            e100.CurrentProfile = available;
            e100.FallbackProfile = away;
            e100.Save();

            // The line's two rules split calls by hours: office hours to extension 100, the rest
            // to the queue.
            ExternalLine line = t.CreateExternalLine(gw);
            ExternalLineRule office = line.CreateRoutingRule(), closed = line.CreateRoutingRule();
            Cond(office.Conditions, RuleHoursType.LocalOfficeHours);
            Fill(office.Forward, f => { f.To = DestinationType.Extension; f.Internal = e100; });
            Cond(closed.Conditions, RuleHoursType.LocalNonOfficeHours);
            Fill(closed.Forward, f => { f.To = DestinationType.Queue; f.Internal = queue; });
            Fill(line, l => { l.Number = "10000"; l.ExternalNumber = "5550100"; l.SimultaneousCalls = 2; l.Direction = DirectionType.Bidirectional; l.RoutingRules = new[] { office, closed }; l.Save(); });

            Group staff = Fill(t.CreateGroup(), g => { g.Name = "Staff"; g.Members = new DN[] { e100, e101 }; g.Save(); });
            // The property value is XML markup, so the round trip also covers a value that has to
            // survive inside the backup's XML.
            Group management = Fill(t.CreateGroup(), g => { g.Name = "__MANAGEMENT__"; g.Save(); });
            Fill(management.CreateProperty(), r => { r.Name = "AssistantRights"; r.Value = "<r/>"; r.Save(); });
            OutboundRule rule = t.CreateOutboundRule();
            Fill(rule, r => { r.Name = "Out"; r.Priority = 1; r.DNRanges = new[] { Fill(r.CreateDNRange(), d => { d.From = "100"; d.To = "199"; }) }; r.DNGroups = new[] { staff }; });
            // Routes at indexes 0 and 1 come from the new rule and are not created here; the first
            // goes through the gateway, dropping one digit and prepending 9, the second through
            // the VoIP provider.
            Fill(rule.OutboundRoutes[0], r => { r.Gateway = gw; r.StripDigits = 1; r.Prepend = "9"; });
            rule.OutboundRoutes[1].Gateway = vp;
            rule.Save();

            // Files are written after the database objects; each parent folder is created first
            // because the root starts without these folders.
            foreach (string f in Files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(InRoot(root, f)));
                File.WriteAllText(InRoot(root, f), f);
            }
        }

        /// <summary>Every object of a backup's database XML in a canonical form (children sorted), without the backup date.</summary>
        static string[] Objects(string zip)
        {
            string[] names;
            XmlDocument doc = BackupTests.ReadBackup(zip, out names);
            // Each backup records its own date, so without removing it two backups of the same
            // configuration would never compare equal; the header is taken as the document
            // element's first child.
            doc.DocumentElement.FirstChild.RemoveChild(doc.SelectSingleNode("/PhoneSystem/header/Date"));
            // Selects each child of every top-level section except Tenants, each item of every
            // tenant collection and each tenant's name, giving a flat list of objects; the ordinal
            // sort makes the result independent of document order.
            return doc.SelectNodes("/PhoneSystem/*[not(self::Tenants)]/* | /PhoneSystem/Tenants/Tenant/*/* | /PhoneSystem/Tenants/Tenant/Name").Cast<XmlNode>()
                .Select(Canon).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Non-element nodes give their value; an element gives its name, its attributes in
        /// document order and its children canonicalised and sorted, e.g. &lt;a
        /// x="1"&gt;&lt;c/&gt;&lt;b/&gt;&lt;/a&gt; gives "&lt;a
        /// x=1&gt;&lt;b&gt;&lt;/b&gt;&lt;c&gt;&lt;/c&gt;&lt;/a&gt;".
        /// </summary>
        static string Canon(XmlNode n)
        {
            if (!(n is XmlElement))
                return n.Value;
            return "<" + n.Name + string.Concat(n.Attributes.Cast<XmlAttribute>().Select(a => " " + a.Name + "=" + a.Value)) + ">"
                + string.Concat(n.ChildNodes.Cast<XmlNode>().Select(Canon).OrderBy(s => s, StringComparer.Ordinal)) + "</" + n.Name + ">";
        }

        [Fact]
        public void HiddenRestore_PutsBackTheConfigurationAndTheFolders()
        {
            string root = Install.Make();
            Configure(root);
            string first = Path.Combine(root, "first.zip"), second = Path.Combine(root, "second.zip");
            // Both folder switches are given to both backups so the two archives are made the same
            // way.
            Assert.Contains("Operation Successful", Install.Hidden("hidden", "backup", first, "/voicemails", "/voiceprompts"));
            Tenant t = PhoneSystem.Root.GetTenants()[0];
            // Each change below is one the restore must undo: a renamed extension, a deleted
            // extension, the deleted gateway, a deleted phonebook entry and an added extension
            // 105.
            Fill(t.GetExtensions().Single(e => e.Number == "100"), e => { e.FirstName = "Changed"; e.Save(); });
            t.GetExtensions().Single(e => e.Number == "101").Delete();
            PhoneSystem.Root.GetGateways()[0].Delete();
            t.GetPhoneBookEntries()[0].Delete();
            Ext(t, "105");
            foreach (string f in Files)
                File.Delete(InRoot(root, f));

            // No folder switches are given to the restore, yet the file check below expects every
            // seeded file back from the archive.
            string output = Install.Hidden("hidden", "restore", first);

            Assert.Contains("Data has been successfully applied", output);
            Assert.DoesNotContain("Exception", output);
            Assert.Contains("Operation Successful", Install.Hidden("hidden", "backup", second, "/voicemails", "/voiceprompts"));
            Assert.Contains(Objects(first), o => o.Contains("FromDisplayName"));
            // Equal lists mean the restore removed extension 105 and recreated everything deleted,
            // with the same field values.
            Assert.Equal(Objects(first), Objects(second));
            Assert.All(Files, f => Assert.Equal(f, File.ReadAllText(InRoot(root, f))));
            Assert.True(File.Exists(InRoot(root, @"Data\Http\Interface\provisioning\TcxProvFiles\100.xml")));
            string aa = File.ReadAllText(InRoot(root, @"Data\Http\Interface\provisioning\0011223344aa-directory.xml"));
            string bb = File.ReadAllText(InRoot(root, @"Data\Http\Interface\provisioning\0011223344bb-directory.xml"));
            Assert.True(aa.Contains("Mum") && !aa.Contains("Dad") && bb.Contains("Dad") && !bb.Contains("Mum"), aa + bb);   // personal entries stay with their phone
        }

        /// <summary>
        /// The full number is the version with its dots removed, e.g. "9.0.15890.600" gives
        /// 9015890600 and "10.0.20000.5" gives 100200005; an old_version header gives major 0 and
        /// full -1, and an empty header also counts as invalid.
        /// </summary>
        [Theory]
        [InlineData("<version SpVersion=\"4\">9.0.15890.600</version>", 9, 9015890600L, false, false)]
        [InlineData("<version>10.0.20000.5</version>", 10, 100200005L, false, false)]
        [InlineData("<version><old_version>6.1</old_version></version>", 0, -1L, true, false)]
        [InlineData("", 0, -1L, true, true)]
        public void VersionReading_MajorFullOldAndInvalid(string version, int major, long full, bool old, bool invalid)
        {
            string db = Path.Combine(Install.Make(), "Db.xml");
            // A minimal database document whose header holds the version text followed by Date.
            File.WriteAllText(db, "<PhoneSystem><header>" + version + "<Date>1</Date></header><Parameters/></PhoneSystem>");
            BkUpRController ctl = new BkUpRController(new Recorder());

            // GetVersion returns a ushort, so the expected value is cast to compare equal once
            // both are boxed.
            Assert.Equal((ushort)major, Install.Call(ctl, "GetVersion", db));
            // _longVers is read after GetVersion has run, since that call is what sets it here.
            Assert.Equal(full, typeof(BkUpRController).GetField("_longVers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ctl));
            Assert.Equal(old, Install.Call(ctl, "IsOldVersion", db));
            Assert.Equal(invalid, Install.Call(ctl, "IsInvalidBackup", db));
        }

        /// <summary>
        /// An entry under voicemails lands under Data\Ivr\Voicemail\Extensions; entries whose '..'
        /// segments climb out of their folder, whether up past the root or across into a sibling
        /// folder, are not written at all.
        /// </summary>
        [Theory]
        [InlineData(@"voicemails\100\a.wav", @"Data\Ivr\Voicemail\Extensions\100\a.wav", true)]
        [InlineData(@"voicemails\..\..\..\..\a.wav", "a.wav", false)]
        [InlineData(@"recordings\..\Recordings2\a.wav", @"Data\Recordings2\a.wav", false)]
        public void RestoreFiles_PutsEntriesBackOnlyInsideTheirFolder(string entry, string target, bool written)
        {
            string root = Install.Make();

            // The archive holds the single entry with the text "voice".
            new BkUpRController(new Recorder()).RestoreFiles(Install.Zip(Path.Combine(root, "t.zip"), entry, "voice"));

            Assert.Equal(written, File.Exists(InRoot(root, target)));
        }

        [Theory]
        [InlineData(null, "The source file doesn't exist. PLease select another one")]
        [InlineData(@"voicemails\100\a.wav", "This is an unsupported Backup. Please contact support.")]
        [InlineData("Db.xml", "This is an unsupported Backup. Please contact support.")]
        public void UnsupportedBackup_IsReportedAndLeavesTheSystemAsItWas(string entry, string message)
        {
            string root = Install.Make();
            Ext(PhoneSystem.Root.GetTenants()[0], "100");
            // A null entry stands for a path with no archive; the other rows hold one entry,
            // either a voicemail alone or a database whose header has no version.
            string zip = entry == null ? Path.Combine(root, "missing.zip") : Install.Zip(Path.Combine(root, "t.zip"), entry, "<PhoneSystem><header><Date>1</Date></header></PhoneSystem>");
            Recorder front = new Recorder();

            // The returned thread, when there is one, is joined so every message it sends reaches
            // the recorder before the checks.
            System.Threading.Thread job = new BkUpRController(front).RestoreArchive(zip);
            if (job != null)
                job.Join();

            Assert.Contains(message, front.Messages);
            // Extension 100 must be the only one left, and no voicemail folder may be created from
            // the voicemail entry.
            Assert.Equal("100", PhoneSystem.Root.GetTenants()[0].GetExtensions().Single().Number);
            Assert.False(Directory.Exists(InRoot(root, @"Data\Ivr\Voicemail")));
        }

        [Fact]
        public void PreVersion9Restore_BindsAPattonGatewayFromItsInstalledTemplate()
        {
            string root = Install.Make();
            string template = InRoot(root, @"Data\Http\Templates\gateway\PattonSN4114.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(template));
            // The template's ParameterOut field pairs the parameter FromUserPart with
            // $OutboundCallerId; the restore is expected to turn it into the gateway's only
            // outbound binding.
            File.WriteAllText(template, "<doc><data><device><field name='ParameterOut' parameter='FromUserPart'>$OutboundCallerId</field></device></data></doc>");
            // The database entry is named 1Db.xml here, with version 8 and a gateway naming the
            // installed template file.
            string zip = Install.Zip(Path.Combine(root, "v8.zip"), "1Db.xml", "<PhoneSystem><header><version>8.0.8000.100</version><Date>1</Date></header><Parameters/>"
                + "<Gateways><Gateway><Name>Patton</Name><Type>SIP</Type><Host>patton.example.org</Host><TemplateFilename>PattonSN4114.xml</TemplateFilename></Gateway></Gateways>"
                + "<Tenants><Tenant><Name>default</Name><DN/></Tenant></Tenants></PhoneSystem>");

            Assert.Contains("Data has been successfully applied", Install.Hidden("hidden", "restore", zip));

            GatewayParameterBinding bind = PhoneSystem.Root.GetGateways().Single().OutboundParams.Single();
            Assert.Equal("FromUserPart $OutboundCallerId", bind.Param.Name + " " + bind.Value.Name);
        }

        /// <summary>
        /// Each rule reads "CONDITION HOURS CALLTYPE DESTINATION". In the first row two rules
        /// convert into the Available profile, which then holds a NO_ANSWER rule to 101 beside
        /// them, and the cell rule for internal calls only goes to the report with its number 555;
        /// in the second row the unconditional forward fills Away with two rules and nothing is
        /// reported.
        /// </summary>
        [Theory]
        [InlineData("UNAVAIL ALL ALL VOICEMAIL,BUSY ALL ALL EXT,UNAVAIL ALL INTERNAL CELL", "Available", "UNAVAIL:100 BUSY:101 NO_ANSWER:101", "Forward_To: CELL; ExternalNo: 555")]
        [InlineData("UNCOND ALL ALL EXT", "Away", "UNCOND:101 UNCOND:101", null)]
        public void ConvertFwRules_TurnsOldRulesIntoProfilesAndReportsTheRest(string rules, string current, string currentRules, string reported)
        {
            string root = Install.Make();
            // The report is written into Data\Logs, so the folder is made first.
            Directory.CreateDirectory(InRoot(root, @"Data\Logs"));
            PhoneSystem ps = PhoneSystem.Root;
            Extension ext = Ext(ps.GetTenants()[0], "100"), other = Ext(ps.GetTenants()[0], "101");
            // CELL targets the number "555", EXT targets extension 101 and any other destination
            // targets the extension itself; the cast to object gives the conditional a common
            // type.
            ext.ForwardingRules = rules.Split(',').Select(r => r.Split(' ')).Select(r => Utilities.CreateForwardRule(ext,
                (RuleConditionType)Enum.Parse(typeof(RuleConditionType), r[0]), (RuleHoursType)Enum.Parse(typeof(RuleHoursType), r[1]),
                (RuleCallTypeType)Enum.Parse(typeof(RuleCallTypeType), r[2]), r[3] == "CELL" ? "555" : r[3] == "EXT" ? other : (object)ext,
                r[3] == "EXT" ? DestinationType.Extension : (DestinationType)Enum.Parse(typeof(DestinationType), r[3]), ps)).ToArray();
            ext.Save();

            Utilities.ConvertFwRules(ext, true);

            Assert.Equal(current, ext.CurrentProfile.Name);
            Assert.Equal(currentRules, string.Join(" ", ext.CurrentProfile.ForwardingRules.Select(r => r.Conditions.Condition.Type + ":" + r.Forward.Internal.Number)));
            string report = InRoot(root, @"Data\Logs\NotConvFwRules.txt");
            // The report file exists exactly when a row expects something to be reported.
            Assert.Equal(reported != null, File.Exists(report));
            if (reported != null)
                Assert.Contains(reported, File.ReadAllText(report));
        }
    }
}
