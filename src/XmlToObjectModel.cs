using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Windows.Forms;

using TCX.Configuration;
using System.Globalization;
using System.Collections;

namespace BackupAndRestoreDb
{
    /// <summary>
    /// Converts an xml file to the equivalent c# object model
    /// </summary>
    public class XmlToObjectModel
    {
        /// <summary>
        /// Root configuration object. LoadDbFile assigns it and most creation and lookup calls go
        /// through it; ReadTenants declares a local variable with the same name.
        /// </summary>
        TCX.Configuration.PhoneSystem ps;
        XmlDocument _xmlDoc;
        /// <summary>
        /// Tenant being restored. ReadTenants sets it, and GetTenantByName uses its name to find
        /// the stored tenant object that child objects are created on.
        /// </summary>
        Tenant _currentTenant;
        BkRInterface _form;
        /// <summary>
        /// Relative to the application data folder. ReadLicense combines it with _appDataPath to
        /// get the license file location passed to Activate.
        /// </summary>
        string _licFilePath = @"Bin\license\BRIVOLIALicense.bin";//relative path
        /// <summary>
        /// Version number of the backup. It is compared against the numeric thresholds used for
        /// old-format conversions, such as SIP gateway rejection, bill property filtering and
        /// outbound rule priority scaling.
        /// </summary>
        long _version;
        /// <summary>
        /// Starts at -1, which tells ReadTenants to compute BILLENTRIES from the stored value. Each
        /// BILL_ property restored from an old backup adds one, so two such properties take it to
        /// 1.
        /// </summary>
        long _newTenPropCount;
        /// <summary>
        /// Major version of the backup. Values below 9, exactly 9 and exactly 10 each turn on
        /// different conversion steps for extensions, external lines, queues, the music-on-hold
        /// parameter and BLF file names.
        /// </summary>
        ushort _bigVersNumer;

        /// <summary>
        /// Thresholds passed to Utilities.IsGreaterOrEqThanRestoredVers together with _bigVersNumer
        /// and _version, to decide whether the SP park extensions are created and whether
        /// extension-specific hours are fixed.
        /// </summary>
        static int VersionSPParkAdded = 9012300, VersionSpecificHrExclHolFix = 9013788;

        /// <summary>
        /// Names of gateways skipped by ReadGatewayObj. ReadDnObjects uses the list to drop
        /// external lines that point to one of them without reporting an unimplemented element.
        /// </summary>
        List<string> _rejectedGateways;

        /// <summary>
        /// Properties of the first existing tenant, keyed by name, collected before the tenants are
        /// deleted. ReadTenantAttributes removes every name found in the backup, and ReadTenants
        /// recreates the remaining ones on the first restored tenant.
        /// </summary>
        Dictionary<string, TenantProperty> _tenantPropDict = new Dictionary<string, TenantProperty>();
        /// <summary>
        /// DN number to XML element name for the tenant being restored, built by CreateDnToObjDict.
        /// The three-argument FindOrCreateDn uses it to pick the DN type when a reference points to
        /// a number that does not exist yet.
        /// </summary>
        Dictionary<string, string> _dnNoToObjName;
        /// <summary>
        /// Restored groups by name. ReadOutboundGroups can resolve only groups already stored here,
        /// so group elements must come before the outbound rules that name them. The dictionary is
        /// not cleared between tenants.
        /// </summary>
        Dictionary<string, Group> _grpsDict = new Dictionary<string, Group>();
        /// <summary>
        /// Codecs that existed before the restore, by name. They are not deleted, so a codec from
        /// the backup with the same name updates the existing object instead of adding a duplicate.
        /// </summary>
        Dictionary<string, Codec> _codecNameToCodec = new Dictionary<string, Codec>();

        /// <summary>
        /// Saved forward profiles of the extension being read, by name. CheckAndSaveFwProfiles
        /// fills it and ReadProfileRef reads from it. ReadDnObjects clears it before each
        /// non-external-line DN.
        /// </summary>
        Dictionary<string, FwdProfile> _profNameToObj;
        /// <summary>
        /// Profile references (property name to profile name) that could not be resolved yet
        /// because the profiles had not been read. SetExtProfileProperties resolves them before the
        /// extension is saved.
        /// </summary>
        Dictionary<string, string> _unsavedProfProps;

        string _appDataPath;
        /// <summary>
        /// When set, the ACPRMSET parameter from the backup is replaced by the fixed prompt-set
        /// folder value that ClearOldData and the PromptSet restore both exclude.
        /// </summary>
        bool _ignoreCurrPrompt;
        /// <summary>
        /// Error flag returned by LoadDbFile. Every catch block that handles a restore failure sets
        /// it, and it is set back to false only by the constructor.
        /// </summary>
        bool _dbError;
        /// <summary>
        /// DN whose element is being read. ReadObjectArray uses it for forwarding rules and BLF
        /// conversion, ConvertBlfs reads it as an extension, and both FindOrCreateDn overloads
        /// reuse it when a reference points back to its own number.
        /// </summary>
        DN _currentDn;

        /// <summary>
        /// Only stores settings. The phone system root is taken later by LoadDbFile, so no
        /// configuration is touched when the object is built.
        /// </summary>
        public XmlToObjectModel(BkRInterface form, long version, ushort bigVersNo, string appDataPath, bool ignoreCurrPrompt)
        {
            _form = form;
            _version = version;
            _rejectedGateways = new List<string>();
            _appDataPath = appDataPath;
            _ignoreCurrPrompt = ignoreCurrPrompt;
            _newTenPropCount = -1L;
            _dbError = false;
            musicOnHoldPrm = null;
            _bigVersNumer = bigVersNo;
        }

        /// <summary>
        /// Load the db file
        /// </summary>
        /// <param name="filePath">the file path</param>
        public bool LoadDbFile(string filePath, ref Parameter musicOnHold)
        {
            // Returns true when any step failed, not when the load succeeded. A failure in one
            // object does not stop the others, so the configuration can be partly restored even
            // when the result is true.
            Log.Info("Begin Load DB file");
            ps = PhoneSystem.Root;
            _currentTenant = null;

            _xmlDoc = new XmlDocument();
            try
            {
                // The file is parsed before ClearOldData runs, so a file that cannot be read as
                // XML throws here and leaves the existing configuration in place.
                _xmlDoc.Load(filePath);

                ClearOldData();

                // Without a PhoneSystem root element this is null, and the loop below throws into
                // the catch, which sets the error flag after the old data is already cleared.
                XmlNode root = _xmlDoc.SelectSingleNode("PhoneSystem");
                _form.AddMessToDbListView("Read Phone System objects");
                foreach (XmlNode node in root.ChildNodes)
                {
                    ReadPhoneSystemObjects(node);
                }
            }
            catch (Exception e)
            {
                _form.AddMessToDbListView("Exception: " + e.Message);

                Log.Error("Error in LoadDbFile");
                Log.Exception(e);
                _dbError = true;
            }

            // For backups below major version 9, the music-on-hold parameter is rewritten but not
            // saved during parsing; it is handed back through the ref argument, otherwise null is
            // passed.
            musicOnHold = musicOnHoldPrm;
            Log.Info("End load DB file");
            return _dbError;
        }
        /// <summary>
        /// Clear old data
        /// </summary>
        private void ClearOldData()
        {
            // Runs after a successful parse and before anything is read. An exception stops the
            // remaining clearing steps, is reported, and sets the error flag, but LoadDbFile
            // continues reading the backup anyway.
            try
            {
                #region Clear Old Data

                Log.Info("Clear old data");

                //backup the old Codecs
                {
                    _form.AddMessToDbListView("Clear old codecs");
                    // Codecs are only recorded by name here, not deleted, so
                    // ReadPhoneSystemObjects can update them in place and existing references to
                    // them stay intact.
                    Codec[] codecArr = ps.GetCodecs();
                    foreach (Codec c in codecArr)
                    {
                        _codecNameToCodec[c.Name] = c;
                    }
                }

                #region Clear the old gateways

                _form.AddMessToDbListView("Clear old gateways");
                // Every gateway is deleted so that ReadGatewayObj recreates them from the backup.
                // External lines are deleted with their tenants further down.
                Gateway[] gateways = ps.GetGateways();
                foreach (Gateway gateway in gateways)
                {
                    gateway.Delete();
                }

                #endregion Clear the old gateways

                _form.AddMessToDbListView("Clear old prompt sets");
                #region Clear the old prompt sets

                PromptSet[] promptSets = ps.GetPromptSets();
                foreach (PromptSet prmptSet in promptSets)
                {
                    // Prompt sets in the fixed folder are kept. The PromptSet restore skips the
                    // same folder, so that set is neither deleted nor overwritten.
                    if (!prmptSet.Folder.Equals("8210986B-9412-497f-AD77-3A554F4A9BDB"))
                        prmptSet.Delete();
                }

                #endregion Clear the old prompt sets

                #region Clear Denied IPs

                // All denied-IP entries are removed; the BlackListEntry restore recreates the ones
                // from the backup.
                BlackListEntry[] blackListEntries = ps.GetBlackListEntries();
                foreach (BlackListEntry item in blackListEntries)
                {
                    item.Delete();
                }

                #endregion Clear Denied IP's

                #region Clear Tenant Data
                Tenant[] tenants = ps.GetTenants();

                //back up the bill properties
                if (tenants.Length > 0)
                {
                    _form.AddMessToDbListView("Store Old bill entries");
                    // Only the first tenant's properties are kept. Dictionary.Add throws on a
                    // repeated name, which would end the clearing through the catch below.
                    foreach (TenantProperty tenProp in tenants[0].GetProperties())
                    {
                        _tenantPropDict.Add(tenProp.Name, tenProp);
                    }
                }

                _form.AddMessToDbListView("Clear old tenants");
                foreach (Tenant tenant in tenants)
                {
                    // Provisioning files are removed before the tenant's objects, while the tenant
                    // and its DNs still exist.
                    Utilities.DeleteProvFiles(tenant);
                    ClearTenantData(tenant);
                }

                #endregion
                // Runs after every tenant has been cleared, on the root object rather than on a
                // tenant.
                PhoneSystem.Root.CleanUpVoiceMailBoxInformation();
                #endregion Clear Old Data
            }
            catch (Exception e)
            {
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ClearOldData");
                Log.Exception(e);
                _dbError = true;
            }

            Log.Info("End clear old data");
        }

        /// <summary>
        /// Deletes all objects related to Tenant 
        /// </summary>
        /// <param name="tenant"></param>
        void ClearTenantData(Tenant tenant)
        {
            #region DN
            // Deletes in a fixed order: DNs, outbound rules, extension groups, phone book entries
            // and tenant properties, and the tenant itself last, after everything attached to it
            // is gone. Any exception reaches the caller's catch and stops the remaining tenants.
            DN[] dnObjArr = tenant.GetDN();
            foreach (DN dnObj in dnObjArr)
            {
                dnObj.Delete();
            }
            #endregion

            #region Clear the Outbound Rules
            OutboundRule[] outRulesArr = tenant.GetOutboundRules();
            foreach (OutboundRule outRule in outRulesArr)
            {
                outRule.Delete();
            }

            #endregion Clear the Outbound Rules

            #region Clear groups

            Group[] gArr = tenant.GetExtensionGroups();
            foreach (Group grp in gArr)
            {
                grp.Delete();
            }
            #endregion

            #region Clear phone book entries

            PhoneBookEntry[] phBookEnrtyArr = tenant.GetPhoneBookEntries();
            foreach (PhoneBookEntry entry in phBookEnrtyArr)
            {
                entry.Delete();
            }
            #endregion

            #region Clear the tenant properties

            TenantProperty[] tenantPropArr = tenant.GetProperties();
            foreach (TenantProperty tProp in tenantPropArr)
            {
                tProp.Delete();
            }
            #endregion
            tenant.Delete();
        }

