/*
 * Supports backup and restore of a phone system configuration. It converts old forwarding rules
 * into forwarding profiles, creates default profiles and park extensions, regenerates phonebook
 * files for provisioning, and repoints stored IP addresses, ini entries and certificate file names
 * at an address of this machine. Most methods are static helpers that take objects from
 * TCX.Configuration, change and save them, and log their own errors so a restore step can keep
 * going. Rule conversion starts in ConvertFwRules, which sorts rules by condition and passes them
 * to CheckAndCreateAvRules, SetOutOffRules and SetAwayRules; all three feed one override list that
 * becomes the extension's own rule set. Phone device XML files are walked in both directions:
 * UpdateBlfFilesOnBackup turns BLF IDs into numbers before zipping, and RestorePhDevFiles turns
 * numbers back into IDs after a restore.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TCX.Configuration;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Xml;
using System.Text.RegularExpressions;
using FolderZipper;
using GenericUtilsNet;

namespace BackupAndRestoreDb
{
    /// <summary>
    /// Everything here is static, so state is shared across the process: sLocalIPs is filled on
    /// first use and never cleared, while sExtNoToProvFileName is emptied and refilled by each
    /// DeleteProvFiles call and read back through ProvDict.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Matches a string made only of one or more digits; in .NET, \d also accepts decimal
        /// digits from other scripts, not just 0 to 9.
        /// </summary>
        public static Regex NumericRegExp = new Regex(@"^\d+$");

        public static string VADProjects = "VAD_Projects"; // dir name
        /// <summary>
        /// Windows service name that RestartConfSrv opens with ServiceController to stop and start
        /// again.
        /// </summary>
        public static string ConfSrvName = "3CXCfgServ";
        public static string DBSrvName = "3CX PhoneSystem Database Server";
        private static string _appPath = string.Empty;
        /// <summary>
        /// Read from GlobalProperties.AppDataPath on every access. The provisioning, log, ini and
        /// certificate paths below are all combined under it, and their subpaths are written with
        /// backslashes.
        /// </summary>
        public static string AppPath
        {
            get
            {
                return GlobalProperties.AppDataPath;
            }
        }

        private static string stHotelAppPath = null;
        public static string HotelAppPath
        {
            get
            {
                // Built once on first read from the machine-wide application data folder plus
                // hotelmodule; every later read returns the cached string.
                if (stHotelAppPath == null)
                {
                    stHotelAppPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "hotelmodule");
                }
                return stHotelAppPath;
            }

        }

        /// <summary>
        /// Fills in where a forwarding rule sends calls. CELL and HOME take a text number in
        /// Forward.External, other destinations take a DN in Forward.Internal, and Forward.To
        /// always ends up as dest. The CreateForwardRule callers in this class pass the extension
        /// itself, so their voicemail rules target its own mailbox.
        /// </summary>
        public static void SetDestForExtRule(ExtensionRule extLineRule, DestinationType dest, object value)
        {
            switch (dest)
            {
                case DestinationType.CELL:
                    // value.ToString() throws on a null value, so CELL and HOME need a non-null
                    // value.
                    extLineRule.Forward.External = value.ToString();
                    break;
                case DestinationType.HOME:
                    extLineRule.Forward.External = value.ToString();
                    break;
                default:
                    // default(DestinationType) is the enum's zero member, and for it Internal
                    // keeps its previous value. For any other member, a value that is not a DN
                    // becomes null through the as cast instead of throwing.
                    if (dest != default(DestinationType))
                        extLineRule.Forward.Internal = value as DN;
                    break;

            }

            // Set after the switch, so the destination type is recorded even when no number or DN
            // was assigned.
            extLineRule.Forward.To = dest;
        }

        /// <summary>
        /// Gives an extension the standard profile set. Available, AvailableDummy and Custom 1
        /// share three voicemail rules for unavailable, busy and no answer. Away, AwayDummy, Out of
        /// office and Custom 2 share one unconditional voicemail rule. Available becomes the
        /// current profile.
        /// </summary>
        public static void CreateDefProfiles(Extension ext)
        {
            PhoneSystem ps = PhoneSystem.Root;

            // The named profile and its Dummy twin are given the same rule array, so the two start
            // identical.
            FwdProfile availProfDefFile = ext.CreateFwdProfile("Available");
            FwdProfile availProf = ext.CreateFwdProfile("AvailableDummy");
            // Each rule targets the extension itself with DestinationType.VOICEMAIL, so every
            // condition ends in the extension's own voicemail.
            ExtensionRule[] r = new ExtensionRule[3] {
	            CreateForwardRule(ext, RuleConditionType.UNAVAIL, RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps),
	            CreateForwardRule(ext, RuleConditionType.BUSY, RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps),
	            CreateForwardRule(ext, RuleConditionType.NO_ANSWER, RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps)
            };
            availProf.ForwardingRules = r;
            availProf.Save();

            availProfDefFile.ForwardingRules = r;
            availProfDefFile.Save();

            // The extension is saved right after Available becomes current and before the
            // remaining profiles exist; each later profile is saved on its own.
            ext.CurrentProfile = availProfDefFile;
            ext.Save();

            FwdProfile custom1 = ext.CreateFwdProfile("Custom 1");
            custom1.ForwardingRules = r;
            custom1.Save();

            FwdProfile away = ext.CreateFwdProfile("Away");
            FwdProfile awayProf = ext.CreateFwdProfile("AwayDummy");

            // A single unconditional rule covering all hours and all call types sends every call
            // to voicemail.
            ExtensionRule[] awayR = new ExtensionRule[1] 
            {
	            CreateForwardRule(ext, RuleConditionType.UNCOND, RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps)
            };
            awayProf.ForwardingRules = awayR;
            awayProf.Save();

            away.ForwardingRules = awayR;
            away.Save();

            // The same awayR array instance is assigned to Out of office and to Custom 2.
            FwdProfile oof = ext.CreateFwdProfile("Out of office");
            oof.ForwardingRules = awayR;
            oof.Save();

            FwdProfile custom2 = ext.CreateFwdProfile("Custom 2");
            custom2.ForwardingRules = awayR;
            custom2.Save();
        }

        /// <summary>
        /// Builds a rule on the extension without saving it. Each enum is turned into the matching
        /// condition object through the PhoneSystem, then SetDestForExtRule fills in the target.
        /// Callers assign the result to a profile or an extension and save that.
        /// </summary>
        public static ExtensionRule CreateForwardRule(Extension ext, RuleConditionType ruleType, RuleHoursType hoursType, RuleCallTypeType callType,
                                                object value, DestinationType destType, PhoneSystem ps)
        {
            ExtensionRule rule = ext.CreateForwardingRule();
            // The conditions hold objects obtained from ps, not raw enum values; code elsewhere in
            // this class reads the enums back through their Type property.
            rule.Conditions.Condition = ps.GetRuleConditionByType(ruleType);

            rule.Conditions.Hours = ps.GetRuleHourTypeByType(hoursType);

            rule.Conditions.CallType = ps.GetRuleCallTypeByType(callType);

            SetDestForExtRule(rule, destType, value);

            return rule;
        }

        /// <summary>
        /// Maps an extension number to the bare file name taken from its PROVPATH property.
        /// DeleteProvFiles fills it, and ProvDict hands out the same instance, so callers see every
        /// refill.
        /// </summary>
        private static Dictionary<string, string> sExtNoToProvFileName = new Dictionary<string, string>();

        /// <summary>
        /// Delete provisioning files when restoring a backup from a older version
        /// </summary>
        public static void DeleteProvFiles(TCX.Configuration.Tenant t)
        {
            // Deletes every file directly inside the TcxProvFiles folder, then records each
            // extension's PROVPATH file name. The map is cleared first, so it holds only the names
            // from the latest call. Each per-file and per-extension failure is logged and the loop
            // moves on; only an error outside those handlers skips the remaining work.
            try
            {
                try
                {
                    sExtNoToProvFileName.Clear();
                }
                catch(Exception ex)
                {
                    Log.Error("An error appeared when cleaning the old provisioning files");
                    Log.Exception(ex);
                }

                // Subfolders are left alone, because Directory.GetFiles lists only top-level
                // files. A missing folder simply skips the deletion step.
                string path = Path.Combine(AppPath, "Data\\Http\\Interface\\provisioning\\TcxProvFiles");
                string[] files;
                if (Directory.Exists(path))
                {
                    files = Directory.GetFiles(path);
                    foreach (string file in files)
                    {
                        try
                        {
                            // A file that cannot be deleted is logged, and the loop continues with
                            // the next file.
                            File.Delete(file);
                        }
                        catch(Exception ex)
                        {
                            Log.Error(string.Format("An error occurred while deleting following file from tcx prov directory: {0}", file));
                            Log.Exception(ex);
                        }
                    }
                }
                DNProperty provPathProp;
                // The map is built from the tenant passed in, not from the deleted files, so it is
                // filled even when the folder did not exist.
                foreach (Extension e in t.GetExtensions())
                {
                    try
                    {
                        provPathProp = e.GetPropertyByName("PROVPATH");
                        // Replace removes only whole CR LF pairs and tabs, then GetFileName keeps
                        // the part after the last separator. For example, prov\abc.cfg followed by
                        // CR LF yields abc.cfg. A repeated extension number overwrites the earlier
                        // entry.
                        if (provPathProp != null)
                            sExtNoToProvFileName[e.Number] = Path.GetFileName(provPathProp.Value.Replace("\r\n", String.Empty).Replace("\t", String.Empty));
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Format("An error occurred while saving the prov file name for extension: {0}", e.Number));
                        Log.Exception(ex);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while deleting the provisioning files");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy; it starts empty and is refilled by
        /// DeleteProvFiles.
        /// </summary>
        public static Dictionary<string, string> ProvDict
        {
            get
            {
                return sExtNoToProvFileName;
            }
        }

        /// <summary>
        /// This method will create the office hours and away rules that were in previous 3CX versions. 
        /// These rules will be inserted in the database using pearlib but the fwprofiles will be missing thus the web client will not be able to
        /// use the new fw module. To fix this the av,busy,dnd rules will be coppied into the 3 fw profiles(available,away,outofoffice)
        /// Fix rules:
        /// Busy->Away
        /// -Use app logic-
        /// DND->Out of Office
        /// -Use app logic-
        /// Av->Available
        /// -Use app logic-
        /// New Rule: Unconditional->available and away
        /// </summary>
        /// <param name="throwExc">True if we want to throw the error</param>
        public static void ConvertFwRules(Extension ext, bool throwExc)
        {
            // Declared outside the try so that rules gathered before a failure can still be
            // written by the second block. The conversion buckets the old rules by condition and
            // builds Available from unavailable, busy and no-answer rules. Out of office and Away
            // are built from unconditional rules, and scheduled rules move to an Exceptions
            // override profile. Voicemail defaults fill any gaps, and the extension's own rule
            // list becomes every rule placed in those profiles.
            List<ExtensionRule> notRuleList = new List<ExtensionRule>();
            try
            {
                PhoneSystem ps = PhoneSystem.Root;

                //create profiles
                FwdProfile availProfDefFile = ext.CreateFwdProfile("Available");
                FwdProfile availProf = ext.CreateFwdProfile("AvailableDummy");
                // All seven profiles are created before any rule is examined; the Exceptions
                // profile is added later, and only when scheduled rules exist.
                FwdProfile custom1 = ext.CreateFwdProfile("Custom 1");

                FwdProfile away = ext.CreateFwdProfile("Away");
                FwdProfile awayProf = ext.CreateFwdProfile("AwayDummy");

                FwdProfile oof = ext.CreateFwdProfile("Out of office");
                FwdProfile custom2 = ext.CreateFwdProfile("Custom 2");

                // Each list stays null until a rule with that condition appears, and the later
                // steps treat null as having no rules of that kind.
                List<ExtensionRule> officeHrsRuleList = null;
                List<ExtensionRule> avRuleList = null;
                List<ExtensionRule> busyRuleList = null;
                List<ExtensionRule> dndRuleList = null;
                List<ExtensionRule> naRuleList = null;

                List<ExtensionRule> ruleList;
                // hasAv decides at the end whether Available or Away becomes the current profile.
                bool hasAv = true;
                // UNAVAIL rules go to avRuleList, BUSY to busyRuleList, NO_ANSWER to naRuleList,
                // UNCOND to dndRuleList and SCHEDULED to officeHrsRuleList. Any other condition
                // goes straight to notRuleList.
                foreach (ExtensionRule r in ext.ForwardingRules)
                {
                    ruleList = null;
                    if (r.Conditions.Condition.Type == RuleConditionType.UNAVAIL)
                    {
                        if (avRuleList == null)
                            avRuleList = new List<ExtensionRule>();

                        ruleList = avRuleList;
                    }
                    else if (r.Conditions.Condition.Type == RuleConditionType.BUSY)
                    {
                        if (busyRuleList == null)
                            busyRuleList = new List<ExtensionRule>();

                        ruleList = busyRuleList;
                    }
                    else if (r.Conditions.Condition.Type == RuleConditionType.NO_ANSWER)
                    {
                        if (naRuleList == null)
                            naRuleList = new List<ExtensionRule>();

                        ruleList = naRuleList;
                    }
                    else if (r.Conditions.Condition.Type == RuleConditionType.UNCOND)
                    {
                        // hasAv turns false if an unconditional rule comes before any unavailable
                        // or busy rule, in the order ForwardingRules returns them, and it never
                        // turns back. For example, UNCOND then BUSY leaves it false, while BUSY
                        // then UNCOND leaves it true.
                        if (avRuleList == null && busyRuleList == null)
                            hasAv = false;

                        if (dndRuleList == null)
                            dndRuleList = new List<ExtensionRule>();

                        ruleList = dndRuleList;
                    }
                    else if (r.Conditions.Condition.Type == RuleConditionType.SCHEDULED)
                    {
                        if (officeHrsRuleList == null)
                            officeHrsRuleList = new List<ExtensionRule>();

                        ruleList = officeHrsRuleList;
                    }
                    else
                        notRuleList.Add(r);

                    // ruleList is null only for the unrecognised conditions that were already sent
                    // to notRuleList.
                    if (ruleList != null)
                        ruleList.Add(r);
                }

                // Collects every rule placed in the Exceptions, Available, Out of office and Away
                // profiles, including created defaults; at the end it becomes the extension's
                // ForwardingRules.
                List<ExtensionRule> overrideRuleList = new List<ExtensionRule>();

                //override extension rules
                if(officeHrsRuleList != null)
                {
                    // Scheduled rules are not checked or changed; they go as they are to both the
                    // Exceptions profile and the override list.
                    overrideRuleList.AddRange(officeHrsRuleList);
                    FwdProfile overrideProf = ext.CreateFwdProfile("Exceptions");
                    overrideProf.ForwardingRules = officeHrsRuleList.ToArray();
                    overrideProf.Save();
                    // The extension itself is saved only near the end of this block.
                    ext.OverrideProfile = overrideProf;
                }

                //Available
                List<ExtensionRule> availRuleList = new List<ExtensionRule>();
                // Unavailable rules come first: CheckAndCreateAvRules appends nothing, one
                // all-calls rule, or an external and an internal rule, in that order.
                CheckAndCreateAvRules(avRuleList, availRuleList, RuleConditionType.UNAVAIL, overrideRuleList, notRuleList, ext, ps);
                // When no unavailable rule is usable, a default is added: unavailable, all hours,
                // all calls, to the extension's own voicemail.
                if (availRuleList.Count == 0)
                {
                    ExtensionRule r = CreateForwardRule(ext, RuleConditionType.UNAVAIL,
                                                RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps);
                    availRuleList.Add(r);
                    overrideRuleList.Add(r);
                }

                // availCount marks where the busy rules start, so comparing counts afterwards
                // shows whether any busy rule was usable.
                int availCount = availRuleList.Count;
                CheckAndCreateAvRules(busyRuleList, availRuleList, RuleConditionType.BUSY, overrideRuleList, notRuleList, ext, ps);

                // No busy rule was taken. Without no-answer rules, default busy and no-answer
                // voicemail rules are added; otherwise the no-answer rules are tried and mirrored
                // as busy rules.
                if (availRuleList.Count == availCount)
                {
                    if (naRuleList == null)
                    {
                        ExtensionRule r = CreateForwardRule(ext, RuleConditionType.BUSY,
                                                RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps);
                        availRuleList.Add(r);
                        overrideRuleList.Add(r);

                        r = CreateForwardRule(ext, RuleConditionType.NO_ANSWER,
                                                RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps);
                        availRuleList.Add(r);
                        overrideRuleList.Add(r);
                    }
                    else
                    {
                        // The no-answer rules land right after availCount, because nothing was
                        // added for busy.
                        CheckAndCreateAvRules(naRuleList, availRuleList, RuleConditionType.NO_ANSWER, overrideRuleList, notRuleList, ext, ps);

                        //81303 based on a bug forum post
                        int naCount = availRuleList.Count;
                        // naCount is captured before copying, so the loop walks only the no-answer
                        // rules just added and not the busy copies it appends. For example,
                        // availCount 1 plus two no-answer rules gives naCount 3, and copies of
                        // indexes 1 and 2 become busy rules at 3 and 4.
                        if (naCount > availCount)
                        {
                            for (int i = availCount; i < naCount; i++)
                            {
                                ExtensionRule r = CopyExtRule(ext, availRuleList[i], ps, RuleConditionType.BUSY);
                                availRuleList.Add(r);
                                overrideRuleList.Add(r);
                            }
                        }
                        else
                        {
                            // Neither busy nor no-answer rules were usable, so both get voicemail
                            // defaults.
                            ExtensionRule r = CreateForwardRule(ext, RuleConditionType.BUSY,
                                        RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps);
                            availRuleList.Add(r);
                            overrideRuleList.Add(r);

                            r = CreateForwardRule(ext, RuleConditionType.NO_ANSWER,
                                    RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps);
                            availRuleList.Add(r);
                            overrideRuleList.Add(r);
                        }
                    }
                }
                else
                {
                    // Busy rules were taken, and each one is copied as a no-answer rule; the old
                    // no-answer rules are then never examined and never reach notRuleList. For
                    // example, a default unavailable rule plus one busy rule gives availCount 1
                    // and busyCount 2, with one copy placed at index 2.
                    int busyCount = availRuleList.Count;
                    for (int i = availCount; i < busyCount; i++)
                    {
                        ExtensionRule r = CopyExtRule(ext, availRuleList[i], ps, RuleConditionType.NO_ANSWER);
                        availRuleList.Add(r);
                        overrideRuleList.Add(r);
                    }
                }

                //Save av Profile
                availProf.ForwardingRules = availRuleList.ToArray();
                // AvailableDummy and Available each get their own array from ToArray, and both
                // arrays hold the same rule objects.
                availProf.Save();

                availProfDefFile.ForwardingRules = availRuleList.ToArray();
                availProfDefFile.Save();

                //custom1
                SaveCutom1Prof(custom1, ext, ps);

                //Out of office and away
                List<ExtensionRule> oofRuleList = SetOutOffRules(dndRuleList, overrideRuleList, ext, ps);

                // SetOutOffRules runs first and removes the rules it takes from dndRuleList, so
                // SetAwayRules sees only the rest. Swapping these two calls changes which profile
                // receives a weekday rule.
                List<ExtensionRule> awayRuleList = SetAwayRules(dndRuleList, overrideRuleList, ext, ps);
                // Away must never be empty, so an unconditional voicemail rule is added when
                // nothing usable was found.
                if (awayRuleList.Count == 0)
                {
                    ExtensionRule r = CreateForwardRule(ext, RuleConditionType.UNCOND,
                                                RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps);
                    awayRuleList.Add(r);
                    overrideRuleList.Add(r);
                }

                // Unconditional rules still left in dndRuleList were taken by neither profile, so
                // they are reported as not converted.
                if (dndRuleList != null)
                    notRuleList.AddRange(dndRuleList);

                awayProf.ForwardingRules = awayRuleList.ToArray();
                awayProf.Save();

                // Away receives the rules read back from AwayDummy after AwayDummy was saved.
                away.ForwardingRules = awayProf.ForwardingRules;
                away.Save();

                // Out of office falls back to the Away rules when SetOutOffRules returned null (no
                // unconditional rules) or an empty list.
                if (oofRuleList != null && oofRuleList.Count > 0)
                    oof.ForwardingRules = oofRuleList.ToArray();
                else
                    oof.ForwardingRules = awayProf.ForwardingRules;

                oof.Save();

                //custom2
                SaveCustom2(custom2, ext, ps);

                // hasAv false means an unconditional rule came before any unavailable or busy
                // rule, so the extension starts in Away instead of Available.
                ext.CurrentProfile = hasAv == true ? availProfDefFile : away;
                // The Custom 1 and Custom 2 rules are not part of this list, because the two save
                // helpers never add to overrideRuleList.
                ext.ForwardingRules = overrideRuleList.ToArray();
                ext.Save();

                // Stores 3 when Out of office got rules of its own and 1 otherwise;
                // CreateOrUpdateProp creates the property as NUMBER if it is missing.
                CreateOrUpdateProp(ext, "OFFICEHOURSPROPERTIES", "Represents the options for office hours on the current extension", oofRuleList != null && oofRuleList.Count > 0 ? "3" : "1");

                // Stores 0 when busy detection is VOICEMAIL_ONLY and 1 for any other setting.
                CreateOrUpdateProp(
                    ext,
                    "EXTAVBUSYDETECT",
                    "The busy detection mechanism for available profile",
                    ext.BusyDetection == BusyDetectionType.VOICEMAIL_ONLY ? "0" : "1");

                CreateOrUpdateProp(
                    ext,
                    "EXTAVAILABLETIMEOUT",
                    "The extension no answer timeout for available profile",
                    ext.NoAnswerTimeout.ToString());

            }
            catch (Exception ex)
            {
                // With throwExc false, the error is only logged and the method goes on to write
                // the rules gathered so far.
                Log.Error("An error occurred while converting the old rules to profiles");
                Log.Exception(ex);
                // The same exception object is rethrown to the caller, and the block that writes
                // unconvertible rules is then skipped.
                if (throwExc)
                    throw ex;
            }

            try
            {
                // Rules are written only when something could not be converted, so extensions
                // whose rules all converted add nothing to the log file.
                if (notRuleList.Count > 0)
                { 
                    WriteNotConveRules(notRuleList, ext); 
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("An error occurred while writing the not convertable rules for extension: {0}", ext.Number));
                Log.Exception(ex);
                if (throwExc)
                    throw ex;
            }
        }

        /// <summary>
        /// Custom 1 and a new CustomDummy 1 profile share three fresh voicemail rules for
        /// unavailable, busy and no answer. None of these rules goes into the override list.
        /// </summary>
        private static void SaveCutom1Prof(FwdProfile custom1, Extension ext, PhoneSystem ps)
        {
            ExtensionRule[] r = new ExtensionRule[3] {
	            CreateForwardRule(ext, RuleConditionType.UNAVAIL, RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps),
	            CreateForwardRule(ext, RuleConditionType.BUSY, RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps),
	            CreateForwardRule(ext, RuleConditionType.NO_ANSWER, RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps)
            };
            custom1.ForwardingRules = r;
            custom1.Save();

            FwdProfile custom1Ovr = ext.CreateFwdProfile("CustomDummy 1");
            custom1Ovr.ForwardingRules = r;
            custom1Ovr.Save();
        }

        /// <summary>
        /// Custom 2 and a new CustomDummy 2 profile share one fresh unconditional voicemail rule.
        /// As with Custom 1, these rules are not added to the override list.
        /// </summary>
        private static void SaveCustom2(FwdProfile custom2, Extension ext, PhoneSystem ps)
        {
            ExtensionRule[] awayR = new ExtensionRule[1] 
            {
	            CreateForwardRule(ext, RuleConditionType.UNCOND, RuleHoursType.ALL, RuleCallTypeType.ALL, ext, DestinationType.VOICEMAIL, ps)
            };
            custom2.ForwardingRules = awayR;
            custom2.Save();

            FwdProfile custom2Ovr = ext.CreateFwdProfile("CustomDummy 2");
            custom2Ovr.ForwardingRules = awayR;
            custom2Ovr.Save();
        }

        /// <summary>
        /// Makes a new rule on ext that copies the call type, hours, data and destination of
        /// origExtRule but takes newCondType as its condition. ConvertFwRules uses it to mirror
        /// busy rules as no-answer rules and the other way round.
        /// </summary>
        private static ExtensionRule CopyExtRule(Extension ext, ExtensionRule origExtRule, PhoneSystem ps,
                                                RuleConditionType newCondType)
        {
            ExtensionRule r = ext.CreateForwardingRule();
            r.Conditions.CallType = origExtRule.Conditions.CallType;
            r.Conditions.Condition = ps.GetRuleConditionByType(newCondType);
            r.Conditions.Hours = origExtRule.Conditions.Hours;
            r.Data = origExtRule.Data;
            r.Forward.To = origExtRule.Forward.To;
            r.Forward.External = origExtRule.Forward.External;
            
            // A null Internal is not copied, so the new rule keeps whatever Internal
            // CreateForwardingRule gave it.
            if (origExtRule.Forward.Internal != null)
                r.Forward.Internal = origExtRule.Forward.Internal;

            return r;
        }

        /// <summary>
        /// Appends one extension's unconvertible rules to Data\Logs\NotConvFwRules.txt under
        /// AppPath. File.Open runs before the try, so an exception there reaches the second catch
        /// in ConvertFwRules. Write errors inside the try are logged here, and the writer is
        /// disposed in every case.
        /// </summary>
        private static void WriteNotConveRules(List<ExtensionRule> notSuppRules, Extension ext)
        {
            StreamWriter writer = new StreamWriter(File.Open(Path.Combine(AppPath, @"Data\Logs\NotConvFwRules.txt"),
                                                        FileMode.Append, FileAccess.Write));
            try
            {
                // The per-extension heading is written lazily, so a list holding only NO_ANSWER
                // rules writes nothing at all.
                bool extHeaderWritten = false;

                // The numbering counts only the rules actually written, starting at 1.
                int i = 1;
                foreach (ExtensionRule r in notSuppRules)
                {
                    // No-answer rules are never listed in this file.
                    if (r.Conditions.Condition.Type != RuleConditionType.NO_ANSWER)
                    {
                        if (!extHeaderWritten)
                        {
                            // An empty or new file gets the general notice from _fwRulesmess once;
                            // later appends skip it because the stream already holds content.
                            if (writer.BaseStream.Length == 0)
                            {
                                writer.WriteLine(_fwRulesmess);
                                writer.WriteLine();
                            }

                            writer.WriteLine(string.Format("The following rules could not be converted for extension: {0}", ext.Number));
                            extHeaderWritten = true;
                        }
                        // Writes one line per rule with the hours, condition, call type,
                        // destination and external number, plus the internal DN's number, or empty
                        // text when Internal is null.
                        writer.WriteLine(string.Format("Rule {0}: Hours_Type:{1}; Condition: {2}; Call_Type: {3}; Forward_To: {4}; ExternalNo: {5}; InternalNo: {6}",
                            i++, r.Conditions.Hours.Type, r.Conditions.Condition.Type, r.Conditions.CallType.Type, r.Forward.To,
                            r.Forward.External, r.Forward.Internal != null ? r.Forward.Internal.Number : ""));
                    }
                }
                // A blank line separates this extension's block from the next one.
                if(extHeaderWritten)
                    writer.WriteLine();
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("an error occurred while writing the not convertable rules for extension: {0}", ext.Number));
                Log.Exception(ex);
            }
            finally
            {
                if (writer != null)
                    writer.Dispose();
            }
        }

        /// <summary>
        /// Notice text written once at the top of an empty NotConvFwRules.txt.
        /// </summary>
        private static string _fwRulesmess =
@"Important Notification 3CX Phone System version 10
--------------------------------------------------
Due to changes in the forwarding rules design and the addition of profiles, some extension rules could not be restored from previous versions to version 9.

This is a list of rules that could not be converted.";

        /// <summary>
        /// Picks the Out of office rules from the unconditional rules. Only WEEKDAYS rules are
        /// used, at most one per call type, and each is widened to all hours and removed from
        /// ruleListTocheck so that SetAwayRules does not see it. Every rule it keeps or creates is
        /// also added to overrideExtRuleList. Returns null for a null list and an empty list when
        /// no weekday rule fits.
        /// </summary>
        private static List<ExtensionRule> SetOutOffRules(List<ExtensionRule> ruleListTocheck, List<ExtensionRule> overrideExtRuleList,
                                                            Extension ext, PhoneSystem ps)
        {
            // ConvertFwRules treats null and empty the same way and falls back to the Away rules.
            if (ruleListTocheck == null)
                return null;

            List<ExtensionRule> newRulesList = new List<ExtensionRule>();

            //Check DND rules if we have any of them we decis in which profiles should we copy them
            if (ruleListTocheck != null)
            {
                // hasExtRule and hasIntRule record which call types are already covered.
                // hasCombCTypeInAwR is set when an all-calls rule was narrowed to fill the one
                // missing side.
                ExtensionRule tRule;
                bool hasExtRule = false;
                bool hasIntRule = false;
                bool hasCombCTypeInAwR = false;
                // i is decremented after each RemoveAt so the loop does not skip the element that
                // slides into the freed slot.
                for (int i = 0; i < ruleListTocheck.Count; i++)
                {
                    tRule = ruleListTocheck[i];

                    // Voicemail rules aimed at another extension are skipped and left in the list.
                    // SetAwayRules skips them too, so they end up in the not-converted report.
                    if (tRule.Forward.To == DestinationType.VOICEMAIL && tRule.Forward.Internal != ext)
                        continue;

                    // Rules with any other hours type are left for SetAwayRules.
                    if (tRule.Conditions.Hours.Type == RuleHoursType.WEEKDAYS)
                    {
                        // A rule is taken only if its call type is not yet covered and the two
                        // sides are not both covered. For example, after an EXTERNAL rule, a
                        // second EXTERNAL rule is skipped, while an INTERNAL or ALL rule is still
                        // taken.
                        if ((!hasExtRule || tRule.Conditions.CallType.Type != RuleCallTypeType.EXTERNAL) &&
                            (!hasIntRule || tRule.Conditions.CallType.Type != RuleCallTypeType.INTERNAL) &&
                            (!hasExtRule || !hasIntRule))
                        {
                            if (tRule.Conditions.CallType.Type == RuleCallTypeType.EXTERNAL)
                                hasExtRule = true;
                            if (tRule.Conditions.CallType.Type == RuleCallTypeType.INTERNAL)
                                hasIntRule = true;

                            // An all-calls rule either fills the missing side or, when neither
                            // side is covered yet, is split in two.
                            if (tRule.Conditions.CallType.Type == RuleCallTypeType.ALL)
                            {
                                // External is already covered, so the all-calls rule is narrowed
                                // to INTERNAL, which completes the pair.
                                if (hasExtRule)
                                {
                                    tRule.Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.INTERNAL);
                                    hasCombCTypeInAwR = true;
                                    hasIntRule = true;
                                }
                                else if (hasIntRule)
                                {
                                    tRule.Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.EXTERNAL);
                                    hasCombCTypeInAwR = true;
                                    hasExtRule = true;
                                }
                                else
                                {
                                    // Neither side is covered: this rule becomes the INTERNAL
                                    // half, and a new unconditional EXTERNAL rule for all hours
                                    // copies its destination to form the other half.
                                    hasExtRule = hasIntRule = true;
                                    tRule.Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.INTERNAL);
                                    ExtensionRule extR = CreateForwardRule(ext, RuleConditionType.UNCOND, RuleHoursType.ALL, RuleCallTypeType.EXTERNAL,
                                                                            ext, DestinationType.VOICEMAIL, ps);
                                    // CreateForwardRule set a voicemail target for the extension;
                                    // these lines overwrite it with the original rule's
                                    // destination. The default Internal or External is kept only
                                    // where the original's value is null.
                                    extR.Forward.To = tRule.Forward.To;

                                    if (tRule.Forward.Internal != null)
                                    {
                                        extR.Forward.Internal = tRule.Forward.Internal;
                                    }
                                    if (tRule.Forward.External != null)
                                    {
                                        extR.Forward.External = tRule.Forward.External;
                                    }

                                    newRulesList.Add(extR);
                                    // The external half enters the result before the original
                                    // rule, which is added further down.
                                    overrideExtRuleList.Add(newRulesList[newRulesList.Count - 1]);
                                    // With both sides covered, the third test in the condition
                                    // above rejects every later rule, although the loop still runs
                                    // to the end.
                                    hasExtRule = hasIntRule = true;
                                }
                            }

                            //Convert to all hours so that no rules from other profiles interfere with the copied rules
                            tRule.Conditions.Hours = ps.GetRuleHourTypeByType(RuleHoursType.ALL);
                            newRulesList.Add(tRule);
                            overrideExtRuleList.Add(tRule);
                            //remove old rule from original list
                            ruleListTocheck.RemoveAt(i--);

                            // The loop stops once an all-calls rule has been narrowed to complete
                            // the pair.
                            if (tRule.Conditions.CallType.Type == RuleCallTypeType.ALL || hasCombCTypeInAwR) //no need to continue
                                break;
                        }
                    }
                }

                // When only one side is covered, the other side gets an unconditional all-hours
                // voicemail rule. For example, a single WEEKDAYS EXTERNAL rule yields that rule
                // widened to ALL hours plus a new INTERNAL voicemail rule.
                if (hasIntRule && !hasExtRule)
                {
                    newRulesList.Add(CreateForwardRule(ext, RuleConditionType.UNCOND,
                                                RuleHoursType.ALL, RuleCallTypeType.EXTERNAL,
                                                ext, DestinationType.VOICEMAIL, ps));
                    overrideExtRuleList.Add(newRulesList[newRulesList.Count - 1]);
                }
                else if (hasExtRule && !hasIntRule)
                {
                    newRulesList.Add(CreateForwardRule(ext, RuleConditionType.UNCOND,
                                                RuleHoursType.ALL, RuleCallTypeType.INTERNAL,
                                                ext, DestinationType.VOICEMAIL, ps));
                    overrideExtRuleList.Add(newRulesList[newRulesList.Count - 1]);
                }
            }

            return newRulesList;
        }

        /// <summary>
        /// Picks the Away rules from the unconditional rules that SetOutOffRules left. OUTOFHOURS
        /// and ALL-hours rules fill one slot per call type, tracked by hasExtCallType and
        /// hasIntCallType. WEEKDAYS rules to the extension's own voicemail fill the awayHas slots.
        /// Taken rules are removed from ruleListTocheck and added to overrideExtRuleList, gaps get
        /// voicemail rules, and a rule whose call type has no weekday or all-hours cover is widened
        /// to all hours.
        /// </summary>
        private static List<ExtensionRule> SetAwayRules(List<ExtensionRule> ruleListTocheck, List<ExtensionRule> overrideExtRuleList,
                                                        Extension ext, PhoneSystem ps)
        {
            if (ruleListTocheck == null)
                return new List<ExtensionRule>(); //must be empty since this part MUST be created

            ExtensionRule tRule;

            bool hasExtCallType = false;
            bool hasIntCallType = false;
            bool hasCombCTypeInAwR = false;
            // awayHasExt and awayHasInt record that an external or an internal rule,
            // respectively, has been placed. The ALL-hours rules set them here, and the WEEKDAYS
            // voicemail rules in the second branch set them too.
            bool awayHasExt = false;
            bool awayHasInt = false;

            // List positions of the rules counted as the internal and external office-hours sides,
            // or -1; they are used at the end to widen those rules to all hours.
            int officeHrsInternalIdx = -1;
            int officeHrsExternalIdx = -1;

            List<ExtensionRule> newRulesList = new List<ExtensionRule>();
            for (int i = 0; i < ruleListTocheck.Count; i++)
            {
                tRule = ruleListTocheck[i];
                // Voicemail rules aimed at another extension are not taken and stay in
                // ruleListTocheck.
                if (tRule.Forward.To == DestinationType.VOICEMAIL && tRule.Forward.Internal != ext)
                    continue;

                // The first family covers rules that apply out of hours or at all hours.
                if (tRule.Conditions.Hours.Type == RuleHoursType.OUTOFHOURS || tRule.Conditions.Hours.Type == RuleHoursType.ALL)
                {
                    // Skips a call type that is already filled, or any rule once both are filled.
                    // For example, after an OUTOFHOURS INTERNAL rule, another INTERNAL rule is
                    // skipped but an EXTERNAL rule is still taken.
                    if ((hasExtCallType && tRule.Conditions.CallType.Type == RuleCallTypeType.EXTERNAL) ||
                        (hasIntCallType && tRule.Conditions.CallType.Type == RuleCallTypeType.INTERNAL) ||
                        (hasExtCallType && hasIntCallType))
                    {
                        continue;
                    }
                    else
                    {
                        // The recorded index is the position tRule will take when it is appended
                        // below.
                        if (tRule.Conditions.CallType.Type == RuleCallTypeType.EXTERNAL)
                        {
                            hasExtCallType = true;
                            officeHrsExternalIdx = newRulesList.Count;
                        }
                        if (tRule.Conditions.CallType.Type == RuleCallTypeType.INTERNAL)
                        {
                            hasIntCallType = true;
                            officeHrsInternalIdx = newRulesList.Count;
                        }
                        // An all-calls rule fills whichever side is missing, or is split when
                        // neither side is filled. In every case it ends the loop through
                        // hasCombCTypeInAwR.
                        if (tRule.Conditions.CallType.Type == RuleCallTypeType.ALL)
                        {
                            if (hasExtCallType)
                            {
                                tRule.Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.INTERNAL);
                                hasCombCTypeInAwR = true;
                                hasIntCallType = true;
                            }
                            else if (hasIntCallType)
                            {
                                tRule.Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.EXTERNAL);
                                hasCombCTypeInAwR = true;
                                hasExtCallType = true;
                            }
                            else
                            {
                                // Split: tRule becomes EXTERNAL, and a new unconditional INTERNAL
                                // rule with the same hours and destination is placed before it.
                                tRule.Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.EXTERNAL);
                                // The hours come from tRule, so an OUTOFHOURS original gives an
                                // OUTOFHOURS internal half.
                                ExtensionRule extR = CreateForwardRule(ext, RuleConditionType.UNCOND, tRule.Conditions.Hours.Type,
                                                                                            RuleCallTypeType.INTERNAL, ext, DestinationType.VOICEMAIL, ps);
                                extR.Forward.To = tRule.Forward.To;

                                if (tRule.Forward.Internal != null)
                                    extR.Forward.Internal = tRule.Forward.Internal;
                                if (tRule.Forward.External != null)
                                    extR.Forward.External = tRule.Forward.External;

                                newRulesList.Add(extR);
                                overrideExtRuleList.Add(newRulesList[newRulesList.Count - 1]);

                                hasExtCallType = hasIntCallType = true;
                                hasCombCTypeInAwR = true;
                                // The two indexes are set to the new rule's position and to the
                                // position tRule takes next.
                                officeHrsExternalIdx = newRulesList.Count - 1;
                                officeHrsInternalIdx = newRulesList.Count;
                            }
                        }

                        // An OUTOFHOURS rule leaves both awayHas flags clear, so a weekday
                        // voicemail rule for that call type can still be taken later.
                        if ((tRule.Conditions.Hours.Type == RuleHoursType.ALL && tRule.Conditions.CallType.Type == RuleCallTypeType.EXTERNAL))
                        {
                            awayHasExt = true;
                        }
                        else if ((tRule.Conditions.Hours.Type == RuleHoursType.ALL && tRule.Conditions.CallType.Type == RuleCallTypeType.INTERNAL))
                        {
                            awayHasInt = true;
                        }
                        else if ((tRule.Conditions.Hours.Type == RuleHoursType.ALL && tRule.Conditions.CallType.Type == RuleCallTypeType.ALL))
                        {
                            awayHasExt = true;
                            awayHasInt = true;
                        }

                        // The rule is appended to both the result and the override list, then
                        // removed from the source list; i-- keeps the loop on the element that
                        // moved into the freed slot.
                        newRulesList.Add(tRule);
                        overrideExtRuleList.Add(tRule);

                        //remove old rule from original list
                        ruleListTocheck.RemoveAt(i--);

                        // A narrowed or split all-calls rule completes both sides, so nothing more
                        // is taken.
                        if (hasCombCTypeInAwR)
                            break;
                    }
                }
                else if (tRule.Conditions.Hours.Type == RuleHoursType.WEEKDAYS && tRule.Forward.To == DestinationType.VOICEMAIL &&
                        tRule.Forward.Internal == ext)
                {
                    // The second family covers WEEKDAYS rules to the extension's own voicemail;
                    // duplicates are checked against the awayHas flags, not the office-hours
                    // flags.
                    if ((awayHasExt && tRule.Conditions.CallType.Type == RuleCallTypeType.EXTERNAL) ||
                        (awayHasInt && tRule.Conditions.CallType.Type == RuleCallTypeType.INTERNAL) ||
                        (awayHasExt && awayHasInt))
                    {
                        continue;
                    }
                    else
                    {
                        if (tRule.Conditions.CallType.Type == RuleCallTypeType.EXTERNAL)
                            awayHasExt = true;
                        if (tRule.Conditions.CallType.Type == RuleCallTypeType.INTERNAL)
                            awayHasInt = true;

                        // Uses the same fill-or-split handling as the first family, but the
                        // INTERNAL half it creates applies on WEEKDAYS.
                        if (tRule.Conditions.CallType.Type == RuleCallTypeType.ALL)
                        {
                            if (awayHasExt)
                            {
                                tRule.Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.INTERNAL);
                                hasCombCTypeInAwR = true;
                                awayHasInt = true;
                            }
                            else if (awayHasInt)
                            {
                                tRule.Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.EXTERNAL);
                                hasCombCTypeInAwR = true;
                                awayHasExt = true;
                            }
                            else
                            {
                                tRule.Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.EXTERNAL);
                                // Unlike the split in the first family, this new half does not
                                // copy tRule's destination; it keeps the extension's own
                                // voicemail, which is also what this branch requires of tRule.
                                newRulesList.Add(CreateForwardRule(ext, RuleConditionType.UNCOND, RuleHoursType.WEEKDAYS,
                                                                            RuleCallTypeType.INTERNAL, ext, DestinationType.VOICEMAIL, ps));
                                overrideExtRuleList.Add(newRulesList[newRulesList.Count - 1]);

                                awayHasInt = awayHasExt = true;
                                hasCombCTypeInAwR = true;
                            }
                        }

                        newRulesList.Add(tRule);
                        overrideExtRuleList.Add(tRule);
                        //remove old rule from original list
                        ruleListTocheck.RemoveAt(i--);

                        if (hasCombCTypeInAwR)
                            break;
                    }
                }
                if (newRulesList.Count == 4) //we have 4 possible combinations for office hours + weekdays
                    break;
            }

            // Only the internal office-hours side was filled, so the external side gets an
            // unconditional voicemail rule: OUTOFHOURS when a weekday external voicemail rule was
            // already taken, ALL otherwise.
            if (hasIntCallType && !hasExtCallType)
            {
                officeHrsExternalIdx = newRulesList.Count;
                newRulesList.Add(CreateForwardRule(ext, RuleConditionType.UNCOND, awayHasExt ? RuleHoursType.OUTOFHOURS : RuleHoursType.ALL,
                                                                RuleCallTypeType.EXTERNAL, ext, DestinationType.VOICEMAIL, ps));
                overrideExtRuleList.Add(newRulesList[newRulesList.Count - 1]);
            }
            else if (!hasIntCallType && hasExtCallType)
            {
                // Mirror case for a missing internal side: the same hours choice is made from
                // awayHasInt.
                officeHrsInternalIdx = newRulesList.Count;
                newRulesList.Add(CreateForwardRule(ext, RuleConditionType.UNCOND, awayHasInt ? RuleHoursType.OUTOFHOURS : RuleHoursType.ALL,
                                                                RuleCallTypeType.INTERNAL, ext, DestinationType.VOICEMAIL, ps));
                overrideExtRuleList.Add(newRulesList[newRulesList.Count - 1]);
            }

            // When no weekday or all-hours rule covers internal calls, the rule at
            // officeHrsInternalIdx is widened to ALL hours. For example, a single OUTOFHOURS
            // INTERNAL rule ends as INTERNAL at ALL hours, next to a created EXTERNAL rule at ALL
            // hours.
            if (!awayHasInt && newRulesList.Count > officeHrsInternalIdx && officeHrsInternalIdx >= 0 &&
                newRulesList[officeHrsInternalIdx].Conditions.Hours.Type != RuleHoursType.ALL)
            {
                newRulesList[officeHrsInternalIdx].Conditions.Hours = ps.GetRuleHourTypeByType(RuleHoursType.ALL);
            }

            // Same widening for the external side; the bounds checks skip it when no index was
            // recorded.
            if (!awayHasExt && newRulesList.Count > officeHrsExternalIdx && officeHrsExternalIdx >= 0 &&
                newRulesList[officeHrsExternalIdx].Conditions.Hours.Type != RuleHoursType.ALL)
            {
                newRulesList[officeHrsExternalIdx].Conditions.Hours = ps.GetRuleHourTypeByType(RuleHoursType.ALL);
            }

            return newRulesList;
        }

        /// <summary>
        /// Chooses which rules of one condition go into the Available profile. A usable rule covers
        /// all hours and does not forward to CELL, HOME or another extension's voicemail. The first
        /// all-calls rule wins outright; otherwise the first external and first internal rules are
        /// taken, and a missing side is filled with a condType voicemail rule. Every other rule
        /// goes to notConvRuleList, and a null list adds nothing.
        /// </summary>
        private static void CheckAndCreateAvRules(List<ExtensionRule> avRuleList, List<ExtensionRule> ruleList,
                                              RuleConditionType condType, List<ExtensionRule> overrideExtRuleList, 
                                              List<ExtensionRule> notConvRuleList, Extension ext, PhoneSystem ps)
        {
            if (avRuleList != null)
            {
                // Holds the first rule seen for each call type; later duplicates are reported
                // instead of kept.
                ExtensionRule anyCallUnavailRule = null;
                ExtensionRule extCallUnavailRule = null;
                ExtensionRule intCallUnavailRule = null;

                foreach (ExtensionRule r in avRuleList)
                {
                    // Cell and home forwards and rules to another extension's voicemail cannot be
                    // carried into the profile.
                    if (r.Forward.To == DestinationType.CELL || r.Forward.To == DestinationType.HOME ||
                        (r.Forward.To == DestinationType.VOICEMAIL && r.Forward.Internal != ext))
                    {
                        notConvRuleList.Add(r);
                    }
                    else if (r.Conditions.Hours.Type != RuleHoursType.ALL)
                    {
                        // Rules limited to some hours are reported as not converted.
                        notConvRuleList.Add(r);
                    }
                    //av rule found
                    else if (r.Conditions.CallType.Type == RuleCallTypeType.ALL)
                    {
                        if (anyCallUnavailRule != null)
                            notConvRuleList.Add(r);
                        else
                            anyCallUnavailRule = r;
                    }
                    else if (r.Conditions.CallType.Type == RuleCallTypeType.INTERNAL)
                    {
                        if (intCallUnavailRule != null)
                            notConvRuleList.Add(r);
                        else
                            intCallUnavailRule = r;
                    }
                    else
                    {
                        // Any call type other than ALL and INTERNAL is handled as external here.
                        if (extCallUnavailRule != null)
                            notConvRuleList.Add(r);
                        else
                            extCallUnavailRule = r;
                    }
                }

                //Better than busy since it is for any call
                if (anyCallUnavailRule != null)
                {
                    // This call appends 0, 1 or 2 rules, and ConvertFwRules compares counts before
                    // and after to see whether the condition produced anything. When an all-calls
                    // rule is present, the narrower external and internal rules are reported
                    // instead.
                    ruleList.Add(anyCallUnavailRule);
                    overrideExtRuleList.Add(anyCallUnavailRule);
                    //Any call applys other rules are ignorde
                    if (extCallUnavailRule != null)
                        notConvRuleList.Add(extCallUnavailRule);
                    if (intCallUnavailRule != null)
                        notConvRuleList.Add(intCallUnavailRule);
                }
                else if (intCallUnavailRule != null || extCallUnavailRule != null)
                {
                    //add external
                    if (extCallUnavailRule != null)
                    {
                        // External is always appended before internal, so the order within the
                        // pair is fixed.
                        ruleList.Add(extCallUnavailRule);
                        overrideExtRuleList.Add(extCallUnavailRule);
                    }
                    else
                    {
                        // A missing external side gets a voicemail rule for external calls under
                        // the same condition. For example, a lone INTERNAL busy rule yields a
                        // created EXTERNAL busy voicemail rule followed by the original.
                        ExtensionRule r = CreateForwardRule(ext, condType, RuleHoursType.ALL, RuleCallTypeType.EXTERNAL, ext, DestinationType.VOICEMAIL, ps);
                        ruleList.Add(r);
                        overrideExtRuleList.Add(r);
                    }

                    //add internal
                    if (intCallUnavailRule != null)
                    {
                        ruleList.Add(intCallUnavailRule);
                        overrideExtRuleList.Add(intCallUnavailRule);
                    }
                    else
                    {
                        ExtensionRule r = CreateForwardRule(ext, condType, RuleHoursType.ALL, RuleCallTypeType.INTERNAL, ext, DestinationType.VOICEMAIL, ps);
                        ruleList.Add(r);
                        overrideExtRuleList.Add(r);
                    }
                }
            }
        }

        /// <summary>
        /// Finds or creates a NUMBER-type property on the extension and saves it when its value
        /// differs from val. Returns true only when the property had to be created on the final
        /// attempt. On a first failure it retries once with throwEx set, so a second failure is
        /// thrown to the caller.
        /// </summary>
        internal static bool CreateOrUpdateProp(Extension ext, string propName, string descr, string val, params bool[] throwEx)
        {
            bool success = false;
            try
            {
                DNProperty r = ext.GetPropertyByName(propName);
                if (r == null)
                {
                    r = ext.CreateProperty();
                    r.Name = propName;
                    r.Description = descr;
                    r.Type = PropertyType.NUMBER;
                    success = true;
                }
                // Values are compared as strings, and Save runs only when the value really
                // changes.
                if (r.Value != val)
                {
                    r.Value = val;
                    r.Save();
                }
            }
            catch (Exception ex)
            {
                // Any argument in throwEx, even false, marks the call as the retry, so the error
                // propagates.
                if (throwEx.Length > 0)
                    throw ex;

                // The retry follows ext.Refresh and passes true, so at most two attempts are made.
                ext.Refresh();
                success = CreateOrUpdateProp(ext, propName, descr, val, true);
            }

            return success;
        }

        #region Tools

        /// <summary>
        /// Compares the leading digits of restoredVers with versToCompare and returns true when
        /// they are less than or equal. When restoredVers has more digits, integer division cuts it
        /// to the digit count of versToCompare, plus one extra digit when _bigVerNo is 10 or more.
        /// </summary>
        internal static bool IsGreaterOrEqThanRestoredVers(ushort _bigVerNo, long restoredVers, long versToCompare)
        {
            int extraLen = 0;

            if (_bigVerNo >= 10)
                extraLen = 1;

            long comparedV = restoredVers;
            // For example, restoredVers 123456 against 123: with _bigVerNo 9 it is divided by 1000
            // to 123, giving true; with _bigVerNo 12 it is divided by 100 to 1234, giving false. A
            // restoredVers with no more digits than versToCompare is compared as it is.
            if (restoredVers.ToString().Length > versToCompare.ToString().Length)
                comparedV = (int)(restoredVers / Math.Pow(10, (restoredVers.ToString().Length - versToCompare.ToString().Length - extraLen)));

            if (comparedV <= versToCompare)
                return true;

            return false;
        }
        #endregion

        #region Restore park parameter
        /// <summary>
        /// Sets ECHOTEST to *777, creating the parameter if it is missing, then creates park
        /// extensions *777 and SP0 to SP9 on the first tenant. Each park extension is saved
        /// separately, so one failed number does not stop the rest.
        /// </summary>
        internal static void CreateSpParkExtensions()
        {
            //81757:  A new way to fix restore of park extensions, for version smaller than 12
            try
            {
                PhoneSystem ps = PhoneSystem.Root;

                //81757: Fix the default value for echotest parameter and create all park extensions
                Parameter echotestPrm = ps.GetParameterByName("ECHOTEST");
                if (echotestPrm == null)
                {
                    echotestPrm = ps.CreateParameter();
                    echotestPrm.Name = "ECHOTEST";
                    echotestPrm.Description = "Echo Test Extension used to test echo, delay and round trip timing";
                    echotestPrm.Type = TCX.Configuration.ParameterType.NUMBER;
                }

                // The value is written and saved even when the parameter already existed.
                echotestPrm.Value = "*777";
                echotestPrm.Save();

                // Only the first tenant is used; an empty tenant list fails at this index, and the
                // outer catch logs the error.
                Tenant currT = ps.GetTenants()[0];

                SaveParkExt("*777", currT);
                SaveParkExt("SP0", currT);
                SaveParkExt("SP1", currT);
                SaveParkExt("SP2", currT);
                SaveParkExt("SP3", currT);
                SaveParkExt("SP4", currT);
                SaveParkExt("SP5", currT);
                SaveParkExt("SP6", currT);
                SaveParkExt("SP7", currT);
                SaveParkExt("SP8", currT);
                SaveParkExt("SP9", currT);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("An error occurred while writing the park extensions for sp"));
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Creates and saves a new park extension with the given number without looking for an
        /// existing one first; errors are logged and swallowed.
        /// </summary>
        public static void SaveParkExt(string prValue, Tenant tenant)
        {
            try
            {
                ParkExtension parkExt = tenant.CreateParkExtension();
                parkExt.Number = prValue;
                parkExt.Save();
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("An error occurred while saving the sp park extension: {0}", prValue));
                Log.Exception(ex);
            }
        }
        #endregion

        #region 
        /// <summary>
        /// Parses a trimmed integer. An empty string gives int.MinValue, and anything unparsable
        /// gives 0, including null (whose Trim throws inside the try), a string of spaces and
        /// values beyond the int range. For example, " 42 " gives 42, while "abc" and "99999999999"
        /// give 0, the same as a parsed "0".
        /// </summary>
        public static int StringToInt(string str)
        {
            Log.Info("Begin convert string to int");
            if (str == string.Empty)
            {
                return int.MinValue;
            }
            int value = int.MinValue;

            try
            {
                value = int.Parse(str.Trim());
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                Log.Info("End convert string to int");
            }

            return value;
        }
        #endregion

        #region Generate Phone book

        /// <summary>
        /// Regenerates the shared phonebook files in the provisioning folder: a CSV through
        /// aastraStream and six XML files, one for each writer in streamDict. Named extensions and
        /// all tenant phonebook entries are merged, sorted by full name and written to every file
        /// in one pass. SavePersPhoneBook then writes per-device files. Any error is logged and
        /// ends the run.
        /// </summary>
        public static void GeneratePhonebook(Tenant tenant)
        {
            try
            {
                // A UTF8Encoding created without arguments emits no byte order mark, so the XML
                // files start without one.
                Encoding enc = new UTF8Encoding();
                String provisioningPath = Path.Combine(AppPath, @"Data\Http\Interface\provisioning");

                // StreamWriter on a path overwrites any existing file and writes UTF-8 by default.
                StreamWriter aastraStream = new StreamWriter(Path.Combine(provisioningPath, "aastra_phonebook.csv"));

                // The keys are only labels for the writers; XmlTextWriter on a path also replaces
                // any existing file.
                Dictionary<string, XmlTextWriter> streamDict = new Dictionary<string, XmlTextWriter>();
                streamDict["grandStreamXml"] = new XmlTextWriter(Path.Combine(provisioningPath, "gs_phonebook.xml"), enc);
                streamDict["snomXml"] = new XmlTextWriter(Path.Combine(provisioningPath, "snom_phonebook.xml"), enc);
                streamDict["polycomXml"] = new XmlTextWriter(Path.Combine(provisioningPath, "000000000000-directory.xml"), enc);
                streamDict["yealinkXml"] = new XmlTextWriter(Path.Combine(provisioningPath, "yealink_phonebook.xml"), enc);
                streamDict["ciscoXml"] = new XmlTextWriter(Path.Combine(provisioningPath, "cisco_phonebook.xml"), enc);
                streamDict["tcxPhone"] = new XmlTextWriter(Path.Combine(provisioningPath, "3CXPhone-directory.xml"), enc);


                // The polycomXml document opens two nested elements, directory and item_list,
                // which is why it gets one extra WriteEndElement after the entries.
                streamDict["polycomXml"].Formatting = Formatting.Indented;
                streamDict["polycomXml"].WriteStartDocument();
                streamDict["polycomXml"].WriteComment(@"$RCSfile: 000000000000-directory~.xml,v $  $Revision: 1.3 $ ");
                streamDict["polycomXml"].WriteStartElement("directory");
                streamDict["polycomXml"].WriteStartElement("item_list");

                streamDict["grandStreamXml"].Formatting = Formatting.Indented;
                streamDict["grandStreamXml"].WriteStartDocument();
                streamDict["grandStreamXml"].WriteStartElement("AddressBook");

                streamDict["snomXml"].Formatting = Formatting.Indented;
                streamDict["snomXml"].WriteStartDocument();
                streamDict["snomXml"].WriteStartElement("tbook");

                streamDict["yealinkXml"].Formatting = Formatting.Indented;
                streamDict["yealinkXml"].WriteStartDocument();
                // The yealinkXml root carries a clearlight attribute and fixed Title and Prompt
                // children before any entries.
                streamDict["yealinkXml"].WriteStartElement("XXXIPPhoneDirectory");
                streamDict["yealinkXml"].WriteAttributeString("clearlight", "true");
                streamDict["yealinkXml"].WriteElementString("Title", "Phonelist");
                streamDict["yealinkXml"].WriteElementString("Prompt", "Prompt");

                streamDict["ciscoXml"].Formatting = Formatting.Indented;
                streamDict["ciscoXml"].WriteStartDocument();
                streamDict["ciscoXml"].WriteStartElement("CiscoIPPhoneDirectory");

                streamDict["tcxPhone"].Formatting = Formatting.Indented;
                streamDict["tcxPhone"].WriteStartDocument();
                streamDict["tcxPhone"].WriteStartElement("tbook");

                TCX.Configuration.Extension[] extArray = tenant.GetExtensions();
                int cnt = 0;
                List<PhoneBookObj> phoneBook = new List<PhoneBookObj>();
                foreach (Extension tmpExt in extArray)
                {
                    // Extensions whose first and last names are both blank are left out of the
                    // shared phonebook.
                    if (tmpExt.FirstName.Trim() == string.Empty && tmpExt.LastName.Trim() == string.Empty)
                    {
                        continue;
                    }

                    // Extension entries keep their number untrimmed and carry the email address;
                    // phonebook entries below get a trimmed number and no email.
                    phoneBook.Add(new PhoneBookObj(tmpExt.FirstName, tmpExt.LastName, tmpExt.Number, tmpExt.EmailAddress));
                }

                TCX.Configuration.PhoneBookEntry[] phoneArray = tenant.GetPhoneBookEntries();
                foreach (PhoneBookEntry ph in phoneArray)
                {
                    phoneBook.Add(new PhoneBookObj(ph.FirstName, ph.LastName, ph.PhoneNumber.Trim(), string.Empty));
                }

                // Sorting by trimmed FullName through ComparePhoneObj interleaves extensions and
                // phonebook entries alphabetically.
                phoneBook.Sort(ComparePhoneObj<PhoneBookObj>);

                foreach (PhoneBookObj phObj in phoneBook)
                {
                    // cnt is pre-incremented, so the first entry gets 1; it becomes the sd value
                    // of the polycomXml items.
                    SavePhoneBookEntry(streamDict, aastraStream, phObj, ++cnt);
                }


                // Closes item_list; the loop below then closes the root element of every document,
                // including directory for polycomXml.
                streamDict["polycomXml"].WriteEndElement();

                // Closing each XmlTextWriter flushes and closes its file.
                foreach (KeyValuePair<string, XmlTextWriter> pair in streamDict)
                {
                    pair.Value.WriteEndElement();
                    pair.Value.Close();
                }

                aastraStream.Flush();
                aastraStream.Close();

                // Runs after the shared files are closed and uses the sorted list as the starting
                // point for each personal file.
                SavePersPhoneBook(provisioningPath, phoneBook, enc, tenant);
            }
            catch (Exception e)
            {
                Log.Error("An error ocurred while generating the phone book");
                Log.Exception(e);
            }
        }

        /// <summary>
        /// The type parameter is itself named PhoneBookObj and hides the class, so the body casts
        /// with the full namespace name to reach FullName. String.Compare on the trimmed full names
        /// is culture-sensitive.
        /// </summary>
        private static int ComparePhoneObj<PhoneBookObj>(PhoneBookObj x, PhoneBookObj y)
        {
            string n1 = (x as BackupAndRestoreDb.PhoneBookObj).FullName.Trim();

            string n2 = (y as BackupAndRestoreDb.PhoneBookObj).FullName.Trim();

            return String.Compare(n1, n2);
        }

        /// <summary>
        /// Writes one contact to all seven open documents; the caller opens the root elements
        /// beforehand and closes them afterwards. count becomes the polycomXml sd value.
        /// </summary>
        public static void SavePhoneBookEntry(Dictionary<string, XmlTextWriter> streamDict,
                                                    StreamWriter astraStream, PhoneBookObj phObj, int count)
        {
            // CSV line: first and last name joined by a space, then a comma and the number.
            astraStream.WriteLine(phObj.FName + " " + phObj.LName + "," + phObj.PhoneNo);

            // Each Contact holds the last and first name plus a Phone element with the number and
            // accountindex 0.
            streamDict["grandStreamXml"].WriteStartElement("Contact");
            streamDict["grandStreamXml"].WriteElementString("LastName", phObj.LName);
            streamDict["grandStreamXml"].WriteElementString("FirstName", phObj.FName);
            streamDict["grandStreamXml"].WriteStartElement("Phone");
            streamDict["grandStreamXml"].WriteElementString("phonenumber", phObj.PhoneNo);
            streamDict["grandStreamXml"].WriteElementString("accountindex", "0");
            streamDict["grandStreamXml"].WriteEndElement();
            streamDict["grandStreamXml"].WriteEndElement();

            streamDict["snomXml"].WriteStartElement("item");
            streamDict["snomXml"].WriteAttributeString("context", "active");
            streamDict["snomXml"].WriteAttributeString("type", "colleagues");
            // The snomXml name puts the last name first, and the space appears only when both
            // parts are non-empty. For example, last X and first Y give X Y, while an empty last
            // name and first Y give Y.
            if (phObj.LName != string.Empty && phObj.FName != string.Empty)
            {
                streamDict["snomXml"].WriteElementString("name", phObj.LName + " " + phObj.FName);
            }
            else
            {
                streamDict["snomXml"].WriteElementString("name", phObj.LName + phObj.FName);
            }
            streamDict["snomXml"].WriteElementString("number", phObj.PhoneNo);
            // An empty search element is written for each item.
            streamDict["snomXml"].WriteStartElement("search");
            streamDict["snomXml"].WriteEndElement();
            streamDict["snomXml"].WriteEndElement();

            streamDict["polycomXml"].WriteStartElement("item");
            streamDict["polycomXml"].WriteElementString("ln", phObj.LName);
            streamDict["polycomXml"].WriteElementString("fn", phObj.FName);
            streamDict["polycomXml"].WriteElementString("ct", phObj.PhoneNo);
            streamDict["polycomXml"].WriteElementString("sd", count.ToString());
            streamDict["polycomXml"].WriteElementString("rt", "3");
            // WriteElementString with a null value writes an empty dc element.
            streamDict["polycomXml"].WriteElementString("dc", null);
            streamDict["polycomXml"].WriteElementString("ad", "0");
            streamDict["polycomXml"].WriteElementString("ar", "0");
            streamDict["polycomXml"].WriteElementString("bw", "1");
            streamDict["polycomXml"].WriteElementString("bb", "0");
            streamDict["polycomXml"].WriteEndElement();

            // The ciscoXml and yealinkXml entries are built side by side, with the same Name rule
            // as snomXml and the same Telephone value.
            streamDict["ciscoXml"].WriteStartElement("DirectoryEntry");
            streamDict["yealinkXml"].WriteStartElement("DirectoryEntry");
            if (phObj.LName != string.Empty && phObj.FName != string.Empty)
            {
                streamDict["yealinkXml"].WriteElementString("Name", phObj.LName + " " + phObj.FName);
                streamDict["ciscoXml"].WriteElementString("Name", phObj.LName + " " + phObj.FName);
            }
            else
            {
                streamDict["yealinkXml"].WriteElementString("Name", phObj.LName + phObj.FName);
                streamDict["ciscoXml"].WriteElementString("Name", phObj.LName + phObj.FName);
            }
            streamDict["yealinkXml"].WriteElementString("Telephone", phObj.PhoneNo);
            streamDict["yealinkXml"].WriteEndElement();
            streamDict["ciscoXml"].WriteElementString("Telephone", phObj.PhoneNo);
            streamDict["ciscoXml"].WriteEndElement();

            // tcxPhone gets the full contact: number, FullName as the display name, both name
            // parts, email (empty for phonebook entries) and an empty PictureURL.
            streamDict["tcxPhone"].WriteStartElement("contact");
            streamDict["tcxPhone"].WriteElementString("Number", phObj.PhoneNo);
            streamDict["tcxPhone"].WriteElementString("DisplayName", phObj.FullName);
            streamDict["tcxPhone"].WriteElementString("FirstName", phObj.FName);
            streamDict["tcxPhone"].WriteElementString("LastName", phObj.LName);
            streamDict["tcxPhone"].WriteElementString("eMail", phObj.Email);
            streamDict["tcxPhone"].WriteElementString("PictureURL", string.Empty);
            streamDict["tcxPhone"].WriteEndElement();
        }

        /// <summary>
        /// Handles each extension that has personal phonebook entries and whose first phone device
        /// template name passes the case-insensitive substring test. For each one it writes an
        /// item-list directory file named after that device's MAC. The file holds the shared list
        /// plus the personal entries, or only the personal entries when the PERS_PHBK_ONLY
        /// parameter is 1.
        /// </summary>
        private static void SavePersPhoneBook(String provisioningPath, List<PhoneBookObj> sharedPhoneBookList, Encoding enc, Tenant tenant)
        {
            Extension[] extensions = tenant.GetExtensions();
            PhoneBookEntry[] personalPhoneBook;
            string persEntiresPath;

            foreach (Extension ext in extensions)
            {
                personalPhoneBook = ext.GetPhoneBookEntries();
                // The tests run left to right, so PhoneDevices[0] is read only when the device
                // array is non-empty; ToLower makes the template test case-insensitive.
                if (personalPhoneBook.Length > 0 && ext.PhoneDevices.Length > 0 &&
                    ext.PhoneDevices[0].TemplateFilename.ToLower().Contains(@"polycom"))
                {
                    // The file name is the device MAC followed by -directory.xml, the same suffix
                    // the shared 000000000000-directory.xml uses.
                    persEntiresPath = Path.Combine(provisioningPath, string.Format(@"{0}-directory.xml", 
                                                    ext.PhoneDevices[0].MAC));

                    if (personalPhoneBook.Length > 0 || File.Exists(persEntiresPath))
                    {
                        // Each extension's file starts from its own copy of the shared list.
                        List<PhoneBookObj> phoneBookList = new List<PhoneBookObj>(sharedPhoneBookList);
                        Parameter persOnlyParam = PhoneSystem.Root.GetParameterByName("PERS_PHBK_ONLY");

                        // Only the exact text 1 switches to personal-only, and a missing parameter
                        // keeps the shared entries.
                        if (persOnlyParam != null && persOnlyParam.Value.Equals("1"))
                            phoneBookList.Clear(); //show only this users personal phonebook if parameter was enabled

                        foreach (PhoneBookEntry ent in personalPhoneBook)
                        {
                            // Personal entries get trimmed numbers and no email, and the merged
                            // list is then re-sorted by name.
                            phoneBookList.Add(new PhoneBookObj(ent.FirstName, ent.LastName, ent.PhoneNumber.Trim(), string.Empty));
                        }

                        phoneBookList.Sort(ComparePhoneObj<PhoneBookObj>);

                        // Uses the same layout as the shared polycomXml file: a comment, then
                        // directory, item_list and one item per contact.
                        XmlTextWriter entryWriter = new XmlTextWriter(persEntiresPath, enc);
                        entryWriter.Formatting = Formatting.Indented;
                        entryWriter.WriteStartDocument();
                        entryWriter.WriteComment(@"$RCSfile: 000000000000-directory~.xml,v $  $Revision: 1.3 $ ");
                        entryWriter.WriteStartElement("directory");
                        entryWriter.WriteStartElement("item_list");

                        // Numbering restarts at 1 for each personal file, so the sd values follow
                        // this file's own sorted order.
                        int count = 0;
                        foreach (PhoneBookObj pr in phoneBookList)
                        {
                            ++count;

                            entryWriter.WriteStartElement("item");
                            entryWriter.WriteElementString("ln", pr.LName);
                            entryWriter.WriteElementString("fn", pr.FName);
                            entryWriter.WriteElementString("ct", pr.PhoneNo);
                            entryWriter.WriteElementString("sd", count.ToString());
                            entryWriter.WriteElementString("rt", "3");
                            entryWriter.WriteElementString("dc", null);
                            entryWriter.WriteElementString("ad", "0");
                            entryWriter.WriteElementString("ar", "0");
                            entryWriter.WriteElementString("bw", "1");
                            entryWriter.WriteElementString("bb", "0");
                            entryWriter.WriteEndElement();
                        }

                        // Closes item_list and directory before the writer is closed.
                        entryWriter.WriteEndElement();
                        entryWriter.WriteEndElement();
                        entryWriter.Close();

                        try
                        {
                            if (phoneBookList.Count == 0)
                                File.Delete(persEntiresPath);
                        } catch{}
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// An exact string match against the cached local IPv4 list, so callers trim values first;
        /// a host name or an address with extra text never matches.
        /// </summary>
        internal static bool IsLocalIP(string ip)
        {
           return LocalIps.Contains(ip);
        }

        /// <summary>
        /// Filled once by LocalIps and never rebuilt, so address changes after the first use are
        /// not seen.
        /// </summary>
        private static List<string> sLocalIPs = null;
        /// <summary>
        /// Builds the list of this machine's IPv4 addresses as text on first use. Addresses
        /// starting with 127 are left out, and those starting with 169 go at the end, so
        /// LocalIps[0] is a non-169 address whenever one exists. Network interfaces are read first;
        /// if that throws, the DNS entry for the local host is used instead.
        /// </summary>
        private static List<string> LocalIps
        {
            get
            {
                if (sLocalIPs == null)
                {
                    sLocalIPs = new List<string>();
                    List<string> apipaIps = null;
                    try
                    {
                        // Every interface is read whatever its status; only the address family and
                        // the text prefix filter the addresses.
                        NetworkInterface[] netInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                        foreach (NetworkInterface tInt in netInterfaces)
                        {
                            IPInterfaceProperties properties = tInt.GetIPProperties();

                            foreach (UnicastIPAddressInformation unicastAddr in properties.UnicastAddresses)
                            {
                                // The prefix tests work on text: 127 removes loopback addresses,
                                // and 169 catches every address whose first octet is 169.
                                if (unicastAddr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                    !unicastAddr.Address.ToString().StartsWith("127"))
                                {
                                    if (unicastAddr.Address.ToString().StartsWith("169"))
                                    {
                                        if (apipaIps == null)
                                            apipaIps = new List<string>();

                                        apipaIps.Add(unicastAddr.Address.ToString());
                                    }
                                    else
                                    {
                                        sLocalIPs.Add(unicastAddr.Address.ToString());
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Fallback when interface enumeration throws: the non-169 list is cleared
                        // and rebuilt from the local host's DNS addresses with the same filters.
                        try
                        {
                            sLocalIPs.Clear();
                            IPHostEntry host;
                            // Dns.GetHostEntry with an empty string resolves the local host.
                            host = Dns.GetHostEntry(String.Empty);

                            foreach (IPAddress ip in host.AddressList)
                                if (ip.AddressFamily == AddressFamily.InterNetwork && !ip.ToString().StartsWith("127"))
                                {
                                    if (ip.ToString().StartsWith("169"))
                                    {
                                        if (apipaIps == null)
                                            apipaIps = new List<string>();

                                        apipaIps.Add(ip.ToString());
                                    }
                                    else
                                    {
                                        sLocalIPs.Add(ip.ToString());
                                    }
                                }
                        }
                        catch { }
                    }

                    // Addresses starting with 169 are appended last, after every other address
                    // found.
                    if (apipaIps != null)
                        sLocalIPs.AddRange(apipaIps);
                }

                return sLocalIPs;
            }
        }

        internal static string FirstAvIp
        {
            get
            {
                if (LocalIps.Count == 1)
                    return LocalIps[0];

                try
                {
                    // An error while reading the parameter is logged, and the choice falls through
                    // to the list.
                    Parameter defIp = PhoneSystem.Root.GetParameterByName("DEFAULTLOCALIP");

                    if (defIp != null && IsLocalIP(defIp.Value))//works with DEFAULTLOCALIP_CFGCHGF
                    {
                        return defIp.Value;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("An error occurred while trying to obtain the default local IP. Continue by taking the first available IP");
                    Log.Exception(ex);
                }

                if (LocalIps.Count > 0)
                    return LocalIps[0];

                // Reached only when no local IPv4 address was found at all.
                return "127.0.0.1";
            }
        }

        /// <summary>
        /// Five minutes, used for every stop and start wait.
        /// </summary>
        private static TimeSpan sWaitTimeout = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Stops the services that depend on the configuration service, stops the service itself,
        /// then starts it and waits for Running. Dependent services stopped here are not started
        /// again by this method. Any failure, including a wait that times out, is logged and ends
        /// the attempt.
        /// </summary>
        internal static void RestartConfSrv()
        {
            try
            {
                ServiceController service = new ServiceController(ConfSrvName);
                // When CanStop is false, the stop steps are skipped and the service goes straight
                // to the start.
                if (service.CanStop)
                {
                    if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.Paused)
                    {
                        //stop dependent
                        Log.Info("Stopping 3CX Configuration service dependent services");
                        // Dependents are stopped first, so the service is not stopped while
                        // services that depend on it are still running.
                        StopDependentServices(service);
                        //stop 3cx cfgserv
                        Log.Info("Stopping 3CX Configuration service");
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, sWaitTimeout);
                
                    }
                }
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    Log.Info("3CX Configuration service stopped successfully");
                    service.Start();
                }
                else
                {
                    Log.Info("3CX Configuration service could not be stopped. Try starting again");
                    // Start is called even when the stop did not finish; if the service is still
                    // running, Start throws and the catch logs the error.
                    service.Start();
                }
                    
                // Waits up to sWaitTimeout for Running; a timeout throws and is logged like any
                // other error.
                service.WaitForStatus(ServiceControllerStatus.Running, sWaitTimeout);

            }
            catch (Exception ex)
            {
                Log.Error("An error appeared while restarting 3CX Configuration service");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Stops each running or paused direct dependent of mainSrv and waits for it. A dependent
        /// that cannot be stopped, or that fails, is logged, and the loop moves on to the next one.
        /// </summary>
        private static void StopDependentServices(ServiceController mainSrv)
        {
            foreach (ServiceController service in mainSrv.DependentServices)
            {
                try
                {
                    service.Refresh();
                    if (service.CanStop)
                    {
                        if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.Paused)
                        {
                            Log.Info(string.Format("Stopping service: {0}", service.DisplayName));
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, sWaitTimeout);
                            Log.Info(string.Format("Service stopped successfully: {0}", service.DisplayName));
                            // continue skips the could-not-stop message below, which is logged for
                            // every dependent that was not stoppable, running or paused.
                            continue;
                        }
                    }
                    Log.Info(string.Format("The following service could not be stopped : {0} because its status is : {1}", service.DisplayName, service.Status));
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("An error occurred while stopping the following service: {0}", service.DisplayName));
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// When the extension's first phone device points at an interface that is not a local
        /// address, the device list is replaced by one new device with Interface set to FirstAvIp.
        /// The new device copies the MAC, template, provisioning file names and busy lamp fields.
        /// Extensions without devices are left untouched.
        /// </summary>
        internal static void CheckAndUpdateProvIp(Extension ext)
        {
            if (ext.PhoneDevices.Length > 0)
            {
                try
                {
                    // The interface is trimmed before the exact-match lookup in IsLocalIP.
                    if (!IsLocalIP(ext.PhoneDevices[0].Interface.Trim()))
                    {
                        Log.Info(string.Format("Changing provisioning ip for extension: {0}", ext.Number));
                        // The old fields are read before PhoneDevices is replaced, because the
                        // copies are built from them.
                        BusyLampField[] fields = ext.PhoneDevices[0].BusyLampFields;
                        PhoneDevice[] pDevs = new PhoneDevice[1];
                        pDevs[0] = ext.CreatePhoneDevice();
                        pDevs[0].MAC = ext.PhoneDevices[0].MAC;
                        pDevs[0].Interface = FirstAvIp;
                        pDevs[0].TemplateFilename = ext.PhoneDevices[0].TemplateFilename;
                        pDevs[0].ProvisioningFilename = ext.PhoneDevices[0].ProvisioningFilename;
                        pDevs[0].ProvisioningFilename2 = ext.PhoneDevices[0].ProvisioningFilename2;

                        // Each field is recreated on the new device, copying only its Extension
                        // and Number.
                        BusyLampField[] newF = new BusyLampField[fields.Length];
                        for (int ii = 0; ii < newF.Length; ii++ )
                        {
                            newF[ii] = pDevs[0].CreateBusyLampField();
                            newF[ii].Extension = fields[ii].Extension;
                            newF[ii].Number= fields[ii].Number;
                        }
                        pDevs[0].BusyLampFields = newF;
                        // Assigning a new one-element array drops any devices after the first;
                        // ext.Save then persists the change.
                        ext.PhoneDevices = pDevs;
                        ext.Save();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("An error occurred while changing the general provisioning ip for extension: {0}", ext.Number));
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Rewrites the PBXIP property to FirstAvIp when the property exists and holds an address
        /// that is not local; an extension without the property is left alone.
        /// </summary>
        internal static void CheckAndUpdateTcxProvIp(Extension ext)
        {
            try
            {
                ext.Refresh();
                DNProperty tcxProvIp = ext.GetPropertyByName("PBXIP"); 
                if (tcxProvIp != null && !IsLocalIP(tcxProvIp.Value.Trim()))
                {
                    Log.Info(string.Format("Changing 3cx provisioning ip for extension: {0}", ext.Number));
                    // CreateOrUpdateProp saves only when the value changes and retries once on
                    // failure.
                    CreateOrUpdateProp(ext, "PBXIP", "Pbx ip for 3CX Phone/Assistant provisioning", FirstAvIp);
                }
                
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while trying to update the local 3cx ip used for 3cx phone provisioning");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Points a TunnelBridge provider's STUN host at FirstAvIp when it holds a non-local
        /// address. The provider is changed in memory only, since no Save is called here.
        /// </summary>
        internal static void CheckAndUpdateStunSrvIP(VoipProvider provider)
        {
            try
            {
                // Other provider types and an empty host are left unchanged.
                if (provider.Type == GatewayType.TunnelBridge && provider.StunServerHost != string.Empty && !IsLocalIP(provider.StunServerHost.Trim()))
                {
                    Log.Info(string.Format("Changing local ip for tunnel bridge: {0}", provider.Name));
                    provider.StunServerHost = Utilities.FirstAvIp;
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("An error occurred while trying to update the stun server host for bridge: {0}", provider.Name));
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// This method will update the tunnel listen IP, the local IP parameters, the fax server host in the logger ini and the domain certificate names
        /// </summary>
        internal static void UpdateLocalIpsPrms()
        {
            // Repoints stored addresses at this machine in a fixed order: the tunnel ini ListenIP,
            // three system parameters, the logger ini fax host, then the domain certificate file
            // names. Each step has its own error handling. If the configuration root cannot be
            // read, the method returns before the parameters, the logger ini and the certificates.
            string prev = string.Empty;
            // update listen ip in bridge ini
            try
            {
                // The value is compared as read, without trimming, and FirstAvIp is written back
                // when it is not a local address.
                prev = Inifiles.GetKeyValue("Bridge", "ListenIP", Path.Combine(AppPath, "Bin\\BRIVOLIATunnel.ini"));
                if (!IsLocalIP(prev))
                {
                    Log.Info("Changing Listen IP in BRIVOLIATunnel.ini");
                    Inifiles.WritePrivateProfileStr("Bridge", "ListenIP", Utilities.FirstAvIp, Path.Combine(AppPath, "Bin\\BRIVOLIATunnel.ini"));
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while updating FAXSERVERHOST");
                Log.Exception(ex);
            }

            //Check and update exte and local ms/cm ip's if these values are not accessible
            PhoneSystem ps = null;
            try
            {
                ps = PhoneSystem.Root;
            }
            catch { return; }

            // Each parameter is replaced only when it exists and does not already hold a local
            // address.
            CheckUpdateLocIpPrm(ps, "MSEXTERNALINTERFACE");
            CheckUpdateLocIpPrm(ps, "CMEXTERNALINTERFACE");
            CheckUpdateLocIpPrm(ps, "FAXSERVERHOST");

            // now update fax server host in BRIVOLIALogger.ini
            try
            {
                // Same check and replace for the fax server host in the logger ini.
                prev = Inifiles.GetKeyValue("Fax", "ServerHost", Path.Combine(AppPath, "Bin\\BRIVOLIALogger.ini"));

                if (!IsLocalIP(prev))
                {
                    Log.Info("Changing the fax server host in BRIVOLIALogger.ini section FAX key ServerHost");

                    Inifiles.WritePrivateProfileStr("Fax", "ServerHost", FirstAvIp, Path.Combine(AppPath, "Bin\\BRIVOLIALogger.ini"));
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while updating FAXSERVERHOST from ini file");
                Log.Exception(ex);
            }

            //Now update the domain certificate names
            try
            {
                // A missing certificate folder ends the method; nothing comes after this step.
                string certDir = Path.Combine(AppPath, @"Bin\Cert");
                if (!Directory.Exists(certDir))
                    return;

                // The map is shared across all certificate and key files, so a domain_cert_ file
                // and the domain_key_ file for the same old address are renamed to the same new
                // address.
                Dictionary<string, string> oldToNewIp = new Dictionary<string, string>();
                string[] certFiles = Directory.GetFiles(certDir, "*.pem");

                // Only top-level *.pem files are scanned, and the name prefix decides the
                // certificate or key handling and its temp prefix.
                foreach (string certFile in certFiles)
                {
                    if (Path.GetFileName(certFile).StartsWith("domain_cert_"))
                    {
                        CheckAndRenameSipCert(certDir, certFile, oldToNewIp ,"domain_cert_", "tempcert");
                    }

                    if (Path.GetFileName(certFile).StartsWith("domain_key_"))
                    {
                        CheckAndRenameSipCert(certDir, certFile, oldToNewIp, "domain_key_", "tempkey");
                    }
                }
                
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while trying to update the stun server host for bridge");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Renames one certificate or key file whose name embeds an address that is not local. The
        /// old address is the file name without certName and .pem, and the new one comes from
        /// oldToNewIp or is chosen and recorded there. Any file already at the target is deleted
        /// first, and a matching tmpCertName file for the old address is moved the same way.
        /// </summary>
        private static void CheckAndRenameSipCert(string certDirPath, string certFile, Dictionary<string, string> oldToNewIp, string certName, string tmpCertName)
        {
            try
            {
                // For example, domain_cert_A.pem with certName domain_cert_ gives A.
                string oldIp = Path.GetFileName(certFile).Replace(certName, string.Empty).Replace(".pem", string.Empty);
                // A file already named for a local address is left alone.
                if (!IsLocalIP(oldIp))
                {
                    if (!oldToNewIp.ContainsKey(oldIp))
                    {
                        // From the second distinct old address on, when there are several local
                        // addresses, the first local address not yet used as a target is picked.
                        // For example, old A maps to FirstAvIp, and old B then gets the first
                        // LocalIps entry other than that one.
                        if (oldToNewIp.Count > 0 && LocalIps.Count > 1)
                        {
                            bool exists = false;
                            foreach (string ipToBeAssigned in LocalIps)
                            {
                                exists = false;

                                foreach (string takenIp in oldToNewIp.Values)
                                {
                                    if (ipToBeAssigned == takenIp)
                                    {
                                        exists = true;
                                    }
                                }

                                if (!exists)
                                {
                                    oldToNewIp[oldIp] = ipToBeAssigned;
                                    break;
                                }
                            }
                            //if we still dont have an ip set to the first then just assign it
                            if (!oldToNewIp.ContainsKey(oldIp))
                            {
                                // When every local address is already taken, FirstAvIp is used, so
                                // two old addresses can share one target.
                                oldToNewIp[oldIp] = FirstAvIp;
                            }
                        }
                        else
                        {
                            // The first old address seen, or any address when there is only one
                            // local address, maps to FirstAvIp.
                            oldToNewIp[oldIp] = FirstAvIp;
                        }
                    }

                    string newCertFile = string.Format("{0}{1}.pem", certName, oldToNewIp[oldIp]);

                    Log.Info(string.Format("Renaming domain certificate file from: {0} to: {1}", Path.GetFileName(certFile), newCertFile));

                    newCertFile = Path.Combine(certDirPath, newCertFile);

                    // File.Move throws if the target exists, so any file already at the new name
                    // is deleted before the move.
                    if (File.Exists(newCertFile))
                        File.Delete(newCertFile);

                    File.Move(certFile, newCertFile);

                    //move temp file as well
                    newCertFile = string.Format("{0}{1}.pem", tmpCertName, oldToNewIp[oldIp]);

                    // The target temp file is deleted even when there is no temp file for the old
                    // address.
                    newCertFile = Path.Combine(certDirPath, newCertFile);

                    if (File.Exists(newCertFile))
                        File.Delete(newCertFile);

                    string extTmpCert = Path.Combine(certDirPath, string.Format("{0}{1}.pem", tmpCertName, oldIp));

                    // The temp file is moved only when one exists for the old address; a missing
                    // one is not treated as an error.
                    if (File.Exists(extTmpCert))
                        File.Move(extTmpCert, newCertFile);
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("An error occurred while trying to move the certificate {0}", certFile));
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Replaces one system parameter with FirstAvIp when it exists and its trimmed value is not
        /// a local address. Errors are logged per parameter, so the other calls still run.
        /// </summary>
        private static void CheckUpdateLocIpPrm(PhoneSystem ps, string prmName)
        {
            try
            {
                Parameter prm = ps.GetParameterByName(prmName);
                if (prm != null && !IsLocalIP(prm.Value.Trim()))
                {
                    Log.Info(string.Format("Changing local ip for parameter: {0} from: {1} to: {2}", prmName, prm.Value, FirstAvIp));
                    prm.Value = FirstAvIp;
                    prm.Save();
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("An error occurred while updating {0}", prmName));
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// After a restore, rewrites the BLF ID attributes in every phone device XML file so they
        /// match the first tenant's current extensions and park extensions, looked up by number.
        /// Files that fail to parse are deleted through LocalPhoneDevice.DeleteFile.
        /// </summary>
        public static void RestorePhDevFiles()
        {
            try
            {
                TCX.Configuration.Tenant tenant = PhoneSystem.Root.GetTenants()[0];
                string phoneDevPath = TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.PhDevConfigPath;
                if (Directory.Exists(phoneDevPath))
                {
                    string[] files = Directory.GetFiles(phoneDevPath, "*.xml");

                    if (files.Length > 0)
                    {
                        // The number-to-ID map is built once and used for every file.
                        Dictionary<string, int> extNoToID = new Dictionary<string, int>();
                        BuildDnsDict(tenant, extNoToID);

                        // One XmlDocument is reused for all files; after a failed load,
                        // LoadXmlFile replaces it so the next file starts from a fresh document.
                        XmlDocument doc = new XmlDocument();
                        foreach (string filePath in files)
                        {
                            Log.Info(string.Format("Updating Phone Device file: {0}", filePath));
                            // LoadXmlFile opens the file outside its own try, so a file that
                            // cannot be opened throws up to the catch below and ends the loop for
                            // every remaining file.
                            if (LoadXmlFile(ref doc, filePath))
                            {
                                UpdateRestoredFile(doc, filePath, extNoToID);
                            }
                            else
                            {
                                Log.Info(string.Format("The file cannot be loaded after restore, delete the file: {0}", Path.GetFileName(filePath)));
                                TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.DeleteFile(Path.GetFileName(filePath), -1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("A critical error occurred while restoring the local provisioning files");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Sets the ID attribute of each extension-like BLF node to the current ID of the number in
        /// its text. Nodes missing the type, number or ID attribute are skipped, and so are numbers
        /// not found in dnNoToID. The document is saved back to filePath whether or not anything
        /// changed.
        /// </summary>
        private static void UpdateRestoredFile(XmlDocument doc, string filePath, Dictionary<string, int> dnNoToID)
        {
            try
            {
                XmlNodeList nodeList = doc.SelectNodes(string.Format("{0}/{1}/{2}", TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.PhDevNode,
                                                                            TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFsNode,
                                                                            TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFNode));
                string xmlBlfVal;
                TCX.Configuration.Templates.PhoneDevice.BLFType type;
                foreach (XmlNode node in nodeList)
                {
                    // All three attributes must be present before the node is touched.
                    if (node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BlfTypeAttr] != null && 
                        node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFNoAttr] != null &&
                        node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFIDAttr] != null)
                    {
                        xmlBlfVal = node.InnerText;

                        // Without a type-ID attribute, -1 is passed, so GetBlfType keeps SPEEDDIAL
                        // when the type name does not parse.
                        type = GetBlfType(node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BlfTypeAttr].Value,
                                            node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BlfTypeAttrID] != null ? node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BlfTypeAttrID].Value : "-1");

                        switch (type)
                        {
                            // UNKNOWN is handled like EXTENSION and PARKEXTENSION, so BLFs whose
                            // type could not be determined are still remapped by number.
                            case TCX.Configuration.Templates.PhoneDevice.BLFType.UNKNOWN:
                            case TCX.Configuration.Templates.PhoneDevice.BLFType.EXTENSION:
                            case TCX.Configuration.Templates.PhoneDevice.BLFType.PARKEXTENSION:

                                if (dnNoToID.ContainsKey(xmlBlfVal))
                                {
                                    node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFIDAttr].Value = dnNoToID[xmlBlfVal].ToString();
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }

                doc.Save(filePath);
            }
            catch(Exception ex)
            {
                Log.Error(string.Format("An error occurred while updating restored phone device file: {0}", filePath));
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Maps each extension and park extension number to that object's GetHashCode value, which
        /// is the value written into the BLF ID attribute. A park extension with the same number as
        /// an extension overwrites that entry.
        /// </summary>
        private static void BuildDnsDict(TCX.Configuration.Tenant tenant, Dictionary<string, int> extNotoID)
        {
            TCX.Configuration.Extension[] extensions = tenant.GetExtensions();

            foreach (TCX.Configuration.Extension ext in extensions)
            {
                extNotoID[ext.Number] = ext.GetHashCode();
            }

            TCX.Configuration.ParkExtension[] parkExtensions = tenant.GetParkExtensions();

            foreach(TCX.Configuration.ParkExtension parkExt in parkExtensions)
            {
                extNotoID[parkExt.Number] = parkExt.GetHashCode();
            }
        }

        /// <summary>
        /// Before files are zipped, brings the phone device XML files in line with the first
        /// tenant. Files not named by any extension's PHDEVFILENAME property are deleted,
        /// unreadable ones are deleted too, and the rest go to CheckXmlFile, which also adds them
        /// to the zip.
        /// </summary>
        public static void UpdateBlfFilesOnBackup()
        {
            try
            {
                TCX.Configuration.Tenant tenant = PhoneSystem.Root.GetTenants()[0];
                string phoneDevPath = TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.PhDevConfigPath;
                if (Directory.Exists(phoneDevPath))
                {
                    string[] files = Directory.GetFiles(phoneDevPath, "*.xml");

                    if (files.Length > 0)
                    {
                        Dictionary<string, string> provFileToNo = new Dictionary<string, string>();
                        Dictionary<int, string> dnIdToNo = new Dictionary<int, string>();
                        Dictionary<string, string> prmNameToVal = new Dictionary<string, string>();

                        // Builds the file-name-to-number and ID-to-number maps and the dial code
                        // and queue parameter values once, for all files.
                        BuildExtsDict(tenant, provFileToNo, dnIdToNo);
                        BuildPrmDict(prmNameToVal);

                        XmlDocument doc = new XmlDocument();
                        foreach (string filePath in files)
                        {
                            // Ownership is checked by file name before loading, so an orphaned
                            // file is deleted without being parsed.
                            if (!provFileToNo.ContainsKey(Path.GetFileName(filePath)))
                            {
                                //delete files which doesnt exists
                                TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.DeleteFile(Path.GetFileName(filePath), -1);
                            }
                            else if (LoadXmlFile(ref doc, filePath))
                            {
                                // Only files that load reach CheckXmlFile, and so only they end up
                                // in the zip.
                                CheckXmlFile(doc, filePath, dnIdToNo, prmNameToVal);
                            }
                            else
                            {
                                TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.DeleteFile(Path.GetFileName(filePath), -1);
                            }
                        }
                    }
                }

            }
            catch(Exception ex)
            {
                Log.Error("A critical error occurred while checking the local phone provisioning files");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Rewrites BLF values from current data. Extension-like BLFs get the number their ID now
        /// maps to, IO_PROFILE BLFs get the current dial code prefix, and QUEUE_LOGIN BLFs get the
        /// current queue login or logout code. The file is saved only when a value changed, then
        /// added to the zip under PhoneDevice; an exception skips both steps.
        /// </summary>
        private static void CheckXmlFile(XmlDocument doc, string filePath, Dictionary<int, string> extIdToExt, Dictionary<string, string> prmNameToValue)
        {
            try
            {
                XmlNodeList nodeList = doc.SelectNodes(string.Format("{0}/{1}/{2}", TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.PhDevNode, 
                                                                            TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFsNode, 
                                                                            TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFNode));
                bool hasChanges = false;
                int id;
                string xmlBlfVal;
                TCX.Configuration.Templates.PhoneDevice.BLFType type;
                foreach (XmlNode node in nodeList)
                {
                    if (node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BlfTypeAttr] != null && 
                        node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFNoAttr] != null &&
                        node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFIDAttr] != null)
                    {
                        // StringToInt gives 0 for a non-numeric ID and int.MinValue for an empty
                        // one; such IDs match only if some object's hash happens to equal them.
                        id = StringToInt(node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFIDAttr].Value);
                        xmlBlfVal = node.InnerText;

                        type = GetBlfType(node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BlfTypeAttr].Value,
                                            node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BlfTypeAttrID] != null ? node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BlfTypeAttrID].Value : "-1");
                        switch (type)
                        {
                            case TCX.Configuration.Templates.PhoneDevice.BLFType.UNKNOWN:
                            case TCX.Configuration.Templates.PhoneDevice.BLFType.EXTENSION:
                            case TCX.Configuration.Templates.PhoneDevice.BLFType.PARKEXTENSION:

                                // Only a known ID with a different number triggers a change, and
                                // an unknown ID leaves the text as it is.
                                if (extIdToExt.ContainsKey(id) && extIdToExt[id] != xmlBlfVal)
                                {
                                    node.InnerText = extIdToExt[id];
                                    hasChanges = true;
                                } 
                                
                                break;
                            case TCX.Configuration.Templates.PhoneDevice.BLFType.IO_PROFILE:

                                CheckUpProfBlfVal(node, xmlBlfVal, prmNameToValue, ref hasChanges);
                                break;

                            case TCX.Configuration.Templates.PhoneDevice.BLFType.QUEUE_LOGIN:

                                // The ID attribute of a queue BLF holds a parameter name, which
                                // CheckUpQueueLoginBlfVal compares with LOGGEDINQUEUE and
                                // LOGGEDOUTQUEUE.
                                CheckUpQueueLoginBlfVal(node, xmlBlfVal, node.Attributes[TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.BLFIDAttr].Value,
                                                        prmNameToValue, ref hasChanges);
                                break;
                            default:
                                break;
                        }
                    }
                }

                // The zip entry is added for every file that gets this far, whether or not it
                // changed.
                if (hasChanges)
                {
                    doc.Save(filePath);
                }

                //Add this file to the zip fileentry
                ZipUtility.AddEntry(Path.Combine("PhoneDevice", Path.GetFileName(filePath)), filePath);
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("A critical error occurred while checking local provisionig file; {0}", filePath));
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Replaces the first two characters of the value with the DIALCODEPROFILE parameter when
        /// the value does not already start with it. For example, parameter #9 and value *31 give
        /// #91. A value shorter than two characters makes Remove throw, and the caller's catch then
        /// skips saving and zipping that file.
        /// </summary>
        private static void CheckUpProfBlfVal(XmlNode node, string xmlBlfVal, Dictionary<string, string> prmNameToValue, ref bool hasChanges)
        {
            if (prmNameToValue.ContainsKey("DIALCODEPROFILE") && !xmlBlfVal.StartsWith(prmNameToValue["DIALCODEPROFILE"]))
            {
                node.InnerText = xmlBlfVal.Remove(0, 2).Insert(0, prmNameToValue["DIALCODEPROFILE"]);
                hasChanges = true;
            }
        }

        /// <summary>
        /// Sets the text of a queue BLF to the current LOGGEDINQUEUE or LOGGEDOUTQUEUE parameter
        /// value, chosen by the BLF's ID attribute. An empty or missing parameter value leaves the
        /// text unchanged.
        /// </summary>
        private static void CheckUpQueueLoginBlfVal(XmlNode node, string xmlBlfVal, string blfID, Dictionary<string, string> prmNameToValue, ref bool hasChanges)
        {
            if (prmNameToValue.ContainsKey("LOGGEDINQUEUE") && blfID.Equals("LOGGEDINQUEUE"))
            {
                if (!string.IsNullOrEmpty(prmNameToValue["LOGGEDINQUEUE"]) && xmlBlfVal != prmNameToValue["LOGGEDINQUEUE"])
                {
                    node.InnerText = prmNameToValue["LOGGEDINQUEUE"];
                    hasChanges = true;
                    return;
                }
            }
            if (prmNameToValue.ContainsKey("LOGGEDOUTQUEUE") && blfID.Equals("LOGGEDOUTQUEUE"))
            {
                if (!string.IsNullOrEmpty(prmNameToValue["LOGGEDOUTQUEUE"]) && xmlBlfVal != prmNameToValue["LOGGEDOUTQUEUE"])
                {
                    node.InnerText = prmNameToValue["LOGGEDOUTQUEUE"];
                    hasChanges = true;
                }
            }
        }

        /// <summary>
        /// Fills provFileToNo from each extension's PHDEVFILENAME property, and dnIdToNo from the
        /// GetHashCode values of extensions and park extensions. These are the same IDs
        /// BuildDnsDict writes during a restore.
        /// </summary>
        private static void BuildExtsDict(TCX.Configuration.Tenant tenant, Dictionary<string, string> provFileToNo, Dictionary<int, string> dnIdToNo)
        {
            TCX.Configuration.Extension[] extensions = tenant.GetExtensions();
            TCX.Configuration.DNProperty provFileProp;

            foreach(TCX.Configuration.Extension ext in extensions)
            {
                provFileProp = ext.GetPropertyByName("PHDEVFILENAME");
                dnIdToNo[ext.GetHashCode()] = ext.Number;

                if (provFileProp != null)
                {
                    // When two extensions name the same file, the number of the later one is kept.
                    provFileToNo[provFileProp.Value] = ext.Number; 
                }
            }

            TCX.Configuration.ParkExtension[] parkExtensions = tenant.GetParkExtensions();

            foreach (TCX.Configuration.ParkExtension parkExt in parkExtensions)
            {
                dnIdToNo[parkExt.GetHashCode()] = parkExt.Number;
            }
        }

        /// <summary>
        /// Copies the three parameters used by the BLF checks; a missing parameter leaves no key,
        /// and the checks test ContainsKey before reading.
        /// </summary>
        private static void BuildPrmDict(Dictionary<string, string> prmNameToVal)
        {
            TCX.Configuration.PhoneSystem ps = PhoneSystem.Root;
            TCX.Configuration.Parameter prm = ps.GetParameterByName("DIALCODEPROFILE");

            if (prm != null)
                prmNameToVal["DIALCODEPROFILE"] = prm.Value;

            prm = ps.GetParameterByName("LOGGEDINQUEUE");

            if (prm != null)
                prmNameToVal["LOGGEDINQUEUE"] = prm.Value;

            prm = ps.GetParameterByName("LOGGEDOUTQUEUE");

            if (prm != null)
                prmNameToVal["LOGGEDOUTQUEUE"] = prm.Value;
        }

        /// <summary>
        /// Loads filePath into doc and returns true. On a parse error it logs the error, replaces
        /// doc with a fresh XmlDocument through the ref parameter and returns false.
        /// </summary>
        private static bool LoadXmlFile(ref XmlDocument doc, string filePath)
        {
            // File.Open with FileMode.Open throws if the file is missing or locked; that happens
            // before the inner try, so the exception goes to the caller.
            using (FileStream fs = File.Open(filePath, FileMode.Open))
            {
                try
                {
                    doc.Load(fs);
                    return true;
                }
                catch (Exception ex)
                {
                    doc = new XmlDocument();
                    Log.Error(string.Format("An error occurred while checking the local phone device file: {0}", filePath));
                    Log.Exception(ex);
                }
                finally
                {
                    fs.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Turns the type attribute into a BLFType by name, falls back to the numeric blfID, and
        /// uses SPEEDDIAL when neither works.
        /// </summary>
        private static TCX.Configuration.Templates.PhoneDevice.BLFType GetBlfType(string value, string blfID)
        {
            TCX.Configuration.Templates.PhoneDevice.BLFType type = TCX.Configuration.Templates.PhoneDevice.BLFType.SPEEDDIAL;
            try
            {
                // Enum.Parse is case-sensitive here and also accepts a numeric string, which
                // parses as the enum member with that number.
                type = (TCX.Configuration.Templates.PhoneDevice.BLFType)Enum.Parse(typeof(TCX.Configuration.Templates.PhoneDevice.BLFType), value);
            }
            catch
            {
                //Use the blfID to determine the type
                //type might be unknown and then first time we try to use this file in reload it will fix it
                try
                {
                    // -1 is what the callers pass when the type-ID attribute is absent, so the
                    // default SPEEDDIAL stays.
                    if (!blfID.Equals("-1"))
                    {
                        // StringToInt returns 0 for a non-numeric blfID and int.MinValue for an
                        // empty one, and either value is cast to BLFType as it is.
                        type = (TCX.Configuration.Templates.PhoneDevice.BLFType)StringToInt(blfID);
                    }
                }
                catch { }
            }

            return type;
        }

        /// <summary>
        /// Deletes every file directly in the phone device folder. The try wraps the whole loop, so
        /// the first file that cannot be deleted is logged and stops the rest.
        /// </summary>
        public static void DeletePhDevFiles()
        {
            try
            {
                string[] files = Directory.GetFiles(TCX.Configuration.Templates.PhoneDevice.LocalPhoneDevice.PhDevConfigPath);
                foreach (string file in files)
                {
                    Log.Info(string.Format("Delete the files from Phone Device Directory: {0}", file));
                    File.Delete(file);
                }

            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while deleting the phone device files");
                Log.Exception(ex);
            }
        }
    }
}
