/*
 * Serializes the live phone-system configuration, reached through PhoneSystem.Root, into one XML
 * document, then reads that document back to confirm it is complete. Save drives the run: it
 * writes a header, parameters, codecs, optional prompt sets, gateways, denied IPs, tenants and
 * license details, and every collection passes through WriteObject. WriteObject chooses by runtime
 * type between plain text, dictionary entries, nested arrays and WriteClassInstance.
 * WriteClassInstance writes public writable scalar properties by reflection, then adds
 * type-specific children, many of them as references by name or number. While writing, the code
 * records how many items each collection held, and IsBackupInvalid compares those counts with the
 * child counts found in the reloaded XML.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Permissions;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.DirectoryServices;
using Microsoft.Win32;
using GenericUtilsNet;
using cmStatus;
using TCX.Configuration;

namespace BackupAndRestoreDb
{
    // This class is used for the actual conversion of the database into an XML file
    class ObjectModelToXml
    {
        #region Private Members

        /// <summary>
        /// Shared output writer. Every writer method appends at its current position, so the order
        /// of calls fixes how the XML elements nest.
        /// </summary>
        XmlTextWriter xmlWriter;
        /// <summary>
        /// Receives status messages and supplies the ActiveSync and InclVoicePropts settings that
        /// are read during the run.
        /// </summary>
        BkRInterface _form;
        string _appDataPath;
        /// <summary>
        /// Relative path that Save combines with _appDataPath to find the license file it loads.
        /// </summary>
        string _licFilePath = @"Bin\license\BRIVOLIALicense.bin";
        /// <summary>
        /// When false, Save neither writes PromptSets nor sets _prmSetCount, so the check expects
        /// no PromptSets element.
        /// </summary>
        bool _inclPrompts;
        /// <summary>
        /// Set by Save before any writing. When true, the web server credential parameters are
        /// dropped and AuthPassword values are left empty.
        /// </summary>
        bool _genSupport;
        /// <summary>
        /// Expected child counts for the top-level collections, compared by IsBackupInvalid.
        /// _prmCount starts at the total number of parameters and drops by one for each parameter
        /// that WriteParameters skips.
        /// </summary>
        int _prmCount;
        int _codecsCount;
        int _prmSetCount;
        int _gwCount;
        int _tenatsCount;
        /// <summary>
        /// Per-tenant expected counts. WriteTenantObject appends one entry per tenant in writing
        /// order, so entry i belongs to the i-th child of the Tenants element.
        /// </summary>
        List<int> _tenPropCount;
        List<int> _phBookEnCount;
        List<int> _offHRngCount;
        List<int> _offHolyCount;
        List<int> _outbRulesCount;
        List<int> _grpsCount;
        List<int> _dnsCount;
        /// <summary>
        /// Holds the message of the most recently caught exception and stays empty until a catch
        /// block runs.
        /// </summary>
        string _errBackup = string.Empty;

        #endregion

        #region Constructor
        /// <summary>
        /// The writer must not have started a document yet, because Save calls WriteStartDocument
        /// itself and XmlTextWriter rejects that call once content exists.
        /// </summary>
        internal ObjectModelToXml(XmlTextWriter writer, BkRInterface form, string appDataPath, bool inclPrompts)
        {
            // Store xml writer inside member
            xmlWriter = writer;
            // Store form reference inside member
            _form = form;
            // Store application data path
            _appDataPath = appDataPath;
            // Store includePrompts setting
            _inclPrompts = inclPrompts;
            // init members count lists for checking the backup file
            _tenPropCount = new List<int>();
            // Created here because WriteTenantObject appends to these lists and IsBackupInvalid
            // indexes them by tenant position. Save never clears them.
            _phBookEnCount = new List<int>();
            _offHRngCount = new List<int>();
            _offHolyCount = new List<int>();
            _outbRulesCount = new List<int>();
            _grpsCount = new List<int>();
            _dnsCount = new List<int>();
        }
        #endregion


        #region Internal Methods
        // Saves the current database to the XML file
        internal bool Save(bool genSupport)
        {
            // Each step writes straight into the shared writer, so the sequence below is the
            // element order in the file. The writer methods catch their own exceptions. Only
            // failures in Save's own calls, such as the collection getters or the license steps,
            // reach the catch below.
            try
            {
                // Stored before any writing because WriteParameters and WriteObject both read it.
                _genSupport = genSupport;

                // Start xml
                Log.Info("Begin save");

                //  Get the Phone System object for the currently running system
                PhoneSystem me = PhoneSystem.Root;

                // Write xml header                   
                xmlWriter.WriteStartDocument();

                // Write phonesystem open tag
                xmlWriter.WriteStartElement("PhoneSystem");

                // Write xml version header
                xmlWriter.WriteStartElement("header");
                // WriteSpVersion adds attributes, so it must run before the version text.
                // Attributes cannot be added once an element has content.
                xmlWriter.WriteStartElement("version");
                WriteSpVersion(xmlWriter);
                xmlWriter.WriteString(GetDBVersion());
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("Date");
                // ToString without a format uses the current culture, so the text form of this
                // timestamp depends on the machine's settings.
                xmlWriter.WriteString(DateTime.UtcNow.ToString());
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();

                // Set status
                _form.AddMessToDbListView("Backup Parameters");

                //  Write Parameters
                Parameter[] prmArray = me.GetParameters();
                // Starts as the full count. WriteParameters lowers it for each parameter it leaves
                // out.
                _prmCount = prmArray.Length;
                WriteParameters(prmArray);

                // Set status
                _form.AddMessToDbListView("Backup Codecs");

                //  Write Codecs
                Codec[] codecs = me.GetCodecs();
                // Codec, prompt set, gateway and tenant counts are taken from the arrays before
                // writing. WriteObjectArray writes no element for an empty array, and
                // IsInvalidNode accepts that when the recorded count is 0.
                _codecsCount = codecs.Length;
                WriteObject("Codecs", codecs);

                // The whole block is skipped when prompts are excluded. _prmSetCount then stays 0
                // and no PromptSets element is written.
                if (_inclPrompts)
                {
                    // Set status
                    _form.AddMessToDbListView("Backup Prompt Sets");

                    // Write PromptSets
                    PromptSet[] prmSets = me.GetPromptSets();
                    _prmSetCount = prmSets.Length;
                    WriteObject("PromptSets", prmSets);
                }

                // Set status
                _form.AddMessToDbListView("Backup Gateways");

                //  Write Gateways
                Gateway[] gws = me.GetGateways();
                _gwCount = gws.Length;
                WriteObject("Gateways", gws);

                // Set status
                _form.AddMessToDbListView("Backup Denied IPs");

                //  Write BlackList Entries
                BlackListEntry[] deniedIPs = me.GetBlackListEntries();
                // Denied IPs are written but no count is kept for them, so the later check does
                // not cover them.
                WriteObject("DeniedIPs", deniedIPs);

                // Set status
                _form.AddMessToDbListView("Backup Tenants");
                //  Write Tenants
                Tenant[] tenants = me.GetTenants();
                // Writing each tenant also fills the per-tenant count lists through
                // WriteTenantObject.
                _tenatsCount = tenants.Length;
                WriteObject("Tenants", tenants);

                // Set status
                _form.AddMessToDbListView("Write License information");

                //  Write license info
                if (!_form.ActiveSync)
                {
                    // License data is read only when the form's ActiveSync flag is off. The file
                    // path is built from the application data path.
                    Licence licObject = new cmStatus.Licence();
                    licObject.setRegistryPath(GenericUtilsNet.GlobalProperties.RegPath);
                    licObject.LoadLicenceFile(Path.Combine(_appDataPath, _licFilePath));

                    // A license element is written only for an enabled, non-free license. In every
                    // other case the document has no license element.
                    if (licObject.IsEnabled() && !licObject.IsFreeVersion())
                    {
                        // Each GetParam value becomes a child element of license, in the fixed
                        // order below.
                        xmlWriter.WriteStartElement("license");

                        xmlWriter.WriteStartElement("licensekey");
                        xmlWriter.WriteString(licObject.GetParam("licensekey"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("company");
                        xmlWriter.WriteString(licObject.GetParam("company"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("contact");
                        xmlWriter.WriteString(licObject.GetParam("contact"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("email");
                        xmlWriter.WriteString(licObject.GetParam("email"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("phone");
                        xmlWriter.WriteString(licObject.GetParam("phone"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("country");
                        xmlWriter.WriteString(licObject.GetParam("country"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("reseller");
                        xmlWriter.WriteString(licObject.GetParam("reseller"));
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteEndElement();
                    }
                }

                // Write phonesystem close tag
                xmlWriter.WriteEndElement();

                // Flush all string and serialization is done
                xmlWriter.Flush();

                // Check that the backup file is OK
                return !IsBackupInvalid(xmlWriter.BaseStream);
            }
            catch (Exception ex)
            {
                // Set status
                _form.AddMessToDbListView("Exception: " + ex.Message);

                // Reached only when a step of Save itself throws. The partly written document is
                // left as it stands, and the method falls through to the return at the end.
                Log.Error("Error in Save");
                Log.Exception(ex);

                _errBackup = ex.Message;
            }
            finally
            {
                Log.Info("End save");
            }

            // Reached only after the catch above, which has just stored an exception message in
            // _errBackup, so the result is normally false. A successful run returns from inside
            // the try block.
            if (string.IsNullOrEmpty(_errBackup))
            {
                return true;
            }

            return false;
        }
        #endregion

        #region Private Methods
        // Writes Sp versions xml element
        private void WriteSpVersion(XmlTextWriter xmlWriter)
        {
            // Both version parameters are optional, and a missing one just leaves its attribute
            // out. The caller has just opened the version element, so these values become its
            // attributes.
            Parameter par = PhoneSystem.Root.GetParameterByName("SPSVN_VERS");
            if (par != null)
            {
                xmlWriter.WriteAttributeString("SpSvnVersion", par.Value);
            }

            par = PhoneSystem.Root.GetParameterByName("SP_3CX");
            if (par != null)
            {
                xmlWriter.WriteAttributeString("SpVersion", par.Value);
            }
        }

        // Gets the DB version
        private string GetDBVersion()
        {
            // Stays empty when the VERSION parameter is missing or reading it throws. The version
            // element then holds only its attributes.
            string result = string.Empty;

            try
            {
                // Begin with the method
                Log.Info("Begin get DB version");

                //  Get the Phone System object for the currently running system
                PhoneSystem me = PhoneSystem.Root;

                // Get version
                Parameter prm = me.GetParameterByName("VERSION");
                // Trimmed so that whitespace around the stored value does not reach the header.
                if (prm != null)
                    result = prm.Value.Trim();
            }
            catch (Exception ex)
            {
                // Set status
                _form.AddMessToDbListView("Exception: " + ex.Message);

                Log.Error("Error in GetDBVersion");
                Log.Exception(ex);

                // Setting _errBackup here does not stop Save. Writing continues with an empty
                // version string.
                _errBackup = ex.Message;
            }
            finally
            {
                Log.Info("End get DB version");
            }

            return result;
        }

        // Writes parameters
        private void WriteParameters(Parameter[] prmArray)
        {
            // Parameters is one wrapper element, and each kept parameter is handed to WriteObject
            // inside it. IsBackupInvalid expects the number of children of this wrapper to equal
            // _prmCount.
            try
            {
                // Begin with the method
                Log.Info("Begin write parameters");

                xmlWriter.WriteStartElement("Parameters");

                // Write parameters
                foreach (Parameter prm in prmArray)
                {
                    // Names on this list are always left out, and each skip lowers _prmCount so
                    // the expected count matches what is written. For example, take 120 parameters
                    // with all eleven of these present. With _genSupport true and both web server
                    // entries present, and with voice prompts excluded and MUSICONHOLDFILE
                    // present, the count is 120 - 11 - 2 - 1 = 106 children.
                    if (prm.Name.Equals("VERSION") ||
                        prm.Name.Equals("BUILD") ||
                        prm.Name.Equals("APPPATH") ||
                        prm.Name.Equals("IVRPROMPTPATH") ||
                        prm.Name.Equals("CALLASSISTANTVERSION") ||
                        prm.Name.Equals("SP_3CX") ||
                        prm.Name.Equals("SPSVN_VERS") ||
                        prm.Name.Equals("PHONEDEVICESVERSION") ||
                        prm.Name.Equals("PBXPUBLICIP") ||
                        prm.Name.Equals("DEFAULTLOCALIP") ||
                        prm.Name.Equals("MYPHONEVERSION"))
                    {
                        _prmCount--;
                        continue;
                    }

                    // The web server user and password parameters are dropped only when
                    // _genSupport is true.
                    if (_genSupport)
                    {
                        if (prm.Name.Equals("WEBSERVERPASS") ||
                            prm.Name.Equals("WEBSERVERUSER"))
                        {
                            _prmCount--;
                            continue;
                        }
                    }

                    // The music-on-hold file parameter is kept only when the form asks to include
                    // voice prompts.
                    if (!_form.InclVoicePropts)
                    {
                        if (prm.Name.Equals("MUSICONHOLDFILE"))
                        {
                            _prmCount--;
                            continue;
                        }
                    }

                    WriteObject("Parameter", prm);
                }

                xmlWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                // Set status
                _form.AddMessToDbListView("Exception: " + ex.Message);

                Log.Error("Error in WriteParameters");
                Log.Exception(ex);

                _errBackup = ex.Message;
            }
            finally
            {
                Log.Info("End write parameters");
            }
        }

        // Writes a serializable object
        private void WriteObject(string name, object obj)
        {
            try
            {
                // Begin with the method
                Log.Info("Begin write object");

                // A null value writes nothing, so any element the caller opened around it stays
                // empty.
                if (obj != null)
                {
                    Type type = obj.GetType();

                    // Arrays go to WriteObjectArray, which opens an element with the given name.
                    // The cast to object[] works for arrays of reference types through array
                    // covariance.
                    if (type.IsArray)
                    {
                        // Write array content
                        WriteObjectArray(name, obj as object[]);
                    }
                    else if (obj is string || type.IsPrimitive || type.IsEnum)
                    {
                        // When _genSupport is true, a value passed under the name AuthPassword is
                        // dropped. WriteClassInstance opens and closes the property element
                        // itself, so the file then holds an empty AuthPassword element.
                        if (_genSupport && name.Equals("AuthPassword")) return;

                        xmlWriter.WriteString(obj.ToString());
                    }
                    else if (obj is DateTime)
                    {
                        // Dates use a fixed year-month-day, 24-hour hours:minutes:seconds pattern
                        // with the invariant culture, so the text is the same on every machine.
                        xmlWriter.WriteString(Convert.ToDateTime(obj).ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
                    }
                    else if (obj is Dictionary<string, string>)
                    {
                        // Each entry becomes an Entry element with Name and Value attributes,
                        // placed inside the element the caller opened.
                        WriteDictionary(obj as Dictionary<string, string>);
                    }
                    else if (type.IsClass) // Probably just a class
                    {
                        // Any other reference type is written as a nested element. Value types
                        // that match none of the branches above are skipped without output.
                        WriteClassInstance(obj);
                    }
                }
            }
            catch (Exception ex)
            {
                // Set status
                _form.AddMessToDbListView("Exception: " + ex.Message);

                Log.Error("Error in WriteObject");
                Log.Exception(ex);

                // As in the other writers, the exception is swallowed so the backup continues with
                // the next item.
                _errBackup = ex.Message;
            }
            finally
            {
                Log.Info("End write object");
            }
        }

        // Writes tree of all objects under an array
        private void WriteObjectArray(string name, object[] obj)
        {
            try
            {
                // Begin with the method
                Log.Info("Begin write object array");

                // An empty array writes nothing, not even the wrapper element. IsInvalidNode
                // treats a missing wrapper as matching a count of 0.
                if (obj.Length > 0)
                {
                    //  Iterate through the array, writing out each element
                    xmlWriter.WriteStartElement(name);

                    // Each element goes back through WriteObject with the wrapper's name. Class
                    // instances become child elements named after their types, and a nested array
                    // would open another wrapper with the same name.
                    foreach (object obji in obj)
                    {
                        WriteObject(name, obji);
                    }

                    xmlWriter.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                // Set status
                _form.AddMessToDbListView("Exception: " + ex.Message);

                Log.Error("Error in WriteObjectArray");
                Log.Exception(ex);

                _errBackup = ex.Message;
            }
            finally
            {
                Log.Info("End write object array");
            }
        }

        // Writes a given class instance
        private void WriteClassInstance(object obj)
        {
            try
            {
                // Begin with the method
                Log.Info("Begin write class instance");

                Type type = obj.GetType();

                // The element is named after the runtime type, so the element name shows which
                // concrete type was written.
                xmlWriter.WriteStartElement(type.Name);

                // Iterate through all properties. For those that are of primitive/Serializable type, add to our output
                PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);

                foreach (PropertyInfo pi in properties)
                {
                    // Read-only properties, arrays and indexers are skipped. Arrays and related
                    // objects are written by the type-specific methods below instead.
                    if (pi.CanWrite)
                    {
                        if (!pi.PropertyType.IsArray && (pi.GetIndexParameters().Length == 0))
                        {
                            // A property qualifies when it holds a non-empty string, or is
                            // declared as DateTime, a primitive, an enum, System.Enum or
                            // Dictionary<string,string>. Because the tests use IsAssignableFrom, a
                            // property declared as object also passes the DateTime test and is
                            // written by its runtime value. An empty or null string produces no
                            // element at all.
                            if ((pi.PropertyType.IsAssignableFrom(typeof(string)) && (!string.IsNullOrEmpty((pi.GetValue(obj, null) as string)))) ||
                                pi.PropertyType.IsAssignableFrom(typeof(DateTime)) ||
                                pi.PropertyType.IsPrimitive ||
                                pi.PropertyType.IsEnum ||
                                pi.PropertyType.FullName.Equals("System.Enum") ||
                                pi.PropertyType.IsAssignableFrom(typeof(Dictionary<string, string>))) // Non string properties or not empty strings
                            {
                                // Each qualifying property becomes an element named after the
                                // property, with its value written inside by WriteObject.
                                xmlWriter.WriteStartElement(pi.Name);
                                WriteObject(pi.Name, pi.GetValue(obj, null));
                                xmlWriter.WriteEndElement();
                            }
                        }
                    }
                }

                // Prompt sets also write their Prompts. WriteObject wraps them in a Prompts
                // element when they form a non-empty array.
                if (obj is PromptSet)
                {
                    // write the prompts of the prompt set
                    WriteObject("Prompts", (obj as PromptSet).Prompts);
                }

                // Only the first matching branch of this chain runs, so the order matters for any
                // class that would pass more than one test.
                if (obj is Gateway)
                {
                    WriteGatewayObject(obj as Gateway);
                }
                else if (obj is Tenant)
                {
                    WriteTenantObject(obj as Tenant);
                }
                else if (obj is Group)
                {
                    WriteGroupObject(obj as Group);
                }
                else if (obj is DN)
                {
                    // Every DN first gets its properties and phone book entries. The Extension,
                    // ExternalLine, IVR, Queue and RingGroup writers run only for objects that
                    // also pass the DN test.
                    WriteDNObject(obj as DN);

                    if (obj is Extension)
                    {
                        WriteExtensionObject(obj as Extension);
                    }
                    else if (obj is ExternalLine)
                    {
                        WriteExternalLineObject(obj as ExternalLine);
                    }

                    else if (obj is IVR)
                    {
                        WriteIVRObject(obj as IVR);
                    }

                    else if (obj is Queue)
                    {
                        WriteQueueObject(obj as Queue);
                    }

                    else if (obj is RingGroup)
                    {
                        WriteRingGroupObject(obj as RingGroup);
                    }
                }
                else if (obj is PhoneDevice)
                {
                    WritePhoneDeviceObject(obj as PhoneDevice);
                }
                else if (obj is ExtensionRule)
                {
                    WriteExtensionRuleObject(obj as ExtensionRule);
                }
                else if (obj is RuleConditionGroup)
                {
                    WriteRuleConditionGroupObject(obj as RuleConditionGroup);
                }
                else if (obj is Destination)
                {
                    WriteDestinationObject(obj as Destination);
                }
                else if (obj is OutboundRule)
                {
                    WriteOutboundRuleObject(obj as OutboundRule);
                }
                else if (obj is OutboundRoute)
                {
                    WriteOutboundRouteObject(obj as OutboundRoute);
                }

                else if (obj is ExternalLineRule)
                {
                    WriteExternalLineRuleObject(obj as ExternalLineRule);
                }

                else if (obj is IVRForward)
                {
                    WriteIVRForwardObject(obj as IVRForward);
                }
                else if (obj is FwdProfile)
                {
                    WriteFwProfileObject(obj as FwdProfile);
                }

                // Closes the element named after the type only after all type-specific children
                // are written, so those children nest inside it.
                xmlWriter.WriteEndElement();
            }
            catch (Exception ex)
            {
                // Set status
                _form.AddMessToDbListView("Exception: " + ex.Message);

                Log.Error("Error in WriteClassInstance");
                Log.Exception(ex);

                _errBackup = ex.Message;
            }
            finally
            {
                Log.Info("End write class instance");
            }
        }

        // Writes dictionary
        private void WriteDictionary(Dictionary<string, string> dict)
        {
            try
            {
                // Begin with the method
                Log.Info("Begin write dictionary");

                // Entries are written in the dictionary's enumeration order. Keys and values go
                // into attributes, which the writer escapes.
                foreach (string key in dict.Keys)
                {
                    xmlWriter.WriteStartElement("Entry");
                    xmlWriter.WriteAttributeString("Name", key);
                    xmlWriter.WriteAttributeString("Value", dict[key]);
                    xmlWriter.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                // Set status
                _form.AddMessToDbListView("Exception: " + ex.Message);

                Log.Error("Error in WriteDictionary");
                Log.Exception(ex);

                _errBackup = ex.Message;
            }
            finally
            {
                Log.Info("End write dictionary");
            }
        }

        // Writes gateway object
        private void WriteGatewayObject(Gateway g)
        {
            Log.Info("Begin write gateway object");

            // Set status
            _form.AddMessToDbListView("Backup gateway: " + g.Name);

            // Gateway codecs are written as codec elements that hold only their RFCName, not as
            // full codec objects.
            Codec[] codecs = g.Codecs;
            if (codecs.Length > 0)
            {
                xmlWriter.WriteStartElement("Codecs");

                foreach (Codec c in codecs)
                {
                    xmlWriter.WriteStartElement("codec");
                    xmlWriter.WriteAttributeString("RFCName", c.RFCName);
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
            }

            // The reflection pass skips empty strings, so an empty Host would otherwise leave no
            // Host element. A fixed host value is written in its place.
            if (g.Host == string.Empty)
            {
                xmlWriter.WriteStartElement("Host");
                xmlWriter.WriteString("1.1.1.1");
                xmlWriter.WriteEndElement();
            }

            // Each binding array is written by WriteGatewayParameterBindings under its own wrapper
            // name.
            WriteGatewayParameterBindings(g.InboundParams, "InboundParam");
            WriteGatewayParameterBindings(g.OutboundParams, "OutboundParam");
            WriteGatewayParameterBindings(g.SourceIdentification, "SourceIdentification");

            // SIPFieldWithDID is read only from VoipProvider gateways, and it is written by name
            // only when a non-empty name is set.
            if (g is VoipProvider)
            {
                VoipProvider v = g as VoipProvider;

                if (v.SIPFieldWithDID != null && !string.IsNullOrEmpty(v.SIPFieldWithDID.Name))
                {
                    xmlWriter.WriteStartElement("SIPFieldWithDID");
                    xmlWriter.WriteAttributeString("Name", v.SIPFieldWithDID.Name);
                    xmlWriter.WriteEndElement();
                }
            }

            Log.Info("End write gateway object");
        }

        // Writes gateway parameters bindings object
        private void WriteGatewayParameterBindings(GatewayParameterBinding[] bindings, string name)
        {
            Log.Info("Begin write gateway parameter bindings");

            // An empty array produces no wrapper. For the name InboundParam, the output is an
            // ArrayOfInboundParam element with one InboundParam element per binding.
            if (bindings.Length > 0)
            {
                xmlWriter.WriteStartElement("ArrayOf" + name);

                foreach (GatewayParameterBinding gpb in bindings)
                {
                    xmlWriter.WriteStartElement(name);
                    // Param and Value are written as names only. The Custom attribute appears only
                    // when Custom is not an empty string.
                    xmlWriter.WriteAttributeString("ParamName", gpb.Param.Name);
                    xmlWriter.WriteAttributeString("ValueName", gpb.Value.Name);
                    if (gpb.Custom != string.Empty)
                    {
                        xmlWriter.WriteAttributeString("Custom", gpb.Custom);
                    }
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
            }

            Log.Info("End write gateway parameter bindings");
        }

        // Writes tenant object
        private void WriteTenantObject(Tenant t)
        {
            Log.Info("Begin write tenant object");

            //  Write this tenant's TenantProperty array
            TenantProperty[] prms = t.GetProperties();
            // Each length is added to its list before the array is written, which keeps entry i of
            // every list aligned with the i-th tenant. IsBackupInvalid looks the lists up by that
            // index.
            _tenPropCount.Add(prms.Length);
            WriteObjectArray("Properties", prms);

            //  Write this tenant's phonebook entries
            PhoneBookEntry[] phoneBookEntries = t.GetPhoneBookEntries();
            _phBookEnCount.Add(phoneBookEntries.Length);
            WriteObjectArray("PhoneBookEntries", phoneBookEntries);

            //  Write this tenant's officehour ranges
            HoursRange[] officeHours = t.OfficeHoursRanges;
            _offHRngCount.Add(officeHours.Length);
            WriteObjectArray("OfficeHoursRanges", officeHours);

            //  Write this tenant's officeholidays
            OfficeHoliday[] oh = t.GetOfficeHolidays();
            _offHolyCount.Add(oh.Length);
            WriteObjectArray("OfficeHolidays", oh);

            //  Write this tenant's groups
            Group[] group = t.GetExtensionGroups();
            _grpsCount.Add(group.Length);
            WriteObjectArray("Groups", group);

            //  Write this tenant's routing rules
            OutboundRule[] outboundrule = t.GetOutboundRules();
            _outbRulesCount.Add(outboundrule.Length);
            WriteObjectArray("OutboundRules", outboundrule);

            // Each returned DN goes through WriteClassInstance, which leads on to WriteDNObject
            // and the matching DN-specific writer.
            DN[] dn = t.GetDN();
            _dnsCount.Add(dn.Length);
            WriteObjectArray("DN", dn);

            Log.Info("End write tenant object");
        }

        // Writes dn (abstract) object
        private void WriteDNObject(DN dn)
        {
            // Properties and phone book entries are written here for every DN. Type-specific parts
            // are added afterwards by WriteClassInstance.
            Log.Info("Begin write DN object");

            //  Write this dn's DNProperty array
            WriteObjectArray("Properties", dn.GetProperties());

            //  Write this dn's phonebook entries
            WriteObjectArray("PhoneBookEntries", dn.GetPhoneBookEntries());

            Log.Info("End write DN object");
        }

        // Writes group object
        private void WriteGroupObject(Group g)
        {
            Log.Info("Begin write group object");

            //  Write this Groups DN values
            DN[] members = g.Members;
            // Members are stored as references by DN number, not as nested objects. An empty group
            // gets no Members element.
            if (members.Length > 0)
            {
                xmlWriter.WriteStartElement("Members");
                foreach (DN member in members)
                {
                    xmlWriter.WriteStartElement("Member");
                    xmlWriter.WriteAttributeString("DN", member.Number);
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
            }

            // Plus since Group is abstract, get the properties of the subclasses
            WriteObjectArray("Properties", g.GetProperties());

            Log.Info("End write group object");
        }

        // Writes Extension object
        private void WriteExtensionObject(Extension e)
        {
            Log.Info("Begin write extension object");

            // Set status
            _form.AddMessToDbListView("Backup Extension: " + e.Number);

            // Forwarding profiles and phone devices are written in full. The three profile slots
            // below only reference a profile by name.
            WriteObjectArray("FwdProfiles", e.FwdProfiles);
            WriteObjectArray("PhoneDevices", e.PhoneDevices);

            WriteProfileReference(e.FallbackProfile, "FallbackProfile");
            WriteProfileReference(e.CurrentProfile, "CurrentProfile");
            WriteProfileReference(e.OverrideProfile, "OverrideProfile");

            Log.Info("End write extension object");
        }

        // Writes Profile reference
        private void WriteProfileReference(FwdProfile profile, string profName)
        {
            // A null profile still produces its element, holding an empty string, so all three
            // slots always appear in the output.
            xmlWriter.WriteStartElement(profName);
            WriteObject("FallbackProfile", profile != null ? profile.Name : "");
            xmlWriter.WriteEndElement();
        }

        // Writes FwProfile object
        private void WriteFwProfileObject(FwdProfile profile)
        {
            Log.Info(string.Format("Begin write fw profile object: {0}", profile.Name));

            // Set status
            _form.AddMessToDbListView("Backup profile: " + profile.Name);

            // Profiles whose name contains Dummy are written without their forwarding rules.
            if (!profile.Name.Contains("Dummy"))
            {
                WriteObjectArray("ForwardingRules", profile.ForwardingRules);
            }

            Log.Info(string.Format("End write fw profile object: {0}", profile.Name));
        }

        // Writes Extension rule object
        private void WriteExtensionRuleObject(ExtensionRule r)
        {
            Log.Info("Begin write extension rule object");

            // Each part goes through WriteObject. A null part writes nothing, and a class instance
            // appears as an element named after its runtime type.
            WriteObject("Conditions", r.Conditions);
            WriteObject("HoursRanges", r.HoursRanges);
            WriteObject("Forward", r.Forward);

            Log.Info("End write extension rule object");
        }

        // Writes Rule condition group object
        private void WriteRuleConditionGroupObject(RuleConditionGroup g)
        {
            Log.Info("Begin write rule condition group object");

            // Only the Type of each of the three parts is kept, written as an attribute through
            // ToString.
            xmlWriter.WriteStartElement("CallType");
            xmlWriter.WriteAttributeString("Type", g.CallType.Type.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("Condition");
            xmlWriter.WriteAttributeString("Type", g.Condition.Type.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("Hours");
            xmlWriter.WriteAttributeString("Type", g.Hours.Type.ToString());
            xmlWriter.WriteEndElement();

            Log.Info("End write rule condition group object");
        }

        //  Writes destination object
        private void WriteDestinationObject(Destination d)
        {
            Log.Info("Begin write destination object");

            // Only an internal target is written here, by DN number. Any other destination data
            // comes from the reflection pass over the Destination's own properties.
            if (d.Internal != null)
            {
                xmlWriter.WriteStartElement("Internal");
                xmlWriter.WriteAttributeString("DN", d.Internal.Number);
                xmlWriter.WriteEndElement();
            }

            Log.Info("End write destination object");
        }

        // Writes PhoneDevice object
        private void WritePhoneDeviceObject(PhoneDevice p)
        {
            Log.Info("Begin write phone device object");

            BusyLampField[] bl = p.BusyLampFields;

            // The BusyLampFields wrapper is written whenever the array is non-empty, even if no
            // field inside ends up being written.
            if (bl.Length > 0)
            {
                xmlWriter.WriteStartElement("BusyLampFields");

                foreach (BusyLampField b in bl)
                {
                    // Fields without an extension are left out. For the others, the field's Number
                    // and the extension's number are written as child elements.
                    if (b.Extension != null)
                    {
                        xmlWriter.WriteStartElement("BusyLampField");
                        xmlWriter.WriteStartElement("Number");
                        xmlWriter.WriteString(b.Number.ToString());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("Extension");
                        xmlWriter.WriteString(b.Extension.Number);
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();
                    }
                }

                xmlWriter.WriteEndElement();
            }

            Log.Info("End write phone device object");
        }

        // Writes External line object
        private void WriteExternalLineObject(ExternalLine l)
        {
            Log.Info("Begin write external line object");

            // Set status
            _form.AddMessToDbListView("Backup External Line: " + l.Number);

            // The gateway is referenced by name only.
            if (l.Gateway != null)
            {
                xmlWriter.WriteStartElement("Gateway");
                xmlWriter.WriteString(l.Gateway.Name);
                xmlWriter.WriteEndElement();
            }

            WriteObjectArray("RoutingRules", l.RoutingRules);

            // The line's outbound rules are listed by name only. Full rules are written under each
            // tenant's OutboundRules element.
            OutboundRule[] triggers = l.GetOutboundRules();
            if (triggers.Length > 0)
            {
                xmlWriter.WriteStartElement("OutboundRules");

                foreach (OutboundRule otr in triggers)
                {
                    xmlWriter.WriteStartElement("OutboundRule");
                    xmlWriter.WriteString(otr.Name);
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
            }

            Log.Info("End write external line object");
        }

        // Writes External line rule object
        private void WriteExternalLineRuleObject(ExternalLineRule r)
        {
            Log.Info("Begin write external line rule object");

            // Written the same way as the three parts of an extension rule.
            WriteObject("Conditions", r.Conditions);
            WriteObject("HoursRanges", r.HoursRanges);
            WriteObject("Forward", r.Forward);

            Log.Info("End write external line rule object");
        }

        // Writes OutboundRule object
        private void WriteOutboundRuleObject(OutboundRule r)
        {
            Log.Info("Begin write outbound rule object");

            //  Write this dns
            WriteObjectArray("DNRanges", r.DNRanges);

            //  Write this groups
            xmlWriter.WriteStartElement("DNGroups");
            // The DNGroups element is written even when it is empty. Each group is listed by name
            // only.
            foreach (Group g in r.DNGroups)
            {
                xmlWriter.WriteStartElement("Group");
                xmlWriter.WriteString(g.Name);
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();

            //  Write the external lines
            ExternalLine[] eterns = r.ExternalLines;
            // External lines are referenced by number and are left out entirely when there are
            // none.
            if (eterns.Length > 0)
            {
                xmlWriter.WriteStartElement("ExternalLines");

                foreach (ExternalLine eLine in eterns)
                {
                    xmlWriter.WriteStartElement("ExternalLine");
                    xmlWriter.WriteString(eLine.Number);
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
            }

            // Routes are written in full, and each one reaches WriteOutboundRouteObject through
            // WriteClassInstance.
            WriteObjectArray("OutboundRoutes", r.OutboundRoutes);

            Log.Info("End write outbound rule object");
        }

        // Writes OutboundRoute object
        private void WriteOutboundRouteObject(OutboundRoute r)
        {
            Log.Info("Begin write outbound route object");

            if (r.Gateway != null)
            {
                xmlWriter.WriteStartElement("Gateway");
                xmlWriter.WriteString(r.Gateway.Name);
                xmlWriter.WriteEndElement();
            }

            Log.Info("End write outbound route object");
        }

        // Writes IVR object
        private void WriteIVRObject(IVR ivr)
        {
            Log.Info("Begin write ivr object");

            // Set status
            _form.AddMessToDbListView("Backup IVR: " + ivr.Number);

            // IVR forwards are written in full. The timeout target is stored only as its DN
            // number.
            WriteObjectArray("Forwards", ivr.Forwards);

            if (ivr.TimeoutForwardDN != null)
            {
                xmlWriter.WriteStartElement("TimeoutForwardDN");
                xmlWriter.WriteString(ivr.TimeoutForwardDN.Number);
                xmlWriter.WriteEndElement();
            }

            Log.Info("End write ivr object");
        }

        // Writes IvrForward object
        private void WriteIVRForwardObject(IVRForward ivrForward)
        {
            Log.Info("Begin write ivr forward object");

            if (ivrForward.ForwardDN != null)
            {
                xmlWriter.WriteStartElement("ForwardDN");
                xmlWriter.WriteString(ivrForward.ForwardDN.Number);
                xmlWriter.WriteEndElement();
            }

            Log.Info("End write ivr forward object");
        }

        // Writes Queue object
        private void WriteQueueObject(Queue queue)
        {
            Log.Info("Begin write queue object");

            // Set status
            _form.AddMessToDbListView("Backup Queue: " + queue.Name);

            // The name passed to WriteObject matters only for the AuthPassword test. A class-typed
            // ForwardNoAnswer therefore becomes an element named after its runtime type.
            WriteObject("ForwardNoAnswer", queue.ForwardNoAnswer);
            WriteMembers(queue.Members);

            Log.Info("End write queue object");
        }

        // Writes Ring Group object
        private void WriteRingGroupObject(RingGroup rg)
        {
            Log.Info("Begin write ring group object");

            // Set status
            _form.AddMessToDbListView("Backup Ring Group: " + rg.Name);

            WriteObject("ForwardNoAnswer", rg.ForwardNoAnswer);
            WriteMembers(rg.Members);

            Log.Info("End write ring group object");
        }

        // Writes DN members
        private void WriteMembers(DN[] members)
        {
            Log.Info("Begin write members");

            // Queues and ring groups share this method. It uses the same reference-by-number form
            // as group members, and writes no Members element when there are no members.
            if (members.Length > 0)
            {
                xmlWriter.WriteStartElement("Members");
                foreach (DN d in members)
                {
                    xmlWriter.WriteStartElement("Member");
                    xmlWriter.WriteAttributeString("DN", d.Number);
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
            }

            Log.Info("End write members");
        }

        // Checks the backup file
        public bool IsBackupInvalid(Stream stream)
        {
            try
            {
                // Runs after Save has flushed the writer. The stream must support reading and
                // seeking, because the written file is read back from its start.
                Log.Info("Start checing the backup file");

                _form.AddMessToDbListView("Checking the backup file");

                // The writer left the position at the end of the data, so the stream is rewound
                // before loading.
                stream.Seek(0, SeekOrigin.Begin);
                XmlDocument xml = new XmlDocument();
                // DTDs and external resources are not processed while reloading.
                xml.XmlResolver = null;
                xml.Load(new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });

                // If the PhoneSystem root is missing, the next call throws, and the catch turns
                // that into an invalid result.
                XmlNode db = xml.SelectSingleNode("PhoneSystem");
                XmlNode prm = db.SelectSingleNode("Parameters");

                // Applies the same rule as IsInvalidNode to parameters. For example, a _prmCount
                // of 106 needs exactly 106 children under Parameters, and a missing Parameters
                // element passes only when the expected count is 0.
                if ((prm == null && _prmCount != 0) || (prm != null && prm.ChildNodes.Count != _prmCount))
                    return true;

                if (IsInvalidNode(db.SelectSingleNode("Codecs"), _codecsCount))
                    return true;

                // When prompts are excluded, _prmSetCount is 0 and no PromptSets element exists,
                // so this check passes.
                if (IsInvalidNode(db.SelectSingleNode("PromptSets"), _prmSetCount))
                    return true;

                if (IsInvalidNode(db.SelectSingleNode("Gateways"), _gwCount))
                    return true;

                XmlNode tenants = db.SelectSingleNode("Tenants");

                if (IsInvalidNode(tenants, _tenatsCount))
                    return true;

                // A backup with no written tenant is always reported invalid, even when the system
                // had no tenants.
                if (tenants == null || tenants.ChildNodes.Count == 0)
                    return true;

                // Tenant nodes are matched to list entries by position. If there are more tenant
                // nodes than list entries, the index throws and the catch reports the file
                // invalid.
                for (int i = 0; i < tenants.ChildNodes.Count; i++)
                {
                    XmlNode tenant = tenants.ChildNodes[i];

                    if (IsInvalidNode(tenant.SelectSingleNode("Properties"), _tenPropCount[i]))
                        return true;

                    if (IsInvalidNode(tenant.SelectSingleNode("PhoneBookEntries"), _phBookEnCount[i]))
                        return true;

                    if (IsInvalidNode(tenant.SelectSingleNode("OfficeHoursRanges"), _offHRngCount[i]))
                        return true;

                    if (IsInvalidNode(tenant.SelectSingleNode("OfficeHolidays"), _offHolyCount[i]))
                        return true;

                    if (IsInvalidNode(tenant.SelectSingleNode("OutboundRules"), _outbRulesCount[i]))
                        return true;

                    if (IsInvalidNode(tenant.SelectSingleNode("Groups"), _grpsCount[i]))
                        return true;

                    if (IsInvalidNode(tenant.SelectSingleNode("DN"), _dnsCount[i]))
                        return true;
                }

                Log.Info("Backup file checking finished");
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while checking the backup file");
                Log.Exception(ex);

                // Any failure while reading or checking the file counts as an invalid backup.
                return true;
            }

            return false;
        }

        private bool IsInvalidNode(XmlNode node, int collectionLen)
        {
            // A node passes when it is missing and nothing was expected, or present with exactly
            // the expected number of children. For example, null with 0 passes, null with 2 fails,
            // and a node with 3 children and a count of 3 passes.
            return (node == null && collectionLen != 0) || (node != null && node.ChildNodes.Count != collectionLen);
        }
        #endregion
    }
}