        /// <summary>
        /// Loads a property of a db object from its xml node
        /// </summary>
        /// <param name="p"></param>
        /// <param name="parentNode"></param>
        void ReadObject(PropertyInfo p, XmlNode parentNode, Object obj)
        {
            // Copies one property from the child element named after it. Scalar types are parsed
            // from the element text, references are resolved through the lookup helpers, arrays go
            // through ReadObjectArray, and nested rule-condition and destination objects are
            // filled in place. Any failure is logged and flags the error, and the next property is
            // still read.
            try
            {
                Log.Info("Begin read object");
                // Only writable, non-array, non-indexed properties take this branch. Arrays and
                // the nested groups below are handled even when the property is read-only, because
                // those objects are filled in place.
                if (p.CanWrite && !p.PropertyType.IsArray && p.GetIndexParameters().Length == 0)
                {
                    // The element name must match the property name exactly. A missing element
                    // leaves the property unchanged at the value it got when the object was
                    // created.
                    XmlNode node = parentNode.SelectSingleNode(p.Name);
                    if (node != null)
                    {
                        // IsAssignableFrom also matches properties typed object, so those receive
                        // the raw element text as a string.
                        if (p.PropertyType.IsAssignableFrom(typeof(String)))
                        {
                            p.SetValue(obj, node.InnerText, null);
                        }
                        else if (p.PropertyType.IsAssignableFrom(typeof(bool)))
                        {
                            // Boolean.Parse accepts "True" or "False" in any case, surrounded by
                            // whitespace; any other text throws into the catch.
                            p.SetValue(obj, Boolean.Parse(node.InnerText), null);
                        }
                        else if (p.PropertyType.IsPrimitive)
                        {
                            // Other primitives go through ParseString, which picks the parser from
                            // the property's type; a value that does not parse becomes a boxed int
                            // 0.
                            p.SetValue(obj, ParseString(node.InnerText, p), null);
                        }
                        else if (p.PropertyType.IsAssignableFrom(typeof(System.DateTime)))
                        {
                            // Dates must match the exact invariant pattern, for example
                            // "2015-03-07 14:05:00"; AllowWhiteSpaces tolerates padding, but a
                            // different layout throws into the catch.
                            p.SetValue(obj, DateTime.ParseExact(node.InnerText, "yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowWhiteSpaces), null);
                        }
                        else if (p.PropertyType.IsEnum)
                        {
                            // Enum names are matched case-sensitively; a text such as "sip" for a
                            // member named SIP throws.
                            p.SetValue(obj, Enum.Parse(p.PropertyType, node.InnerText, false), null);
                        }
                        else if (p.PropertyType.IsAssignableFrom(typeof(Dictionary<string, string>)))
                        {
                            // The existing dictionary is filled and set back on the property, so
                            // entries from the backup are added to whatever the object already
                            // holds.
                            p.SetValue(obj, ReadDictionary(obj, p, node), null);
                        }
                        else if (p.PropertyType.IsAssignableFrom(typeof(Gateway)) && (obj is OutboundRoute))
                        {
                            // Gateways are only resolved for outbound routes, by name among
                            // gateways already in the system, so gateways must be restored before
                            // the tenants that use them.
                            ReadGateway(obj, parentNode);
                        }
                        else if (obj is IVRForward)
                        {
                            // For an IVR forward, any property not matched above whose element
                            // exists triggers ReadIvrForward, which reads Number, ForwardType and
                            // ForwardDN straight from the parent element.
                            ReadIvrForward(obj, parentNode);
                        }
                        else if (p.PropertyType.IsAssignableFrom(typeof(Extension)) && (obj is BusyLampField))
                        {
                            // A BLF's extension reference is resolved or created by number in the
                            // current tenant through the XML-aware FindOrCreateDn overload.
                            DN dnObj = FindOrCreateDn(node.InnerText, GetTenantByName(_currentTenant), node);
                            p.SetValue(obj, dnObj, null);
                        }
                        else if (p.PropertyType.IsAssignableFrom(typeof(FwdProfile)) && obj is Extension && node.InnerText != String.Empty)
                        {
                            // An empty element leaves the profile reference unset. Otherwise
                            // ReadProfileRef assigns it now or defers it until the extension's
                            // profiles are saved.
                            ReadProfileRef(obj as Extension, node.InnerText, p);
                        }
                    }
                }
                else if (p.PropertyType.IsArray)
                {
                    // A null result, for an unhandled array type or a skipped forwarding-rule
                    // array, leaves the property unchanged.
                    Object[] objArr = ReadObjectArray(p, parentNode, obj);
                    if (objArr != null)
                    {
                        if (p.CanWrite)
                            p.SetValue(obj, objArr, null);
                    }
                }
                else if (p.PropertyType.IsAssignableFrom(typeof(RuleConditionGroup)))
                {
                    // The group object the property already holds is filled in place from the
                    // RuleConditionGroup child of the parent element.
                    ReadRuleCondGroup(p.GetValue(obj, null), parentNode);
                }
                else if (p.PropertyType.IsAssignableFrom(typeof(Destination)))
                {
                    // The destination object the property already holds is filled in place; an
                    // exception from ReadDestinationObject ends up in the catch below.
                    ReadDestinationObject(p.GetValue(obj, null), parentNode);
                }
            }
            catch (Exception ex)
            {
                // This catch isolates the failure to one property, so the caller continues with
                // the object's remaining properties.
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + ex.Message);
                Log.Error("Error in ReadObject");
                Log.Exception(ex);
            }
            Log.Info("End read object");
        }

        /// <summary>
        /// Loads all properties of a class object from its xml node
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="obj"></param>
        void ReadClassObject(XmlNode parentNode, Object obj)
        {
            // Entry point for reading any element into an object. It copies every public instance
            // property through ReadObject, then runs extra steps for gateways and IVRs that need
            // more than property copying. A null object is skipped silently.
            try
            {
                Log.Info("Begin read class object");
                if (obj != null)
                {
                    // Properties are read in the order reflection returns them, which affects
                    // deferred profile references: if a profile reference is met before the
                    // profile array, ReadProfileRef has to defer it.
                    PropertyInfo[] propsArr = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                    foreach (PropertyInfo p in propsArr)
                    {
                        ReadObject(p, parentNode, obj);
                    }

                    // The gateway step runs after the generic copy because it needs the gateway
                    // type, which the copy has just set, and it saves the gateway itself.
                    if (obj is Gateway)
                        ReadGatewayObj(obj as Gateway, parentNode);

                    if (obj is IVR)
                        ReadIvr(obj as IVR, parentNode);
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadClassObject");
                Log.Exception(e);
            }
            Log.Info("End read class object");
        }

        /// <summary>
        /// Loads all objects of a kind
        /// </summary>
        /// <param name="p"></param>
        /// <param name="rootNode"></param>
        Object[] ReadObjectArray(PropertyInfo p, XmlNode rootNode, Object obj)
        {
            // Builds the child objects for an array property. Each case creates one object per XML
            // element through the owner's factory, then each object is filled with
            // ReadClassObject. DN members, outbound groups and BLFs are resolved or converted
            // directly and return early. The result replaces the property's value in ReadObject.
            Object[] objArr = null;
            try
            {
                Log.Info("Begin read object array");
                Boolean readFwObjs = false;
                // Elements are looked up as property name, slash, element type name; for a
                // PhoneDevices property of type PhoneDevice[] the path is
                // "PhoneDevices/PhoneDevice".
                XmlNodeList xmlNList = rootNode.SelectNodes(p.Name + "/" + p.PropertyType.Name.Replace("[]", "").Trim());

                if (xmlNList != null)
                {
                    switch (p.PropertyType.Name)
                    {
                        case "HoursRange[]":
                            // Hour ranges are created on the current tenant, whatever object owns
                            // the property.
                            objArr = new HoursRange[xmlNList.Count];
                            Tenant ten = GetTenantByName(_currentTenant);
                            for (int i = 0; i < xmlNList.Count; i++)
                            {
                                objArr[i] = ten.CreateHoursRange();
                            }
                            break;

                        case "PhoneDevice[]":
                            // If the owner is not an extension, the array keeps null entries and
                            // ReadClassObject skips them.
                            objArr = new PhoneDevice[xmlNList.Count];
                            if (obj is Extension)
                            {
                                for (int i = 0; i < xmlNList.Count; i++)
                                {
                                    objArr[i] = (obj as Extension).CreatePhoneDevice();
                                }
                            }
                            break;

                        case "BusyLampField[]":
                            if (xmlNList.Count > 0)
                            {
                                // The old BLFs are read into temporary objects and written into
                                // the phone device template by ConvertBlfs; the property is then
                                // set to an empty array.
                                BusyLampField[] oldBlfArr = new BusyLampField[xmlNList.Count];
                                for (int i = 0; i < xmlNList.Count; i++)
                                {
                                    oldBlfArr[i] = (obj as PhoneDevice).CreateBusyLampField();
                                    ReadClassObject(xmlNList[i], oldBlfArr[i]);
                                }
                                ConvertBlfs(oldBlfArr, obj as PhoneDevice);
                            }
                            objArr = new BusyLampField[0];
                            return objArr;

                        case "ExtensionRule[]":
                            // Forwarding rules are read for extensions from backups below major
                            // version 9, or for forward profiles while an extension is being
                            // restored, but not for profiles whose name contains "Dummy" in
                            // backups of version 9 or later. For example, a profile named
                            // "AwayDummy" from a version 9 backup gets no rules here. Otherwise
                            // the result is null and the property is left unchanged.
                            if ((_bigVersNumer < 9 && obj is Extension || obj is FwdProfile && _currentDn != null && _currentDn is Extension) &&
                                !(_bigVersNumer >= 9 && obj is FwdProfile && (obj as FwdProfile).Name.Contains("Dummy")))
                            {
                                objArr = new ExtensionRule[xmlNList.Count];
                                // For a forward profile, the rules are created on the extension
                                // that is being restored.
                                Extension ext = obj is Extension ? obj as Extension : _currentDn as Extension;
                                for (int i = 0; i < xmlNList.Count; i++)
                                {
                                    objArr[i] = ext.CreateForwardingRule();
                                }
                            }
                            break;

                        case "FwdProfile[]":
                            // With no profile elements an empty array is returned, and the
                            // extension's profiles are replaced by nothing.
                            objArr = new FwdProfile[xmlNList.Count];
                            if (obj is Extension)
                            {
                                if (xmlNList.Count > 0)
                                {
                                    Extension ext = obj as Extension;
                                    // The extension is saved before its profiles are created when
                                    // its hash code is 0.
                                    if (ext.GetHashCode() == 0)
                                        ext.Save();

                                    for (int i = 0; i < xmlNList.Count; i++)
                                    {
                                        objArr[i] = ext.CreateFwdProfile(String.Empty);
                                    }
                                    // Profiles are read and saved through CheckAndSaveFwProfiles
                                    // instead of the loop below, which also records them by name
                                    // for later references.
                                    readFwObjs = true;
                                }
                            }
                            break;

                        case "ExternalLineRule[]":
                            objArr = new ExternalLineRule[xmlNList.Count];
                            if (obj is ExternalLine)
                            {
                                for (int i = 0; i < xmlNList.Count; i++)
                                {
                                    objArr[i] = (obj as ExternalLine).CreateRoutingRule();
                                }
                            }
                            break;

                        case "IVRForward[]":
                            objArr = new IVRForward[xmlNList.Count];
                            if (obj is IVR)
                            {
                                for (int i = 0; i < xmlNList.Count; i++)
                                {
                                    objArr[i] = (obj as IVR).CreateIVRForward();
                                }
                            }
                            break;

                        case "DN[]":
                            // Members are read from "Members/Member" rather than the default path,
                            // and the first attribute of each element holds the DN number; an
                            // element without attributes leaves a null entry.
                            xmlNList = rootNode.SelectNodes("Members/Member");
                            objArr = new DN[xmlNList.Count];
                            for (int i = 0; i < xmlNList.Count; i++)
                            {
                                if (xmlNList[i].Attributes.Count > 0)
                                    objArr[i] = FindOrCreateDn(xmlNList[i].Attributes[0].Value, GetTenantByName(_currentTenant), xmlNList[i]);
                            }
                            return objArr;

                        case "DNRange[]":
                            objArr = new DNRange[xmlNList.Count];
                            if (obj is OutboundRule)
                            {
                                for (int i = 0; i < xmlNList.Count; i++)
                                {
                                    objArr[i] = (obj as OutboundRule).CreateDNRange();
                                }
                            }
                            break;

                        case "Group[]":
                            // Outbound rule groups are resolved by name from the groups already
                            // restored; for any other owner the result is null.
                            if (obj is OutboundRule)
                                objArr = ReadOutboundGroups(rootNode, "DNGroups");
                            return objArr;

                        case "Prompt[]":
                            objArr = new Prompt[xmlNList.Count];
                            if (obj is PromptSet)
                            {
                                for (int i = 0; i < xmlNList.Count; i++)
                                {
                                    // Each prompt gets a transcription of three spaces before its
                                    // stored fields are read, so the value stays when the backup
                                    // has no transcription element.
                                    objArr[i] = (obj as PromptSet).CreatePrompt();
                                    (objArr[i] as Prompt).Transcription = "   ";
                                }
                            }
                            break;

                        case "OutboundRoute[]":
                            // Outbound routes are not created; the objects the rule already holds
                            // are filled from the elements in order.
                            objArr = p.GetValue(obj, null) as Object[];
                            break;

                        default:
                            // Array types not listed here are not restored, and the property keeps
                            // its current value.
                            return null;
                    }

                    if (objArr != null)
                    {
                        if (readFwObjs)
                        {
                            // The returned array holds only the saved profiles, without duplicate
                            // names or unmatched dummy profiles, so it can be shorter than the
                            // element list.
                            objArr = CheckAndSaveFwProfiles(objArr, xmlNList);
                        }
                        else
                        {
                            // Element i fills object i, relying on the arrays created above having
                            // one entry per element.
                            for (int i = 0; i < xmlNList.Count; i++)
                            {
                                ReadClassObject(xmlNList[i], objArr[i]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadClassObject");
                Log.Exception(e);
                // After a failure the partly built array is still returned, and ReadObject applies
                // it.
                return objArr;
            }
            finally
            {
                Log.Info("End read object array");
            }
            return objArr;
        }

        private void CheckBLFFileName(Extension ext)
        {
            try
            {
                // Runs for version 10 backups. When the first phone device has a second
                // provisioning file name and the extension has no PHDEVFILENAME property yet, that
                // name is stored as the property; an existing property is kept. Errors are only
                // logged.
                if (ext.PhoneDevices.Length > 0 && !string.IsNullOrEmpty(ext.PhoneDevices[0].ProvisioningFilename2))
                {
                    var oldProp = ext.GetPropertyByName("PHDEVFILENAME");

                    if (oldProp == null)
                        Utilities.CreateOrUpdateProp(ext, "PHDEVFILENAME", "The blf file name for the current extension", ext.PhoneDevices[0].ProvisioningFilename2);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error on changing the file name");
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Converts the old blfs into the phone device template of the current extension
        /// </summary>
        /// <param name="oldBlfArr"></param>
        /// <param name="phDev"></param>
        private void ConvertBlfs(BusyLampField[] oldBlfArr, PhoneDevice phDev)
        {
            try
            {
                // Works on _currentDn, not on the phone device's owner, so it depends on
                // ReadDnObjects having set the extension being restored. The template file name is
                // written to PHDEVFILENAME before any BLF is added.
                Extension ext = _currentDn as Extension;
                Templates.PhoneDevice.LocalPhoneDevice template = Templates.PhoneDevice.LocalPhoneDevice.GetPhoneDevice(ext);
                ext.SetProperty("PHDEVFILENAME", template.FileName, PropertyType.String, "The blf file name for the current extension");

                foreach (TCX.Configuration.BusyLampField oldBlf in oldBlfArr)
                {
                    if (oldBlf.Extension != null)
                    {
                        TCX.Configuration.Templates.PhoneDevice.BLF itmBlf = new TCX.Configuration.Templates.PhoneDevice.BLF();
                        // Each BLF's entry uses the target's hash code as its ID and the target's
                        // number as its value; targets that are extensions become Extension
                        // entries, any other DN becomes FeatureCode.
                        itmBlf.BLFID = oldBlf.Extension.GetHashCode().ToString();
                        itmBlf.BLFValue = oldBlf.Extension.Number;
                        itmBlf.Number = oldBlf.Number.ToString();
                        itmBlf.Type = oldBlf.Extension is TCX.Configuration.Extension ? TCX.Configuration.Templates.PhoneDevice.BLFType.Extension : TCX.Configuration.Templates.PhoneDevice.BLFType.FeatureCode;
                        // Entries are keyed by BLF number, so a later BLF with the same number
                        // replaces an earlier one.
                        template.BLFS[itmBlf.Number] = itmBlf;
                    }

                }
                // The template is saved for the device's MAC only when at least one BLF had a
                // target; the file name property is set either way.
                if (template.BLFS.Count > 0) template.Save(ext, phDev.MAC);

            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error(string.Format("An error occurred while converting the old blfs for extension: {0}", _currentDn));
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Reads the outbound groups
        /// </summary>
        /// <param name="rootNode"></param>
        /// <returns></returns>
        private Group[] ReadOutboundGroups(XmlNode rootNode, string grpNodeName)
        {
            // Returns groups named under the given child element, skipping names with no restored
            // group. For example, DNGroups with "Sales" and "Unknown" gives a one-element array if
            // only "Sales" has been restored. Names are trimmed before lookup.
            if (rootNode.ChildNodes.Count == 0)
                return new Group[0];

            XmlNode dnGrps = rootNode.SelectSingleNode(grpNodeName);

            if (dnGrps == null)
                return new Group[0];

            List<Group> tempGrpList = new List<Group>();
            foreach (XmlNode grp in dnGrps.ChildNodes)
            {
                if (_grpsDict.ContainsKey(grp.InnerText.Trim()))
                {
                    tempGrpList.Add(_grpsDict[grp.InnerText.Trim()]);
                }
            }

            return tempGrpList.ToArray();
        }

        /// <summary>
        /// Reads a dictionary object
        /// </summary>
        /// <param name="lbody"></param>
        /// <param name="p"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        private Dictionary<string, string> ReadDictionary(Object obj, PropertyInfo p, XmlNode node)
        {
            Log.Info("Begin read dictionary");
            // Adds each Entry element's Name and Value attributes to the dictionary the property
            // already holds. Entries with fewer than two attributes are skipped; a name already in
            // the dictionary makes Add throw into ReadObject's catch.
            Dictionary<string, string> dict = p.GetValue(obj, null) as Dictionary<string, string>;
            XmlNodeList xmlNList = node.SelectNodes("Entry");
            foreach (XmlNode n in xmlNList)
            {
                if (n.Attributes.Count >= 2)
                {
                    // Attributes are read by name, so an entry with two attributes that are not
                    // Name and Value throws here.
                    dict.Add(n.Attributes["Name"].Value, n.Attributes["Value"].Value);
                }
            }
            Log.Info("End read dictionary");

            return dict;
        }

        /// <summary>
        /// Parse phonesystem objects
        /// </summary>
        /// <param name="parentNode"></param>
        void ReadPhoneSystemObjects(XmlNode parentNode)
        {
            Log.Info("Begin read phone system objects");

            // Handles one child of the PhoneSystem root. A license element is activated and
            // nothing else is read from it; any other element is treated as a list of system-level
            // objects.
            if (parentNode.Name.Equals("license"))
            {
                ReadLicense(parentNode);
                _form.AddMessToDbListView("Read license");
                return;
            }

            string objName = string.Empty;
            Object obj = null;
            try
            {
                // A new object is created for each child element through the root factory, filled
                // by reflection, then handled according to its kind.
                foreach (XmlNode childNode in parentNode.ChildNodes)
                {
                    switch (childNode.Name)
                    {
                        case "Gateway":
                            obj = ps.CreateGateway();
                            break;
                        case "VoipProvider":
                            obj = ps.CreateVoipProvider();
                            break;
                        case "Parameter":
                            obj = ps.CreateParameter();
                            break;
                        case "Codec":
                            obj = ps.CreateCodec();
                            break;
                        case "PhoneModel":
                            obj = ps.CreatePhoneModel();
                            break;
                        case "PromptSet":
                            obj = ps.CreatePromptSet();
                            break;
                        case "BlackListEntry":
                            obj = ps.CreateBlackListEntry();
                            break;
                        case "Tenant":
                            // The first Tenant child restores every tenant in the document through
                            // an absolute path and ends this group, so the rest of this group is
                            // not read here.
                            ReadTenants();
                            return;
                        default:
                            // The first child that is not a known kind ends the loop, and any
                            // later siblings in the same group are not read.
                            return;
                    }
                    // A failure inside this call is caught in ReadClassObject, so the per-kind
                    // save below still runs for the object.
                    ReadClassObject(childNode, obj);

                    switch (childNode.Name)
                    {
                        case "Parameter":
                            try
                            {
                                #region old Parameter
                                Parameter prm = obj as Parameter;
                                // These parameters keep their current values; break leaves the
                                // switch, so the restored copy is never saved.
                                if (prm.Name.Equals("VERSION") || prm.Name.Equals("BUILD") || prm.Name.Equals("APPPATH") || prm.Name.Equals("IVRPROMPTPATH") || prm.Name.Equals("WEBSERVER"))
                                    break;
                                // Each of the listed path parameters is rebased onto the current
                                // application folder.
                                if (prm.Name.Equals("VMN_TEMPLATE"))
                                    RebuildCommonAppPath(prm);
                                if (prm.Name.Equals("CALLHISTTEMPLPERCALL"))
                                    RebuildCommonAppPath(prm);
                                if (prm.Name.Equals("CALLHISTTEMPLSINGLE"))
                                    RebuildCommonAppPath(prm);
                                if (prm.Name.Equals("CALLHISTTEMPLSOCK"))
                                    RebuildCommonAppPath(prm);
                                if (prm.Name.Equals("CALLHISTTEMPLSOCKLISTEN"))
                                    RebuildCommonAppPath(prm);
                                if (prm.Name.Equals("MUSICONHOLDFILE"))
                                    RebuildCommonAppPath(prm);
                                if (prm.Name.Equals("SECURESIPPATH"))
                                    RebuildCommonAppPath(prm);

                                // The prompt-set choice is switched to the fixed folder value,
                                // which ClearOldData and the PromptSet restore both keep.
                                if (_ignoreCurrPrompt && prm.Name.Equals("ACPRMSET"))
                                    prm.Value = "8210986B-9412-497f-AD77-3A554F4A9BDB";

                                // A parameter that already exists takes the backup's description,
                                // type and value, so the existing object is updated instead of a
                                // second one with the same name being created.
                                Parameter oldPrm = ps.GetParameterByName(prm.Name);

                                if (oldPrm != null)
                                {
                                    oldPrm.Description = prm.Description;
                                    oldPrm.Type = prm.Type;
                                    oldPrm.Value = prm.Value;
                                    prm = oldPrm;
                                    _form.AddMessToDbListView("Restoring old parameter: " + oldPrm.Name);
                                }
                                else
                                    _form.AddMessToDbListView("Restoring new parameter: " + prm.Name);

                                // For backups below major version 9, the music-on-hold file is
                                // moved into the Data\Ivr\Prompts folder under the application
                                // data path and returned to the caller unsaved. For example,
                                // "C:\old\hold.wav" becomes that folder plus "hold.wav".
                                if (_bigVersNumer < 9 && prm.Name.Equals("MUSICONHOLDFILE"))
                                {
                                    prm.Value = System.IO.Path.Combine(System.IO.Path.Combine(_appDataPath, @"Data\Ivr\Prompts"), System.IO.Path.GetFileName(prm.Value));
                                    musicOnHoldPrm = prm;
                                }
                                else
                                    prm.Save();
                                #endregion old Prm
                            }
                            catch (Exception e)
                            {
                                _dbError = true;
                                _form.AddMessToDbListView("Exception: " + e.Message);
                                Log.Error("Error in ReadPhoneSystemObjects (ReadClassObject)");
                                Log.Exception(e);
                            }
                            break;

                        case "Codec":
                            try
                            {
                                // A codec with the same name as one kept by ClearOldData copies
                                // RFC name, sampling rate and visibility into the existing object,
                                // which is saved instead; other codecs are saved as new.
                                Codec codec = obj as Codec;

                                //Check if old Codec
                                if (_codecNameToCodec.ContainsKey(codec.Name))
                                {
                                    Codec oldCodec = _codecNameToCodec[codec.Name];
                                    oldCodec.RFCName = codec.RFCName;
                                    oldCodec.SamplingRate = codec.SamplingRate;
                                    oldCodec.Visibility = codec.Visibility;
                                    codec = oldCodec;
                                }

                                codec.Save();
                                _form.AddMessToDbListView("Restoring codec: " + (obj as Codec).Name);
                            }
                            catch (Exception e)
                            {
                                _dbError = true;
                                _form.AddMessToDbListView("Exception: " + e.Message);
                                Log.Error("Error in ReadPhoneSystemObjects (case Codec)");
                                Log.Exception(e);
                            }
                            break;
                        case "BlackListEntry":
                            try
                            {
                                BlackListEntry bkEntry = obj as BlackListEntry;

                                // A missing or empty mask is stored as an empty string rather than
                                // null.
                                if (string.IsNullOrEmpty(bkEntry.IPMask))
                                    bkEntry.IPMask = string.Empty;

                                bkEntry.Save();

                                _form.AddMessToDbListView("Restoring Denied IPs: " + (obj as BlackListEntry).IPAddr);
                            }
                            catch (Exception e)
                            {
                                _dbError = true;
                                _form.AddMessToDbListView("Exception: " + e.Message);
                                Log.Error("Error in ReadPhoneSystemObjects (case BlackListEntry)");
                                Log.Exception(e);
                            }
                            break;

                        case "PhoneModel":
                            try
                            {
                                (obj as PhoneModel).Save();
                                _form.AddMessToDbListView("Restoring Phone Model: " + (obj as PhoneModel).ModelName);
                            }
                            catch (Exception e)
                            {
                                _dbError = true;
                                _form.AddMessToDbListView("Exception: " + e.Message);
                                Log.Error("Error in ReadPhoneSystemObjects (case PhoneModel)");
                                Log.Exception(e);
                            }
                            break;

                        case "PromptSet":
                            // Prompt sets in the fixed folder are not saved, so the one kept by
                            // ClearOldData is not overwritten or duplicated.
                            try
                            {
                                //exclude the current prompt set
                                if (!((obj as PromptSet).Folder.Equals("8210986B-9412-497f-AD77-3A554F4A9BDB")))
                                {
                                    (obj as PromptSet).Save();
                                    _form.AddMessToDbListView("Restoring Prompt Set: " + (obj as PromptSet).PromptSetName);
                                }
                            }
                            catch (Exception e)
                            {
                                _dbError = true;
                                _form.AddMessToDbListView("Exception: " + e.Message);
                                Log.Error("Error in ReadPhoneSystemObjects (case PromptSet)");
                                Log.Exception(e);
                            }
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadPhoneSystemObjects ");
                Log.Exception(e);
            }
            finally
            {
                Log.Info("End read phone system objects");
            }
        }

        /// <summary>
        /// Rebuilds the path for common app path
        /// </summary>
        /// <param name="prm"></param>
        private void RebuildCommonAppPath(Parameter prm)
        {
            // Rebases a path from another installation onto Utilities.AppPath, keeping what
            // follows the first separator after the first "brivolia" match (case-insensitive). For
            // example, "D:\X\Brivolia\Data\a.txt" becomes AppPath combined with "Data\a.txt". A
            // backslash is looked for first, then a forward slash. A value with no match, or with
            // nothing after the separator, is left as it is and an error is logged; a null value
            // is skipped without logging.
            string prmVal = string.Empty;
            if (prm.Value != null)
            {
                prmVal = prm.Value;
                string commApData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                int indx = prmVal.ToLower().IndexOf("brivolia");
                if (indx != -1)
                {
                    string tmpStr = prmVal.Substring(indx);
                    indx = tmpStr.IndexOf(@"\");
                    if (indx == -1)
                        indx = tmpStr.IndexOf(@"/");

                    if (indx != -1 && (indx + 1) < tmpStr.Length)
                    {
                        prm.Value = System.IO.Path.Combine(Utilities.AppPath, tmpStr.Substring(indx + 1));
                    }
                    else
                        indx = -1;
                }

                if (indx == -1)
                    Log.Error(string.Format("Could not update path for parameter: {0}", prm.Name));
            }
        }

        /// <summary>
        /// Parse tenant object
        /// </summary>
        void ReadTenants()
        {
            // Restores every tenant element with its DNs and attributes, then recreates the
            // backed-up properties on the first restored tenant, checks that the operator
            // parameter points to an existing extension, and may create the SP park extensions. A
            // failure in one tenant is logged and the next tenant is still read.
            Log.Info("Begin read tenants");
            // The absolute path finds tenants wherever this is called from, which is why
            // ReadPhoneSystemObjects returns right after the call.
            XmlNodeList childNodes = _xmlDoc.DocumentElement.SelectNodes("/PhoneSystem/Tenants/Tenant");
            Tenant newTenant;
            Tenant restoredTen = null;

            foreach (XmlNode tenantChild in childNodes)
            {
                try
                {

                    #region Tenant and objects related to it
                    newTenant = ps.CreateTenant();
                    _currentTenant = newTenant;
                    ReadClassObject(tenantChild, newTenant);
                    #region Rename tenants which are called Default Tenant
                    // "Default Tenant" in any case is renamed to "default" before the first save.
                    if (newTenant.Name.ToLower().Equals("default tenant"))
                        newTenant.Name = "default";

                    #endregion
                    newTenant.Save();
                    _form.AddMessToDbListView("Restoring Tenant: " + newTenant.Name);

                    // The number-to-type map is built before any DN is read, so references to DNs
                    // later in the file can be created with the right type.
                    CreateDnToObjDict(tenantChild);

                    // Only the first tenant that gets this far receives the backed-up bill entries
                    // below.
                    if (restoredTen == null)
                        restoredTen = newTenant;

                    foreach (XmlNode childNode in tenantChild.ChildNodes)
                    {
                        #region Dn Objects
                        // Each DN container goes to ReadDnObjects; every other child is treated as
                        // a container of tenant attributes.
                        if (childNode.Name.Equals("DN"))
                        {
                            ReadDnObjects(childNode);
                        }
                        else
                            ReadTenantAttributes(childNode);
                        #endregion
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    _dbError = true;
                    _form.AddMessToDbListView("Exception: " + e.Message);
                    Log.Error("Error in ReadTenants ");
                    Log.Exception(e);
                }
                finally
                {
                    Log.Info("End read tenants");
                }
            }

            try
            {
                // Properties still in the backup dictionary are those the file did not contain.
                // Each one is recreated on the first tenant and counted in cntr.
                if (restoredTen != null)
                {
                    _form.AddMessToDbListView("Restoring old bill entries");
                    int cntr = 0;
                    foreach (KeyValuePair<string, TenantProperty> tenProp in _tenantPropDict)
                    {
                        TenantProperty tpObj = restoredTen.CreateProperty();
                        tpObj.Name = tenProp.Value.Name;
                        tpObj.Description = tenProp.Value.Description;
                        tpObj.Type = tenProp.Value.Type;
                        tpObj.Value = tenProp.Value.Value;
                        tpObj.Save();
                        cntr++;
                        _form.AddMessToDbListView("Restoring bill entry: " + tpObj.Name);
                    }

                    restoredTen.Refresh();
                    TenantProperty tprop = restoredTen.GetPropertyByName("BILLENTRIES");
                    if (tprop != null)
                    {
                        // When no old-format bill entries were seen, the stored count is increased
                        // by the recreated properties; for example "4" plus 3 gives "7". Otherwise
                        // the counter from ReadTenantAttributes is used, for example 1 plus 3
                        // gives "4".
                        tprop.Value = _newTenPropCount == -1 ? (StringToInt(tprop.Value) + cntr).ToString() : (_newTenPropCount + cntr).ToString();
                    }
                    else
                    {
                        tprop = restoredTen.CreateProperty();
                        tprop.Name = "BILLENTRIES";
                        tprop.Type = PropertyType.Int;
                        // A new BILLENTRIES property gets one less than the number of recreated
                        // properties; for 3 it is "2", and with none it is "-1".
                        tprop.Value = (cntr - 1).ToString();
                    }
                    tprop.Save();
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadTenants (save the backed up properties)");
                Log.Exception(e);
            }

            try
            {
                _form.AddMessToDbListView("Check the operator extension");
                PhoneSystem ps = PhoneSystem.Root;
                // With no tenants, index 0 throws and the catch below reports it, so the operator
                // check is skipped.
                Tenant ten = ps.GetTenants()[0];
                if (ten != null)
                {
                    // A missing OPERATOR parameter is created with an empty value, which makes the
                    // check below assign the first extension and save it.
                    Parameter prm = ps.GetParameterByName("OPERATOR");
                    if (prm == null)
                    {
                        prm = ps.CreateParameter();
                        prm.Name = "OPERATOR";
                        prm.Description = "Operator extension number";
                        prm.Type = ParameterType.String;
                        prm.Value = "";
                    }
                    // The operator number is compared exactly with each extension number after
                    // trimming; for example " 100 " matches extension "100".
                    string extNumStr = prm.Value.Trim();
                    Boolean exsist = false;
                    Extension[] extArr = ten.GetExtensions();
                    if (extNumStr != string.Empty)
                    {
                        foreach (Extension ext in extArr)
                        {
                            if (ext.Number.Equals(extNumStr))
                            {
                                exsist = true;
                                break;
                            }
                        }
                    }
                    // With no extensions on the first tenant the parameter is not changed, and a
                    // newly created one is not saved.
                    if (extArr.Length > 0)
                    {
                        if ((!exsist) || extNumStr.Equals(string.Empty))
                        {
                            prm.Value = extArr[0].Number;
                            prm.Save();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception when restoring the default op extension: " + e.Message);
                Log.Error("Error in ReadTenants ");
                Log.Exception(e);
            }

            // SP park extensions are created once, after all tenants, depending on the version
            // check against VersionSPParkAdded.
            if(Utilities.IsGreaterOrEqThanRestoredVers(_bigVersNumer, _version, VersionSPParkAdded))
            {
                Utilities.CreateSpParkExtensions();
            }
        }

        /// <summary>
        /// Reads a tenant's attributes - ph book entries, group objects and tenant property objects
        /// </summary>
        /// <param name="tenantChild"></param>
        private void ReadTenantAttributes(XmlNode tenantChild)
        {
            // Reads one container of tenant-level objects: properties, phone book entries, office
            // holidays, outbound rules and groups. Each is created on the current tenant, filled
            // by reflection and saved. A failure stops the remaining elements in this container.
            try
            {
                Log.Info("Begin read tenants attributes");
                Object obj = null;
                Tenant ten = GetTenantByName(_currentTenant);

                foreach (XmlNode node in tenantChild.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "TenantProperty":
                            obj = ten.CreateProperty();
                            break;
                        case "PhoneBookEntry":
                            obj = ten.CreatePhoneBookEntry();
                            break;
                        case "OfficeHoliday":
                            obj = ten.CreateOfficeHoliday();
                            break;
                        case "OutboundRule":
                            obj = ten.CreateOutboundRule();
                            break;
                        case "Group":
                            obj = ten.CreateGroup();
                            break;
                        default:
                            break;
                    }

                    if (obj != null)
                        ReadClassObject(node, obj);

                    switch (node.Name)
                    {
                        case "TenantProperty":
                            #region
                            TenantProperty te = obj as TenantProperty;
                            // Restoring a property removes its backup copy, so ReadTenants does
                            // not recreate it; this also happens for properties skipped below.
                            if (_tenantPropDict.ContainsKey(te.Name))
                                _tenantPropDict.Remove(te.Name);

                            // In backups below this version, rate, prefix and name bill properties
                            // are not restored, and each other BILL_ property adds one to the bill
                            // counter.
                            if (_version < 7164650L)
                            {
                                if (te.Name.Contains("BILLRATE_") || te.Name.Contains("BILLPREF_") || te.Name.Contains("BILLNAME_"))
                                    continue;
                                else if (te.Name.Contains("BILL_"))
                                    _newTenPropCount++;
                            }
                            te.Save();
                            _form.AddMessToDbListView("Restoring Tenant property: " + te.Name);
                            #endregion
                            break;

                        case "PhoneBookEntry":
                            (obj as PhoneBookEntry).Save();
                            _form.AddMessToDbListView("Restoring Phone Entry : " + (obj as PhoneBookEntry).PhoneNumber);
                            break;

                        case "OfficeHoliday":
                            (obj as OfficeHoliday).Save();
                            _form.AddMessToDbListView("Restoring Office Holiday : " + (obj as OfficeHoliday).Name);
                            break;

                        case "OutboundRule":
                            OutboundRule outlinRule = obj as OutboundRule;
                            // Priorities from older backups are multiplied by five, so 3 becomes
                            // 15.
                            if (_version < 7040160)
                                outlinRule.Priority = outlinRule.Priority * 5;
                            outlinRule.Save();
                            _form.AddMessToDbListView("Restoring Outbound Rule : " + outlinRule.Name);
                            break;

                        case "Group":
                            Group grp = obj as Group;
                            // The group is saved before its properties are created, then recorded
                            // by name for outbound rules read later.
                            grp.Save();
                            ReadGroupProperties(node, grp);
                            _grpsDict[grp.Name] = grp;
                            _form.AddMessToDbListView("Restoring Group: " + (obj as Group).Name);
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadTenantAttributes ");
                Log.Exception(e);
            }
            finally
            {
                Log.Info("End read tenants attributes");
            }
        }

        /// <summary>
        /// Reads dn objects
        /// </summary>
        /// <param name="dnNode"></param>
        private void ReadDnObjects(XmlNode dnNode)
        {
            // Restores one DN container. It ensures PARK and UNPARK parameters exist, restores the
            // special menu first, then reads each DN element that has a Number: it finds or
            // creates the DN, fills it, converts old formats, saves it and adds its properties and
            // phone book entries. Afterwards it creates missing park extensions and the management
            // group.
            try
            {
                Log.Info("Begin read dn objects");
                if (dnNode != null)
                {
                    _currentDn = null;
                    XmlNode numberNode;

                    // Missing park parameters are created with the default codes "*0" and "*1"
                    // before any DN is read.
                    Parameter parkPrm = PhoneSystem.Root.GetParameterByName("PARK");
                    Parameter unparkPrm = PhoneSystem.Root.GetParameterByName("UNPARK");

                    if (parkPrm == null)
                    {
                        parkPrm = PhoneSystem.Root.CreateParameter();
                        parkPrm.Name = "PARK";
                        parkPrm.Description = "The parking parameter";
                        parkPrm.Type = ParameterType.String;
                        parkPrm.Value = "*0";
                        parkPrm.Save();
                    }

                    if (unparkPrm == null)
                    {
                        unparkPrm = PhoneSystem.Root.CreateParameter();
                        unparkPrm.Name = "UNPARK";
                        unparkPrm.Description = "The un-parking parameter";
                        unparkPrm.Type = ParameterType.String;
                        unparkPrm.Value = "*1";
                        unparkPrm.Save();
                    }

                    // The special menu is restored before the loop, and its number is returned so
                    // the loop can skip the same element.
                    string specMenuExtNo = RestoreSpecialMenuExt(dnNode);

                    foreach (XmlNode childNode in dnNode.ChildNodes)
                    {
                        // Elements without a Number child are skipped entirely.
                        numberNode = childNode.SelectSingleNode("Number");
                        if (numberNode != null)
                        {
                            if (childNode.Name == "ExternalLine")
                            {
                                // External lines are always created fresh, bound to the gateway
                                // named in the element; the number is set afterward.
                                _currentDn = CreateExternalLine(childNode);
                                if (_currentDn == null)
                                {
                                    // A line whose gateway was rejected as an old SIP gateway is
                                    // skipped without a message.
                                    XmlNode gateway = childNode.SelectSingleNode("Gateway");
                                    if (gateway != null && _rejectedGateways.Contains(gateway.InnerText))
                                        continue;
                                }

                                if (_currentDn != null)
                                    _currentDn.Number = numberNode.InnerText;
                            }
                            else
                            {
                                // Profile state from the previous DN is cleared, so profile names
                                // cannot resolve to another extension's profiles.
                                if (_profNameToObj != null || _unsavedProfProps != null)
                                {
                                    _profNameToObj = null;
                                    if (_unsavedProfProps != null)
                                        _unsavedProfProps = null;
                                }
                                // The DN is created unsaved so it can be filled first; an existing
                                // DN with this number in the tenant is reused.
                                _currentDn = FindOrCreateDn(numberNode.InnerText, GetTenantByName(_currentTenant), childNode.Name, false);
                            }

                            if (_currentDn == null)
                            {
                                _form.AddMessToDbListView("The following element:" + childNode.Name + " is not implemented");
                                continue;
                            }

                            // The special menu was already restored by RestoreSpecialMenuExt.
                            if (_currentDn is SpecialMenu && _currentDn.Number.Equals(specMenuExtNo))
                                continue; ;

                            _form.AddMessToDbListView("Restoring " + (_currentDn).GetType().Name + ": " + _currentDn.Number);
                            // Filling the DN also reads its arrays, which can create forwarding
                            // rules, profiles and phone devices that depend on _currentDn being
                            // set.
                            ReadClassObject(childNode, _currentDn);

                            #region Convert old objects

                            try
                            {
                                if (_currentDn is ExternalLine)
                                {
                                    ExternalLine lineObj = _currentDn as ExternalLine;
                                    if (_bigVersNumer < 9)
                                    {
                                        // For backups below major version 9, when the first
                                        // routing rule has data, rules with data are moved ahead
                                        // of rules without it, keeping their order. For example,
                                        // A("123"), B(""), C("456") becomes A, C, B. Every rule is
                                        // also passed through CheckAndUpdateLienRule.
                                        if (lineObj.RoutingRules.Length > 0 && lineObj.RoutingRules[0].Data != String.Empty)
                                        {
                                            List<ExternalLineRule> rulesList = new List<ExternalLineRule>();
                                            foreach (ExternalLineRule rule in lineObj.RoutingRules)
                                            {
                                                CheckAndUpdateLienRule(rule);

                                                if (rule.Data.Trim() != string.Empty)
                                                    rulesList.Add(rule);
                                            }

                                            foreach (ExternalLineRule rule in lineObj.RoutingRules)
                                            {
                                                if (rule.Data.Trim() == string.Empty)
                                                    rulesList.Add(rule);
                                            }

                                            lineObj.RoutingRules = rulesList.ToArray();
                                        }
                                        else
                                        {
                                            foreach (ExternalLineRule rule in lineObj.RoutingRules)
                                            {
                                                CheckAndUpdateLienRule(rule);
                                            }
                                        }
                                    }
                                    else if (_bigVersNumer == 9)
                                    {
                                        // For version 9 backups, lines on H323, RightFax, SIP or
                                        // VoIP provider gateways with no routing rules get two
                                        // inbound reject rules, one for office hours and one for
                                        // non-office hours.
                                        if (lineObj.Gateway != null && (TCX.Configuration.GatewayType.H323 == lineObj.Gateway.Type ||
                                            TCX.Configuration.GatewayType.RightFax == lineObj.Gateway.Type ||
                                            TCX.Configuration.GatewayType.SIP == lineObj.Gateway.Type ||
                                            TCX.Configuration.GatewayType.VoipProvider == lineObj.Gateway.Type)
                                            )
                                        {
                                            if (lineObj.RoutingRules == null || lineObj.RoutingRules.Length == 0)
                                            {
                                                ExternalLineRule[] rulesArr = new ExternalLineRule[2];

                                                rulesArr[0] = lineObj.CreateRoutingRule();
                                                rulesArr[1] = lineObj.CreateRoutingRule();

                                                rulesArr[0].Conditions.Condition = ps.GetRuleConditionByType(RuleConditionType.Auto);
                                                rulesArr[1].Conditions.Condition = ps.GetRuleConditionByType(RuleConditionType.Auto);
                                                rulesArr[0].Conditions.Hours = ps.GetRuleHourTypeByType(RuleHoursType.LocalOfficeHours);
                                                rulesArr[1].Conditions.Hours = ps.GetRuleHourTypeByType(RuleHoursType.LocalNonOfficeHours);
                                                rulesArr[0].Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.Inbound);
                                                rulesArr[1].Conditions.CallType = ps.GetRuleCallTypeByType(RuleCallTypeType.Inbound);
                                                rulesArr[0].Forward.To = TCX.Configuration.DestinationType.Reject;
                                                rulesArr[1].Forward.To = TCX.Configuration.DestinationType.Reject;

                                                lineObj.RoutingRules = rulesArr;
                                            }
                                        }
                                    }
                                }

                                if (_currentDn is TCX.Configuration.Queue)
                                {
                                    TCX.Configuration.Queue queueObj = _currentDn as TCX.Configuration.Queue;
                                    if (_bigVersNumer < 9)
                                    {
                                        // For backups below major version 9, intro and on-hold
                                        // file names are put under the Data\Ivr\Prompts folder of
                                        // the application data path.
                                        if (queueObj.IntroFile != null && queueObj.IntroFile.Trim() != string.Empty)
                                        {
                                            queueObj.IntroFile = System.IO.Path.Combine(System.IO.Path.Combine(_appDataPath, @"Data\Ivr\Prompts"), queueObj.IntroFile);
                                        }

                                        if (queueObj.OnHoldFile != null && queueObj.OnHoldFile != string.Empty)
                                        {
                                            queueObj.OnHoldFile = System.IO.Path.Combine(System.IO.Path.Combine(_appDataPath, @"Data\Ivr\Prompts"), queueObj.OnHoldFile);
                                        }
                                    }
                                    // A queue left without an on-hold file gets the default
                                    // onhold.wav from the same prompts folder.
                                    if (string.IsNullOrEmpty(queueObj.OnHoldFile))
                                    {
                                        queueObj.OnHoldFile = System.IO.Path.Combine(_appDataPath, @"Data\Ivr\Prompts\onhold.wav");
                                    }
                                }

                                // Deferred profile references are applied before the save, once
                                // the profiles exist.
                                if (_currentDn is Extension && _unsavedProfProps != null)
                                    SetExtProfileProperties(_currentDn as Extension);

                                //Read the Extension's properties
                                ReadDNProperties(childNode, _currentDn);

                                // The DN is saved after its properties are set and before phone
                                // book entries, which are created from the saved DN.
                                _currentDn.Save();

                                //Read the extensions' phone book entries
                                ReadPhBookEntries(childNode, _currentDn);
                                if (_currentDn is Extension)
                                {
                                    // Extensions from backups below major version 9 get their
                                    // forwarding rules converted to profiles, or default profiles
                                    // when they have none.
                                    if (_bigVersNumer < 9)
                                        WriteExtAdditData(_currentDn as Extension);

                                    // Depending on the version check against
                                    // VersionSpecificHrExclHolFix, profile rules with no hour
                                    // ranges copy the extension's specific hours.
                                    if (Utilities.IsGreaterOrEqThanRestoredVers(_bigVersNumer, _version, VersionSpecificHrExclHolFix))
                                    {
                                        CheckAndUpdateSpecHoursForExt(_currentDn as Extension);
                                    }

                                    Utilities.CheckAndUpdateProvIp(_currentDn as Extension);
                                    Utilities.CheckAndUpdateTcxProvIp(_currentDn as Extension);
                                    if (_bigVersNumer == 10) CheckBLFFileName(_currentDn as Extension);
                                }

                            }
                            #endregion Convert old objects
                            catch (Exception e)
                            {
                                _dbError = true;
                                _form.AddMessToDbListView("Exception: " + e.Message);
                                Log.Error("Error in ReadDnObjects ");
                                Log.Exception(e);
                            }
                        }
                        // Reset after each element, so the next FindOrCreateDn call does not reuse
                        // this DN.
                        _currentDn = null;
                    }

                    // Park extensions are created for PARK or UNPARK values that no park extension
                    // in the tenant has; matching trims the parameter value.
                    Tenant ten = GetTenantByName(_currentTenant);
                    ParkExtension[] ppExtArr = ten.GetParkExtensions();
                    Boolean parkPrmFnd = false;
                    Boolean unparkPrmFnd = false;
                    foreach (ParkExtension ppExt in ppExtArr)
                    {
                        if (parkPrm != null && ppExt.Number.Equals(parkPrm.Value.Trim()))
                            parkPrmFnd = true;
                        if (unparkPrm != null && ppExt.Number.Equals(unparkPrm.Value.Trim()))
                            unparkPrmFnd = true;
                    }

                    if (!parkPrmFnd)
                    {
                        if (parkPrm != null)
                        {
                            _currentDn = ten.CreateParkExtension();
                            _currentDn.Number = parkPrm.Value;
                            _currentDn.Save();
                        }
                    }
                    if (!unparkPrmFnd)
                    {
                        if (unparkPrm != null)
                        {
                            _currentDn = ten.CreateParkExtension();
                            _currentDn.Number = unparkPrm.Value;
                            _currentDn.Save();
                        }
                    }

                    #region Management Group
                    // A group named "__MANAGEMENT__" is created when the tenant has none.
                    Group[] grpsArr = ten.GetExtensionGroups();
                    Boolean mngGrpFnd = false;
                    foreach (Group grp in grpsArr)
                    {
                        if (grp.Name.Equals("__MANAGEMENT__"))
                        {
                            mngGrpFnd = true;
                            break;
                        }
                    }
                    if (!mngGrpFnd)
                    {
                        Group mngGrp = ten.CreateGroup();
                        mngGrp.Name = "__MANAGEMENT__";
                        mngGrp.Save();

                        GroupProperty mngGrpProp = mngGrp.CreateProperty();
                        mngGrpProp.Name = "AssistantRights";
                        mngGrpProp.Description = "";
                        mngGrpProp.Type = PropertyType.String;
                        // The new group gets an AssistantRights property holding a fixed XML
                        // string of rights flags.
                        mngGrpProp.Value = "<r><exd e=\"1\"/><ops e=\"1\"/><rec e=\"0\"/><inc e=\"1\"/></r>";
                        mngGrpProp.Save();
                    }
                    #endregion
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadDnObjects ");
                Log.Exception(e);
            }
            finally
            {
                Log.Info("End read dn objects");
            }
        }

        /// <summary>
        /// Checks and updates the old routing rules
        /// </summary>
        /// <param name="rule"></param>
        private void CheckAndUpdateLienRule(ExternalLineRule rule)
        {
            // Destinations that need an internal DN are turned into Reject when the rule has none,
            // so old rules pointing to lost DNs do not keep an empty target. Other destination
            // types are left as they are.
            if (rule.Forward.To == DestinationType.Extension ||
                   rule.Forward.To == DestinationType.ExternalLine ||
                   rule.Forward.To == DestinationType.IncomingCallRoute ||
                   rule.Forward.To == DestinationType.Queue ||
                   rule.Forward.To == DestinationType.Conference ||
                   rule.Forward.To == DestinationType.ParkExtension ||
                   rule.Forward.To == DestinationType.Redirect
                   )
            {
                if (rule.Forward.Internal == null)
                    rule.Forward.To = DestinationType.Reject;
            }
        }

        /// <summary>
        /// Restores the special menu ext there was an error when creating it whithout callerid
        /// </summary>
        /// <param name="dnNode"></param>
        /// <returns></returns>
        private string RestoreSpecialMenuExt(XmlNode dnNode)
        {
            try
            {
                // Only the first SpecialMenu element is restored here. Its number is returned so
                // ReadDnObjects can skip it; if there is none or restoring it fails, an empty
                // string is returned and no element is skipped.
                XmlNode specMenu = dnNode.SelectSingleNode("SpecialMenu");
                if (specMenu != null)
                {
                    XmlNode numberNode = specMenu.SelectSingleNode("Number");
                    _currentDn = FindOrCreateDn(numberNode.InnerText, GetTenantByName(_currentTenant), specMenu.Name, false);
                    _form.AddMessToDbListView("Restoring " + (_currentDn).GetType().Name + ": " + _currentDn.Number);
                    ReadClassObject(specMenu, _currentDn);
                    _currentDn.Save();
                    return _currentDn.Number;
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadDnObjects ");
                Log.Exception(e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes some additional fields in the extension's properties, converts the old cf object with the new profile objects
        /// </summary>
        /// <param name="ext"></param>
        private void WriteExtAdditData(Extension ext)
        {
            // Extensions with no forwarding rules get default profiles; otherwise their rules are
            // converted by Utilities.ConvertFwRules.
            if (ext.ForwardingRules.Length == 0)
            {
                Utilities.CreateDefProfiles(ext);
                return;
            }

            Utilities.ConvertFwRules(ext, true);
        }

        /// <summary>
        /// Reads a gateway object
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="rootNode"></param>
        void ReadGatewayObj(Gateway gateway, XmlNode rootNode)
        {
            try
            {
                Log.Info("Begin read gateway objects");

                #region  Old Objects conversion

                // SIP gateways from backups below this version are not restored: the name is
                // recorded, the gateway is never saved, and external lines on it are skipped
                // later.
                if (gateway.Type == GatewayType.SIP && _version < 7039600)
                {
                    _rejectedGateways.Add(gateway.Name);
                    return;
                }

                #endregion

                // Codecs are matched to existing ones by the RFCName attribute. The gateway's
                // codec list is replaced only when the element lists at least one codec, and
                // entries with no match are dropped.
                XmlNodeList codecNodeList = rootNode.SelectNodes("Codecs/codec");
                Codec[] cArr = ps.GetCodecs();
                if (codecNodeList.Count > 0)
                {
                    List<Codec> cList = new List<Codec>();
                    foreach (XmlNode cNode in codecNodeList)
                    {
                        if (cNode.Attributes.Count >= 1)
                        {
                            // A codec with no match for the RFC name is left out.
                            Codec codec = FindCodecByRfcName(cNode.Attributes["RFCName"].Value, cArr);
                            if (codec != null)
                                cList.Add(codec);
                        }
                    }
                    gateway.Codecs = cList.ToArray();
                }

                // The three binding lists are read from their ArrayOf elements and replace the
                // gateway's current lists, empty when the element is missing.
                gateway.InboundParams = ReadGatewayParameterBindings(gateway, "InboundParam", rootNode);
                gateway.OutboundParams = ReadGatewayParameterBindings(gateway, "OutboundParam", rootNode);
                gateway.SourceIdentification = ReadGatewayParameterBindings(gateway, "SourceIdentification", rootNode);

                if (gateway is VoipProvider)
                {
                    VoipProvider vProvider = gateway as VoipProvider;
                    // The DID field is resolved by the parameter name in the first attribute of
                    // SIPFieldWithDID.
                    XmlNode xmlNode = rootNode.SelectSingleNode("SIPFieldWithDID");
                    if (xmlNode != null && xmlNode.Attributes.Count > 0)
                        vProvider.SIPFieldWithDID = ps.GetGatewayParameterByName(xmlNode.Attributes[0].Value);
                    _form.AddMessToDbListView("Restoring voip provider: " + gateway.Name);
                    Utilities.CheckAndUpdateStunSrvIP(vProvider);
                }
                else
                    _form.AddMessToDbListView("Restoring gateway: " + gateway.Name);

                try
                {
                    gateway.Save();
                    List<Gateway> gList = new List<Gateway>();
                    // After the gateway is saved, each of its codecs gets this gateway added to
                    // its gateway list and is saved. Nothing here checks whether the gateway is
                    // already in the list.
                    foreach (Codec c in gateway.Codecs)
                    {
                        gList.Clear();

                        //I suppose here some codec may be restored two times
                        if (c.Gateways != null)
                            foreach (Gateway g in c.Gateways)
                            {
                                gList.Add(g);
                            }

                        gList.Add(gateway);
                        c.Gateways = gList.ToArray();
                        c.Save();
                    }
                }
                catch (Exception ex)
                {
                    _dbError = true;
                    Log.Error("Error in ReadGatewayObj ");
                    Log.Exception(ex);
                    throw ex;
                }

            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadGatewayObj ");
                Log.Exception(e);
            }
            finally
            {
                Log.Info("End read gateway objects");
            }
        }

        /// <summary>
        /// Reads gateway parameter bindings
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="name"></param>
        /// <param name="rootNode"></param>
        /// <returns></returns>
        GatewayParameterBinding[] ReadGatewayParameterBindings(Gateway gateway, string name, XmlNode rootNode)
        {
            Log.Info("Begin read gateway parameter bindings");
            // The path is "ArrayOf" plus the name, slash, the name; for "InboundParam" it is
            // "ArrayOfInboundParam/InboundParam".
            XmlNodeList bindingsNodeList = rootNode.SelectNodes("ArrayOf" + name + "/" + name);
            List<GatewayParameterBinding> gpBList = new List<GatewayParameterBinding>();
            if (bindingsNodeList != null)
            {
                GatewayParameterBinding gpB;
                foreach (XmlNode bNode in bindingsNodeList)
                {
                    try
                    {
                        if (bNode.Attributes.Count >= 2)
                        {
                            gpB = gateway.CreateGatewayParameterBinding();
                            // Attributes are read by position: the parameter name, then the value
                            // name, then an optional custom value. Elements with fewer than two
                            // attributes are skipped.
                            gpB.Param = ps.GetGatewayParameterByName(bNode.Attributes[0].Value);
                            gpB.Value = ps.GetGatewayParameterValueByName(bNode.Attributes[1].Value);
                            if (bNode.Attributes.Count > 2)
                            {
                                gpB.Custom = bNode.Attributes[2].Value;
                            }
                            gpBList.Add(gpB);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing binding is left out of the list without stopping the others,
                        // and it is not shown on the form.
                        _dbError = true;
                        Log.Error("Error in ReadGatewayObj ");
                        Log.Exception(ex);
                    }
                    finally
                    {
                        Log.Info("End read gateway parameter bindings");
                    }
                }
            }
            return gpBList.ToArray();
        }

        /// <summary>
        /// Reads ivr object
        /// </summary>
        /// <param name="ivr"></param>
        /// <param name="parentNode"></param>
        void ReadIvr(IVR ivr, XmlNode parentNode)
        {
            Log.Info("Begin read ivr");
            // The timeout destination is resolved by number in the current tenant and created with
            // its backup type if it does not exist yet.
            XmlNode node = parentNode.SelectSingleNode("TimeoutForwardDN");
            if (node != null)
            {
                DN fwrdDn = FindOrCreateDn(node.InnerText, GetTenantByName(_currentTenant), node);
                ivr.TimeoutForwardDN = fwrdDn;
            }
            Log.Info("End read ivr");
        }

        /// <summary>
        /// Reads ivr forward objects
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="parentNode"></param>
        void ReadIvrForward(Object obj, XmlNode parentNode)
        {
            Log.Info("Begin read ivr forward");
            // Reads number, forward type and forward DN from the parent element. ReadObject can
            // call it once for each matching property of the same forward, and each call sets the
            // same values again.
            if (obj is IVRForward)
            {
                IVRForward ivrF = obj as IVRForward;
                XmlNode node = parentNode.SelectSingleNode("Number");
                if (node != null)
                {
                    // An empty number gives int.MinValue, which an unchecked cast turns into 0;
                    // "300" becomes 44.
                    ivrF.Number = (byte)StringToInt(node.InnerText);
                }

                node = parentNode.SelectSingleNode("ForwardType");
                if (node != null)
                {
                    // The forward type name is matched case-sensitively against IVRForwardType.
                    ivrF.ForwardType = (IVRForwardType)Enum.Parse(ivrF.ForwardType.GetType(), node.InnerText, false);
                }

                node = parentNode.SelectSingleNode("ForwardDN");
                if (node != null)
                {
                    // A forward DN that cannot be found or created leaves the existing value.
                    DN fwrdDn = FindOrCreateDn(node.InnerText, GetTenantByName(_currentTenant), parentNode);
                    if (fwrdDn != null)
                    {
                        ivrF.ForwardDN = fwrdDn;
                    }
                }
            }
            Log.Info("End read ivr forward");
        }

        /// <summary>
        /// Reads rule condition groups
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="rootNode"></param>
        void ReadRuleCondGroup(Object obj, XmlNode rootNode)
        {
            // Sets hours, call type and condition from the first attribute of each child under
            // RuleConditionGroup, looking up each by its enum name. A missing child element
            // throws, and the fields after it are not set.
            Log.Info("Begin read rule condition group");
            RuleConditionGroup ruleCondG;
            if (obj is RuleConditionGroup)
            {
                ruleCondG = obj as RuleConditionGroup;
            }
            else
                return;

            try
            {
                // The path is relative to the rule element, not to the group.
                XmlNode node = rootNode.SelectSingleNode("RuleConditionGroup/Hours");
                if (node.Attributes.Count > 0)
                {
                    ruleCondG.Hours = ps.GetRuleHourTypeByType((RuleHoursType)Enum.Parse(typeof(RuleHoursType), node.Attributes[0].Value, false));
                }

                node = rootNode.SelectSingleNode("RuleConditionGroup/CallType");
                if (node.Attributes.Count > 0)
                {
                    ruleCondG.CallType = ps.GetRuleCallTypeByType((RuleCallTypeType)Enum.Parse(typeof(RuleCallTypeType), node.Attributes[0].Value, false));
                }

                node = rootNode.SelectSingleNode("RuleConditionGroup/Condition");
                if (node.Attributes.Count > 0)
                {
                    ruleCondG.Condition = ps.GetRuleConditionByType((RuleConditionType)Enum.Parse(typeof(RuleConditionType), node.Attributes[0].Value, false));
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadRuleCondGroup ");
                Log.Exception(e);
            }
            finally
            {
                Log.Info("End read rule condition group");
            }
        }

        /// <summary>
        /// Reads destination objects
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="rootNode"></param>
        void ReadDestinationObject(Object obj, XmlNode rootNode)
        {
            // Fills the destination from the element named after its runtime type, then resolves
            // the internal DN from the first attribute of the Internal child, except for Reject
            // and BusyTone. The exception is rethrown so ReadObject records it.
            try
            {
                Log.Info("Begin read destination object");
                Destination destObj;
                if (obj is Destination)
                {
                    destObj = obj as Destination;
                }
                else
                    return;

                // A missing element makes this null; ReadClassObject then reads nothing, and the
                // next step throws.
                XmlNode destNode = rootNode.SelectSingleNode(destObj.GetType().Name);
                ReadClassObject(destNode, destObj);

                if (destObj.To != DestinationType.Reject && destObj.To != DestinationType.BusyTone)
                {
                    destNode = destNode.SelectSingleNode("Internal");
                    if (destNode != null && destNode.Attributes.Count > 0)
                    {
                        destObj.Internal = FindOrCreateDn(destNode.Attributes[0].Value, GetTenantByName(_currentTenant), rootNode);
                    }
                }
            }
            catch (Exception ex)
            {
                _dbError = true;
                Log.Error("Error in ReadDestinationObject ");
                Log.Exception(ex);
                throw ex;
            }
            finally
            {
                Log.Info("End read destination object");
            }
        }

        /// <summary>
        /// Reads gateway object
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="rootNode"></param>
        void ReadGateway(Object obj, XmlNode rootNode)
        {
            Log.Info("Begin read gateway");
            // Only gateways already saved can be matched, by exact name; with no match the route's
            // gateway is left unchanged.
            XmlNode gateway = rootNode.SelectSingleNode("Gateway");
            if (gateway != null)
            {
                Gateway[] gateways = ps.GetGateways();
                foreach (Gateway gat in gateways)
                {
                    if (gat.Name.Equals(gateway.InnerText))
                    {
                        (obj as OutboundRoute).Gateway = gat;
                        return;
                    }
                }
            }
            Log.Info("End read gateway");
        }

        /// <summary>
        /// Reads profile references to extension objects
        /// </summary>
        /// <param name="ext">extension object</param>
        /// <param name="profName">profile name</param>
        /// <param name="p">property info of profile type</param>
        void ReadProfileRef(Extension ext, string profName, PropertyInfo p)
        {
            Log.Info("Begin read extension profile reference");
            // Assigns the profile right away if it was already saved for this extension. Otherwise
            // the name is stored under the property's name, for example CurrentProfile to "Away",
            // and SetExtProfileProperties resolves it before the extension is saved.
            if (_profNameToObj != null && _profNameToObj.ContainsKey(profName))
            {
                p.SetValue(ext, _profNameToObj[profName], null);
            }
            else
            {
                if (_unsavedProfProps == null)
                    _unsavedProfProps = new Dictionary<string, string>();

                _unsavedProfProps[p.Name] = profName;
            }
            Log.Info("End read extension profile reference");
        }

        /// <summary>
        /// Music-on-hold parameter from a backup below major version 9, kept unsaved by
        /// ReadPhoneSystemObjects and returned by LoadDbFile.
        /// </summary>
        private Parameter musicOnHoldPrm;

        /// <summary>
        /// Reads license
        /// </summary>
        /// <param name="licenseNode"></param>
        void ReadLicense(XmlNode licenseNode)
        {
            // Skipped entirely when the form reports ActiveSync.
            if (_form.ActiveSync)
                return;

            Log.Info("Begin read license");
            string liceneceKey = string.Empty;
            string company = string.Empty;
            string contact = string.Empty;
            string email = string.Empty;
            string phone = string.Empty;
            string country = string.Empty;
            string reseller = string.Empty;

            foreach (XmlNode subNode in licenseNode.ChildNodes)
            {
                switch (subNode.Name)
                {
                    case "licensekey":
                        liceneceKey = subNode.InnerText;
                        break;
                    case "company":
                        company = subNode.InnerText;
                        break;
                    case "contact":
                        contact = subNode.InnerText;
                        break;
                    case "email":
                        email = subNode.InnerText;
                        break;
                    case "phone":
                        phone = subNode.InnerText;
                        break;
                    case "country":
                        country = subNode.InnerText;
                        break;
                    case "reseller":
                        reseller = subNode.InnerText;
                        break;
                    default:
                        break;
                }
            }

            // Activation is tried only when key, company, contact, email, phone and country are
            // all non-empty; reseller may be empty.
            if (liceneceKey != string.Empty && company != string.Empty && contact != string.Empty && email != string.Empty && phone != string.Empty && country != string.Empty)
            {
                try
                {
                    cmStatus.Licence license = new cmStatus.Licence();
                    license.setRegistryPath(GenericUtilsNet.GlobalProperties.RegPath);
                    // The product version is set on the license object before activation.
                    SetProductVersion(license);
                    if (!license.Activate(liceneceKey, company, contact, email, phone, country, System.IO.Path.Combine(_appDataPath, _licFilePath), new string[] { reseller }))
                    {
                        string error = license.Error();
                        // On failure, the log message is chosen by the codes found as substrings
                        // in the error text, and the full error is always logged too.
                        if (error.Contains("103"))
                            Log.Error("Old Key");
                        else
                            if (error.Contains("14") || error.Contains("14") || error.Contains("15") || error.Contains("16") || error.Contains("17") || error.Contains("18") || error.Contains("19") || error.Contains("20") || error.Contains("21") || error.Contains("22"))
                                Log.Error("The license was not activated. Server error");
                            else if (error.Contains("not found"))
                                Log.Error("The key wasn't found.");
                            else
                                Log.Error("Unexpected error while activating the license");

                        Log.Error("License couldn't be activated");
                        Log.Error("License error: " + error);
                    }
                    else
                        Log.Info("License activated");
                }
                catch (Exception ex)
                {
                    Log.Error("An error occurred while activating the license");
                    Log.Exception(ex);
                }
            }
            Log.Info("End read license");
        }

        /// <summary>
        /// Set license product version
        /// </summary>
        /// <param name="license"></param>
        private void SetProductVersion(cmStatus.Licence license)
        {
            // Takes the version from the VERSION parameter, or from the registry value when that
            // parameter is missing. For example "9.1.7000" gives major 9, minor 1, build 7000.
            // Parse errors or a missing registry key are only logged and no version is set.
            try
            {
                Version ver = null;
                Parameter verPrm = PhoneSystem.Root.GetParameterByName("VERSION");

                if (verPrm != null)
                {
                    ver = new Version(verPrm.Value.Trim());
                }
                else
                {
                    Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GenericUtilsNet.GlobalProperties.RegPath);
                    string verStr = (string)registryKey.GetValue("Version");
                    if (verStr != null)
                    {
                        ver = new Version(verStr.Trim());
                    }
                }

                if (ver != null)
                {
                    // The parts are narrowed to byte and ushort.
                    license.SetVersion((byte)ver.Major, (byte)ver.Minor, (ushort)ver.Build);
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while setting license version");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Creates external line object
        /// </summary>
        /// <param name="parentNode"></param>
        /// <returns></returns>
        DN CreateExternalLine(XmlNode parentNode)
        {
            // Creates an external line on the current tenant for the gateway named in the
            // element's Gateway child. It returns null when that child is missing or no existing
            // gateway has that name.
            try
            {
                Log.Info("Begin create external line");
                XmlNode gateway = parentNode.SelectSingleNode("Gateway");
                if (gateway != null)
                {
                    Tenant ten = GetTenantByName(_currentTenant);
                    Gateway[] gateways = ps.GetGateways();
                    foreach (Gateway gat in gateways)
                    {
                        if (gat.Name.Equals(gateway.InnerText))
                        {
                            return ten.CreateExternalLine(gat);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in ReadLicense ");
                Log.Exception(e);
            }
            finally
            {
                Log.Info("End create external line");
            }
            return null;
        }

        /// <summary>
        /// Find codec by RFC name
        /// </summary>
        /// <param name="rFCName"></param>
        /// <param name="codecArr"></param>
        /// <returns></returns>
        Codec FindCodecByRfcName(string rFCName, Codec[] codecArr)
        {
            Log.Info("Begin find codec by RFC name");
            // Returns the first codec whose RFC name matches exactly, case included, or null.
            foreach (Codec c in codecArr)
            {
                if (c.RFCName.Equals(rFCName))
                {
                    return c;
                }
            }
            Log.Info("End find codec by RFC name");
            return null;
        }

        /// <summary>
        /// Parse string to integer
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static int StringToInt(string str)
        {
            // Empty text gives int.MinValue and unparseable text gives 0, so callers can tell the
            // two apart. Surrounding spaces are trimmed, so " 42 " gives 42; null makes Trim throw
            // inside the try, which also gives 0.
            Log.Info("Begin parse string to integer");
            if (str == string.Empty)
                return int.MinValue;
            int retVal = int.MinValue;

            try
            {
                retVal = int.Parse(str.Trim());
            }
            catch (Exception e)
            {
                Log.Error("Error in StringToInt ");
                Log.Exception(e);
                return 0;
            }
            Log.Info("End parse string to integer");
            return retVal;
        }

        /// <summary>
        /// Find is specified dn
        /// </summary>
        /// <returns></returns>
        bool IsSpecifiedDn(string number, Tenant tenant, XmlNode destNode, string name)
        {
            Log.Info("Begin is specified DN");
            // Climbs from the given node to its nearest DN ancestor, then looks for a child named
            // after the given element whose Number matches. A node without a DN ancestor makes the
            // climb reach null and throw.
            while (destNode.Name != "DN")
            {
                destNode = destNode.ParentNode;
            }

            //check if this dn is in the members list
            XmlNodeList memberNodeList = destNode.SelectNodes(name);
            if (memberNodeList != null)
            {
                foreach (XmlNode member in memberNodeList)
                {
                    XmlNode memberNode = member.SelectSingleNode("Number");
                    if (memberNode != null && memberNode.InnerText.Equals(number))
                    {
                        return true;
                    }
                }
            }
            Log.Info("End is specified DN");
            return false;
        }

        /// <summary>
        /// Reads group properties
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="grp"></param>
        void ReadGroupProperties(XmlNode rootNode, Group grp)
        {
            Log.Info("Begin read group properties");
            // Each GroupProperty is created on the saved group, filled and saved; a failure skips
            // only that property.
            XmlNodeList propNodeList = rootNode.SelectNodes("Properties/GroupProperty");
            GroupProperty grpProp;
            foreach (XmlNode propNode in propNodeList)
            {
                try
                {
                    grpProp = grp.CreateProperty();
                    ReadClassObject(propNode, grpProp);
                    grpProp.Save();
                }
                catch (Exception e)
                {
                    _dbError = true;
                    _form.AddMessToDbListView("Error: " + e.Message);
                    Log.Error("Error in ReadGroupProperties ");
                    Log.Exception(e);
                }
                finally
                {
                    Log.Info("End read group properties");
                }
            }
        }

        /// <summary>
        /// Reads DN properties
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="dnObj"></param>
        void ReadDNProperties(XmlNode rootNode, DN dnObj)
        {
            Log.Info("Begin read DN properties");
            XmlNodeList propNodeList = rootNode.SelectNodes("Properties/DNProperty");
            // A single property object is reused for every element. SaveDnProp copies its values
            // onto the DN, then its description, value and type are reset so leftovers do not
            // carry into the next element.
            DNProperty dnProp = dnObj.CreateProperty();
            foreach (XmlNode propNode in propNodeList)
            {
                try
                {
                    SaveDnProp(dnObj, dnProp, propNode, true);
                    dnProp.Description = string.Empty;
                    dnProp.Value = string.Empty;
                    dnProp.Type = PropertyType.String;
                }
                catch (Exception e)
                {
                    _dbError = true;
                    _form.AddMessToDbListView("Error: " + e.Message);
                    Log.Error("Error in ReadDNProperties ");
                    Log.Exception(e);
                }
                finally
                {
                    Log.Info("End read DN properties");
                }
            }
        }

        private void SaveDnProp( DN dnObj, DNProperty dnProp, XmlNode node, bool throwEx)
        {
            try
            {
                ReadClassObject(node, dnProp);

                // BLACKLISTPROPNAMES and SIMPLEFWRULETYPE are not copied onto the DN. Errors are
                // rethrown only when throwEx is true.
                if (dnProp.Name.Equals("BLACKLISTPROPNAMES") || dnProp.Name.Equals("SIMPLEFWRULETYPE"))
                    return;

                dnObj.SetProperty(dnProp.Name, dnProp.Value, dnProp.Type, dnProp.Description);
            }
            catch (Exception ex)
            {
                if (throwEx)
                    throw ex;
            }
        }

        /// <summary>
        /// Reads phone book entries
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="dnObj"></param>
        void ReadPhBookEntries(XmlNode rootNode, DN dnObj)
        {
            Log.Info("Begin read phone book entries");
            // Entries are created from the saved DN; a failing entry is reported and the others
            // are still restored.
            XmlNodeList entryNodeList = rootNode.SelectNodes("PhoneBookEntries/PhoneBookEntry");
            PhoneBookEntry phBookEntry;
            foreach (XmlNode entryNode in entryNodeList)
            {
                try
                {
                    phBookEntry = dnObj.CreatePhoneBookEntry();
                    ReadClassObject(entryNode, phBookEntry);

                    phBookEntry.Save();
                }
                catch (Exception e)
                {
                    _dbError = true;
                    _form.AddMessToDbListView("Error: " + e.Message);
                    Log.Error("Error in ReadPhBookEntries ");
                    Log.Exception(e);
                }
                finally
                {
                    Log.Info("End read phone book entries");
                }
            }
        }

        /// <summary>
        /// Checks and saves the old extension's fw profiles and the new ones
        /// </summary>
        /// <param name="profileArr"></param>
        private Object[] CheckAndSaveFwProfiles(Object[] profileArr, XmlNodeList nodeList)
        {
            // Fills each profile and saves the first one of each name, recording it for later
            // references. Names containing "Dummy" are set aside and handled by SaveDummyProfiles.
            // For example, Available, Away, Available, AvailableDummy saves Available and Away;
            // AvailableDummy then takes Available's rules, and the result is those three.
            bool hasOldDummyMod = false;
            _profNameToObj = new Dictionary<string, FwdProfile>();
            List<FwdProfile> fwMList = new List<FwdProfile>();

            for (int i = 0; i < profileArr.Length; i++)
            {
                ReadClassObject(nodeList[i], profileArr[i]);
                FwdProfile prof = profileArr[i] as FwdProfile;
                // Dummy profiles are skipped in this pass because they take rules from the regular
                // profiles saved here.
                if (prof.Name.Contains("Dummy"))
                {
                    if (!hasOldDummyMod)
                        hasOldDummyMod = true;

                    continue;
                }

                // A second profile with an already saved name is dropped and never saved.
                if (!_profNameToObj.ContainsKey(prof.Name))
                {
                    prof.Save();
                    _profNameToObj[prof.Name] = prof;
                    fwMList.Add(prof);
                }
            }

            if (hasOldDummyMod)
                SaveDummyProfiles(profileArr, _profNameToObj, fwMList);

            return fwMList.ToArray();
        }

        /// <summary>
        /// Saves the dummy profiles
        /// </summary>
        /// <param name="profileArr"></param>
        /// <param name="profileDict"></param>
        /// <param name="profileLst"></param>
        private void SaveDummyProfiles(object[] profileArr, Dictionary<string, FwdProfile> profileDict, List<FwdProfile> profileLst)
        {
            // Only profiles whose hash code is 0 are considered. Each known dummy name takes the
            // forwarding rules of its matching saved profile, if there is one, and is saved and
            // added to the result.
            FwdProfile prof;
            foreach (Object obj in profileArr)
            {
                prof = obj as FwdProfile;
                if (prof != null && prof.GetHashCode() == 0)
                {
                    switch (prof.Name)
                    {
                        case "AvailableDummy":
                            if (profileDict.ContainsKey("Available"))
                                prof.ForwardingRules = profileDict["Available"].ForwardingRules;
                            break;

                        case "AwayDummy":
                            if (profileDict.ContainsKey("Away"))
                                prof.ForwardingRules = profileDict["Away"].ForwardingRules;
                            break;

                        case "Out of office Dummy":
                            if (profileDict.ContainsKey("Out of office"))
                                prof.ForwardingRules = profileDict["Out of office"].ForwardingRules;
                            break;

                        case "CustomDummy 1":
                            if (profileDict.ContainsKey("Custom 1"))
                                prof.ForwardingRules = profileDict["Custom 1"].ForwardingRules;
                            break;

                        case "CustomDummy 2":
                            if (profileDict.ContainsKey("Custom 2"))
                                prof.ForwardingRules = profileDict["Custom 2"].ForwardingRules;

                            break;

                        default:
                            // Unknown dummy names skip the save and are not returned.
                            continue;
                    }

                    prof.Save();
                    profileLst.Add(prof);
                }
            }
        }

        /// <summary>
        /// Sets the extension's profile properties 
        /// </summary>
        /// <param name="ext"></param>
        private void SetExtProfileProperties(Extension ext)
        {
            // Nothing is applied until profiles were read for this extension. Names that match no
            // saved profile leave the property unchanged.
            if (_profNameToObj != null)
                foreach (KeyValuePair<string, string> kvp in _unsavedProfProps)
                {
                    switch (kvp.Key)
                    {
                        case "CurrentProfile":
                            if (!_profNameToObj.ContainsKey(kvp.Value))
                                continue;
                            ext.CurrentProfile = _profNameToObj[kvp.Value];
                            break;

                        case "FallbackProfile":
                            if (!_profNameToObj.ContainsKey(kvp.Value))
                                continue;
                            ext.FallbackProfile = _profNameToObj[kvp.Value];
                            break;

                        case "OverrideProfile":
                            if (_profNameToObj.ContainsKey(kvp.Value))
                                ext.OverrideProfile = _profNameToObj[kvp.Value];
                            break;

                        default:
                            break;
                    }
                }
        }

        /// <summary>
        /// Find or creates a dn
        /// </summary>
        /// <param name="number">dn number</param>
        /// <param name="tenant">tenant object</param>
        /// <param name="type">type de dn</param>
        /// <param name="save">save the object after creating it</param>
        /// <returns>the dn object</returns>
        private DN FindOrCreateDn(string number, Tenant tenant, string type, bool save)
        {
            try
            {
                // Used for DN elements, where the element name gives the type. It first reuses
                // _currentDn when its hash code is 0 and its number matches, saving it; then
                // returns an existing DN with this number in the same tenant; otherwise creates
                // one of the named type. Unknown types are reported and give null.
                Log.Info("Begin find or create DN");
                #region Number=0
                //bonus check if the dn object has aleady been created this session first
                if (_currentDn != null)
                    if (_currentDn.GetHashCode() == 0)
                        if (_currentDn.Number.Equals(number))
                        {
                            _currentDn.Save();
                            return _currentDn;
                        }

                #endregion
                #region Number!=0
                // An empty number skips the lookup and always creates a new object.
                if (number != string.Empty)
                {
                    DN dn = PhoneSystem.Root.GetDNByNumber(number);
                    if (dn != null && dn.GetTenant().Name.Equals(tenant.Name))
                    {
                        return dn;
                    }
                }
                #endregion

                DN dnObj = null;

                // Fax, Extension and VoiceMail elements all become extensions, with credentials
                // and voicemail PIN cleared.
                switch (type)
                {
                    case "Fax":
                    case "Extension":
                    case "VoiceMail":
                        dnObj = tenant.CreateExtension();
                        ResetExtension(dnObj as Extension);

                        break;
                    case "FaxExtension":
                        dnObj = tenant.CreateFaxExtension();
                        break;
                    case "IVR":
                        dnObj = tenant.CreateIVR();
                        (dnObj as IVR).PromptFilename = "  ";
                        break;
                    case "RingGroup":
                        dnObj = tenant.CreateRingGroup();
                        break;
                    case "Queue":
                        dnObj = tenant.CreateQueue();
                        break;
                    case "SpecialMenu":
                        dnObj = tenant.CreateSpecialMenu();
                        break;
                    case "ConferencePlaceExtension":
                        dnObj = tenant.CreateConferencePlaceExtension();
                        break;
                    case "ParkExtension":
                        dnObj = tenant.CreateParkExtension();
                        // Park extensions are never saved here, even when save is requested.
                        save = false;
                        break;
                    default:
                        _form.AddMessToDbListView("The following element:" + type + " is not implemented");
                        return null;
                }

                dnObj.Number = number;
                if (save)
                {
                    dnObj.Save();
                }
                return dnObj;
            }
            catch (Exception e)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + e.Message);
                Log.Error("Error in  DN FindOrCreateDn ");
                Log.Exception(e);
                return null;
            }
            finally
            {
                Log.Info("End find or create DN");
            }
        }

        /// <summary>
        /// Find or creates a dn
        /// </summary>
        /// <param name="number">dn number</param>
        /// <param name="tenant">tenant object</param>
        /// <param name="childDn">xml node dn</param>
        /// <returns>the retrieved/created dn object</returns>
        private DN FindOrCreateDn(string number, Tenant tenant, XmlNode childDn)
        {
            // Used for references to other DNs. It takes the type from the tenant's number map, so
            // a number not in the backup's DN list gives null without a message. Newly created DNs
            // are always saved, so later lookups by number find them.
            Log.Info("Begin find or create DN");
            #region Number=0
            //bonus check if the dn object has aleady been created this session first
            if (_currentDn != null)
                if (_currentDn.GetHashCode() == 0)
                    if (_currentDn.Number.Equals(number))
                    {
                        _currentDn.Save();
                        return _currentDn;
                    }
            #endregion

            #region Number!=0
            // Unlike the four-argument overload, the lookup also runs for an empty number.
            DN dn = PhoneSystem.Root.GetDNByNumber(number);
            if (dn != null && dn.GetTenant().Name.Equals(tenant.Name))
            {
                return dn;
            }
            #endregion

            DN dnObj = null;
            if (_dnNoToObjName != null && _dnNoToObjName.ContainsKey(number))
            {
                switch (_dnNoToObjName[number])
                {
                    case "Fax":
                    case "Extension":
                    case "VoiceMail":
                        dnObj = tenant.CreateExtension();
                        ResetExtension(dnObj as Extension);

                        break;
                    case "FaxExtension":
                        dnObj = tenant.CreateFaxExtension();
                        break;
                    case "IVR":
                        dnObj = tenant.CreateIVR();
                        (dnObj as IVR).PromptFilename = "  ";
                        break;
                    case "Queue":
                        dnObj = tenant.CreateQueue();
                        break;
                    case "RingGroup":
                        dnObj = tenant.CreateRingGroup();
                        break;
                    case "SpecialMenu":
                        dnObj = tenant.CreateSpecialMenu();
                        break;
                    case "ConferencePlaceExtension":
                        dnObj = tenant.CreateConferencePlaceExtension();
                        break;
                    case "ParkExtension":
                        dnObj = tenant.CreateParkExtension();
                        break;
                    default:
                        _form.AddMessToDbListView("The following element:" + _dnNoToObjName[number] + " is not implemented");
                        return null;
                }
            }

            if (dnObj != null)
            {
                dnObj.Number = number;
                dnObj.Save();
            }

            Log.Info("End find or create DN");
            return dnObj;
        }

        /// <summary>
        /// Resets an extension auth or vm fields
        /// </summary>
        /// <param name="ext"></param>
        private void ResetExtension(Extension ext)
        {
            // Clears authentication ID, password, SIP ID and voicemail PIN on newly created
            // extensions.
            ext.AuthID = string.Empty;
            ext.AuthPassword = string.Empty;
            ext.SIPID = string.Empty;
            ext.VMPIN = string.Empty;
        }

        /// <summary>
        /// Created number-name dictionary
        /// </summary>
        /// <param name="tenantNode"></param>
        private void CreateDnToObjDict(XmlNode tenantNode)
        {
            // Maps each DN number in the tenant's DN container to its element name; a repeated
            // number keeps the last element. A tenant without a DN element throws, which stops
            // that tenant in ReadTenants.
            _dnNoToObjName = new Dictionary<string, string>();
            XmlNode node = tenantNode.SelectSingleNode("DN");
            foreach (XmlNode n in node.ChildNodes)
            {
                XmlNode numberNode = n.SelectSingleNode("Number");
                if (numberNode != null)
                {
                    _dnNoToObjName[numberNode.InnerText] = n.Name;
                }
            }
        }

        /// <summary>
        /// Parses string to properties types
        /// </summary>
        /// <param name="str"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        Object ParseString(string str, PropertyInfo p)
        {
            // Parses the text with the parser of the property's exact integer type and returns it
            // boxed. Parse or overflow errors flag the error and return boxed int 0. Other
            // primitive types, such as double, also fall through to boxed int 0.
            try
            {
                Log.Info("Begin parse string");
                if (p.PropertyType.IsAssignableFrom(typeof(int)))
                {
                    return Int32.Parse(str);
                }
                else if (p.PropertyType.IsAssignableFrom(typeof(uint)))
                {
                    return UInt32.Parse(str);
                }
                else if (p.PropertyType.IsAssignableFrom(typeof(short)))
                {
                    return Int16.Parse(str);
                }
                else if (p.PropertyType.IsAssignableFrom(typeof(ushort)))
                {
                    return UInt16.Parse(str);
                }
                else if (p.PropertyType.IsAssignableFrom(typeof(byte)))
                {
                    return Byte.Parse(str);
                }
                else if (p.PropertyType.IsAssignableFrom(typeof(Int64)))
                {
                    return Int64.Parse(str);
                }
                else if (p.PropertyType.IsAssignableFrom(typeof(UInt64)))
                {
                    return UInt64.Parse(str);
                }
            }
            catch (Exception ex)
            {
                _dbError = true;
                _form.AddMessToDbListView("Exception: " + ex.Message);
                Log.Error("Error in  ParseString ");
                Log.Exception(ex);
                return 0;
            }
            finally
            {
                Log.Info("End parse string");
            }
            return 0;
        }

        /// <summary>
        /// Gets a tenant object given its name
        /// </summary>
        /// <param name="currentTenant"></param>
        /// <returns></returns>
        private Tenant GetTenantByName(Tenant currentTenant)
        {
            // Returns the stored tenant whose name matches the given one, or refreshes and returns
            // the given tenant when none matches. With no tenants stored at all, _currentTenant is
            // returned whatever was passed.
            Tenant[] tenants = PhoneSystem.Root.GetTenants();
            if (tenants.Length == 0)
            {
                return _currentTenant;
            }
            foreach (Tenant tenantObj in tenants)
            {
                if (tenantObj.Name.Equals(currentTenant.Name))
                {
                    return tenantObj;
                }
            }
            currentTenant.Refresh();
            return (currentTenant);
        }

        /// <summary>
        /// Check and updates the specific for extension hour ranges that doesn't exclude the holidays
        /// </summary>
        /// <param name="ext">extension object</param>
        private static void CheckAndUpdateSpecHoursForExt(Extension ext)
        {
            try
            {
                // Reads OFFICEHOURSPROPERTIES, refreshing the extension once if it is missing.
                // When bit 0 of its value is clear, rules in the Away, Out of office and Custom 2
                // profiles that exclude holidays and have no hour ranges get copies of the
                // CustomHours ranges. Errors are only logged.
                DNProperty officeHoursProp = ext.GetPropertyByName("OFFICEHOURSPROPERTIES");

                //updates the specific hours for extensions that includes the holidays 
                if (officeHoursProp == null)
                    ext.Refresh();

                officeHoursProp = ext.GetPropertyByName("OFFICEHOURSPROPERTIES");

                if (officeHoursProp != null)
                {
                    byte currByteVal = (byte)StringToInt(officeHoursProp.Value);
                    // Bit 0 clear means holidays are included: "6" gives 6 & 1 = 0, so true; "7"
                    // gives false. An empty value gives int.MinValue, cast to 0, so true.
                    Boolean holsIncl = (((byte)1 & currByteVal) == 1) ? false : true;

                    if (holsIncl)
                    {
                        HoursRange[] oldExtSpHrRngArr = GetSpecificOfficeHoursForExt(ext);

                        if (oldExtSpHrRngArr == null)
                            return;

                        FwdProfile[] prfArr = ext.FwdProfiles;

                        foreach (FwdProfile prf in prfArr)
                        {
                            if (prf.Name.Equals("Away") || prf.Name.Equals("Out of office") || prf.Name.Equals("Custom 2"))
                            {
                                ExtensionRule[] rulesArr = prf.ForwardingRules;

                                Boolean mdfyd = false;

                                foreach (ExtensionRule rule in rulesArr)
                                {
                                    // Ranges are copied only into rules of the holiday-excluding
                                    // specific-hours type that have none, and only when there is
                                    // at least one source range.
                                    if (rule.Conditions.Hours.Type == RuleHoursType.Specific_HoursExlHoliday && rule.HoursRanges.Length == 0 && oldExtSpHrRngArr.Length > 0)
                                    {
                                        try
                                        {
                                            rule.HoursRanges = CloneHourRangeArr(rule, oldExtSpHrRngArr);
                                            mdfyd = true;
                                        }
                                        catch (Exception cpException)
                                        {
                                            Log.Error(string.Format("An error occurred while copying the hour range array for ext: {0}", ext));
                                            Log.Exception(cpException);
                                        }
                                    }
                                }

                                if (mdfyd)
                                    prf.Save();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("An error occurred while fixing the extension specific hours excluding holidays for ext: {0}", ext));
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Gets the extension's specific office hours
        /// </summary>
        /// <param name="ext">extension object</param>
        /// <returns></returns>
        private static HoursRange[] GetSpecificOfficeHoursForExt(Extension ext)
        {
            // Returns the hour ranges of the first rule of the first profile named CustomHours
            // that has rules, or null when there is none or an error occurs.
            try
            {
                FwdProfile[] prfArr = ext.FwdProfiles;

                foreach (FwdProfile prf in prfArr)
                {
                    if (prf.Name.Equals("CustomHours") && prf.ForwardingRules.Length > 0)
                        return prf.ForwardingRules[0].HoursRanges;
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("An error occurred while obtaining the specific office hours for extenion: {0}", ext));
                Log.Exception(ex);
            }

            return null;
        }

        /// <summary>
        /// Clones hour range array
        /// </summary>
        /// <param name="extRule"></param>
        /// <param name="arrToClone"></param>
        /// <returns></returns>
        private static HoursRange[] CloneHourRangeArr(ExtensionRule extRule, HoursRange[] arrToClone)
        {
            // Creates new ranges on the target rule and copies start, end and day of week from
            // each source range in order.
            HoursRange[] retVal = new HoursRange[arrToClone.Length];

            for (int i = 0; i < arrToClone.Length; i++)
            {
                retVal[i] = extRule.CreateHoursRange();
                retVal[i].StartTime = arrToClone[i].StartTime;
                retVal[i].EndTime = arrToClone[i].EndTime;
                retVal[i].DayOfWeek = arrToClone[i].DayOfWeek;
            }
            return retVal;
        }
    }
}
