/*
 * Restores a phone-system configuration from a version 6.x XML backup by turning its table rows
 * into TCX.Configuration objects and saving them. Save streams the file through
 * FilterOutConfigData to drop the call history tables and loads the rest into xmlDoc.
 * ImportXmlDocument then checks the version, reads the embedded mappings table, clears the stored
 * configuration and imports each kind of entity in a fixed order. FillObjectProperties copies
 * mapped fields onto each new object by reflection, while the Import methods make the links that
 * the mappings cannot express, using dictionaries keyed by backup row ids. Most failures are
 * reported through the form and counted per category, and AddSummaryLog prints the totals.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Globalization;

namespace BackupAndRestoreDb
{
	/// <summary>
	/// One instance handles one backup file. Its maps and counters are filled during Save and read
	/// by later import steps, so those steps must run in the order ImportXmlDocument calls them.
	/// </summary>
	internal class Xml6ToObjectModel
	{
		private string Filename;
		private XmlDocument xmlDoc;
		/// <summary>
		/// Class name to table name, filled from the class lines of the mappings resource.
		/// FillObjectProperties skips any object whose class is missing here and uses the table
		/// name in its error text.
		/// </summary>
		private Dictionary<string, string> classes;
		/// <summary>
		/// Class name to property name to Mapping, filled from the property lines that follow each
		/// class line. FillObjectProperties sets only the properties listed here.
		/// </summary>
		private Dictionary<string, Dictionary<string, Mapping>> properties;
		/// <summary>
		/// Codecs saved by ImportCodecs, keyed by the backup's idcodec. GetGatewayCodecs translates
		/// codec2gateway rows through this map, so a codec whose row failed is absent and any
		/// gateway that lists it fails too.
		/// </summary>
		private Dictionary<int, TCX.Configuration.Codec> Codecs;
		private Dictionary<int, TCX.Configuration.Queue> Queues;
		private Dictionary<int, TCX.Configuration.RingGroup> RingGroups;
		/// <summary>
		/// Holds both plain gateways and VoIP providers, keyed by backup idgateway. External lines
		/// and outbound routes look their gateway up here.
		/// </summary>
		private Dictionary<int, TCX.Configuration.Gateway> Gateways;
		private Dictionary<int, TCX.Configuration.ExternalLine> ExternalLines;
		private Dictionary<int, TCX.Configuration.Extension> Extensions;
		private Dictionary<int, TCX.Configuration.IVR> IVRs;
		/// <summary>
		/// Every imported DN of any kind, keyed by its backup iddn: external lines, extensions,
		/// fax, park, special menu, conference place, queues, ring groups and IVRs. Forwarding,
		/// membership and IVR link steps resolve fkiddn values against it, which is why they run
		/// after all DN imports.
		/// </summary>
		private Dictionary<int, TCX.Configuration.DN> DNs;
		/// <summary>
		/// Errors counts every failure that is reported and counted, Criticals the subset that may
		/// leave the database inconsistent, and Fatals the failures that stopped the import early.
		/// Save resets only these three.
		/// </summary>
		private int Errors;
		private int Criticals;
		private int Fatals;
		/// <summary>
		/// Per-category counters. Each is raised together with Errors by the matching Recover
		/// method or error handler, and AddSummaryLog prints the ones above zero.
		/// </summary>
		private int ParameterErrors;
		private int PhoneModelErrors;
		private int CodecErrors;
		private int GatewayErrors;
		private int VoipProviderErrors;
		private int GatewayParameterBindingErrors;
		private int OfficeHourErrors;
		private int HolidayErrors;
		private int PhonebookErrors;
		private int ExternalLineErrors;
		private int OutboundRuleErrors;
		private int ExtensionErrors;
		private int FaxExtensionErrors;
		private int ParkExtensionErrors;
		private int SpecialMenuErrors;
		private int ConferencePlaceExtensionErrors;
		private int QueueErrors;
		private int RingGroupErrors;
		private int IVRErrors;
		private int ExternalLineForwardErrors;
		private int ExtensionForwardErrors;
		private int QueueForwardNoAnswerErrors;
		private int QueueMemberErrors;
		private int RingGroupForwardNoAnswerErrors;
		private int RingGroupMemberErrors;
		private int IVRsTimeoutActionErrors;
		private int IVRForwardsErrors;
		/// <summary>
		/// Receives every progress, warning and error line through AddMessToDbListView.
		/// </summary>
		private BkRInterface _form;
		/// <summary>
		/// When set, ImportParameters replaces the imported acprmset value with the fixed folder
		/// identifier that ClearData keeps.
		/// </summary>
		private bool _ignoreCurrPrompt;

		/// <summary>
		/// Matches four pairs of uppercase hex digits. ImportExtensions turns the pairs into a
		/// dotted decimal address, so C0A80001 becomes 192.168.0.1. Lowercase digits do not match
		/// and leave Interface unset.
		/// </summary>
		private Regex HexInterface = new Regex(@"([0-9A-F]{2})([0-9A-F]{2})([0-9A-F]{2})([0-9A-F]{2})", RegexOptions.Compiled);

		private string _billPropCount = string.Empty;

		/// <summary>
		/// Only stores the arguments and creates empty maps; nothing is read or changed until Save.
		/// appDataPath is the root under which prompt files are placed in Data\Ivr\Prompts.
		/// </summary>
		internal Xml6ToObjectModel(string filename, BkRInterface form, bool ignoreCurrPrompt, string appDataPath)
		{

			_form = form;
			Filename = filename;
			Codecs = new Dictionary<int, TCX.Configuration.Codec>();
			classes = new Dictionary<string, string>();
			properties = new Dictionary<string, Dictionary<string, Mapping>>();
			Queues = new Dictionary<int, TCX.Configuration.Queue>();
			RingGroups = new Dictionary<int, TCX.Configuration.RingGroup>();
			Gateways = new Dictionary<int, TCX.Configuration.Gateway>();
			DNs = new Dictionary<int, TCX.Configuration.DN>();
			ExternalLines = new Dictionary<int, TCX.Configuration.ExternalLine>();
			Extensions = new Dictionary<int, TCX.Configuration.Extension>();
			IVRs = new Dictionary<int, TCX.Configuration.IVR>();
			_tenantPropDict = new Dictionary<string, TCX.Configuration.TenantProperty>();
			_codecNameToCodec = new Dictionary<string, TCX.Configuration.Codec>();
			_ignoreCurrPrompt = ignoreCurrPrompt;
			_appDataPath = appDataPath;
		}

		/// <summary>
		/// Runs the whole restore. The file is first streamed through FilterOutConfigData into
		/// memory as indented XML without comments or whitespace, then parsed into xmlDoc. A
		/// failure in either pass counts as fatal and returns with musciOnHoldPrm untouched.
		/// Otherwise ImportXmlDocument runs, and the ref argument receives the music-on-hold
		/// parameter that ImportParameters held back unsaved. That value is null when the backup
		/// had none or when the import stopped before that step.
		/// </summary>
		internal void Save(ref TCX.Configuration.Parameter musciOnHoldPrm)
		{
			// Only the three totals are reset here; the per-category counters keep any earlier
			// values.
			Errors = 0;
			Criticals = 0;
			Fatals = 0;
			_form.AddMessToDbListView("First pass: Extracting configuration data...");
			string xmlString;
			XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
			xmlReaderSettings.IgnoreComments = true;
			xmlReaderSettings.IgnoreWhitespace = true;
			try
			{
				using (XmlReader xmlReader = XmlReader.Create(Filename, xmlReaderSettings))
				{
					// The filtered XML goes to memory rather than to a file. The writer is flushed
					// and the stream is rewound before the text is read back as one string.
					MemoryStream MStream = new MemoryStream();
					StreamWriter SWriter = new StreamWriter(MStream);
					using (XmlTextWriter xmlWriter = new XmlTextWriter(SWriter))
					{
						xmlWriter.Formatting = Formatting.Indented;
						xmlWriter.Indentation = 4;

						FilterOutConfigData(xmlReader, xmlWriter);
						// Without this flush, text still buffered in the StreamWriter would be
						// missing from the string read below.
						SWriter.Flush();
						MStream.Seek(0, SeekOrigin.Begin);
						using (StreamReader reader = new StreamReader(MStream))
						{
							xmlString = reader.ReadToEnd();
						}
					}
				}
			}
			catch (Exception ex)
			{
				_form.AddMessToDbListView(String.Format("Fatal error: Failed to extract configuration data from file: {0}", Filename));
				_form.AddMessToDbListView(String.Format("Reason: {0}", ex.Message));
				Errors++;
				Fatals++;
				return;
			}

			// Nothing in the database has been changed up to this point, so either fatal return
			// here leaves the old configuration intact.
			xmlDoc = new XmlDocument();
			try
			{
				_form.AddMessToDbListView("Second pass: Parsing configuration data...");
				xmlDoc.LoadXml(xmlString);
			}
			catch (Exception ex)
			{
				_form.AddMessToDbListView(String.Format("Fatal error: Failed to parse configuration data from file: {0}", Filename));
				_form.AddMessToDbListView(String.Format("Reason: {0}", ex.Message));
				Errors++;
				Fatals++;
				return;
			}

			// Database changes start only here, after both passes have succeeded.
			ImportXmlDocument();
			musciOnHoldPrm = _musicOnHoldPrm;
		}

		/// <summary>
		/// Copies start tags, end tags and text from the reader to the writer, one node per Read.
		/// Attributes travel with their start tag in CopyElement. Other node kinds, such as CDATA
		/// or processing instructions, are dropped, and the tables that CheckIgnore picks are
		/// skipped as a whole.
		/// </summary>
		private void FilterOutConfigData(XmlReader xmlReader, XmlWriter xmlWriter)
		{
			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					if (!CheckIgnore(xmlReader))
					{
						CopyElement(xmlReader, xmlWriter);
					}
				}
				else if (xmlReader.NodeType == XmlNodeType.EndElement)
				{
					// An empty element never produces an EndElement node, so each end tag here
					// closes a start tag that CopyElement wrote and left open.
					xmlWriter.WriteEndElement();
				}
				else if (xmlReader.NodeType == XmlNodeType.Text)
				{
					xmlWriter.WriteString(xmlReader.Value);
				}
			}
		}

		/// <summary>
		/// Returns true after consuming a whole history, callhistory2 or calldetails table. The
		/// reader is left on the table's closing tag, so the caller's next Read moves past it and
		/// nothing of the table is written. For any other element it returns false with the reader
		/// moved back from the attribute to the element, which CopyElement needs.
		/// </summary>
		private bool CheckIgnore(XmlReader xmlReader)
		{
			if (xmlReader.Name == "table" && xmlReader.MoveToAttribute("name"))
			{
				string tableName = xmlReader.Value;
				if (tableName == "history" || tableName == "callhistory2" || tableName == "calldetails")
				{
					// MoveToAttribute left the reader on the attribute node, but Depth and
					// IsEmptyElement must be read on the element itself.
					xmlReader.MoveToElement();
					int depth = xmlReader.Depth;
					if (!xmlReader.IsEmptyElement)
					{
						// Reads on until it reaches a node at or above the table's own depth that
						// is an end element or named table. For a table at depth 3 this stops on
						// its closing tag at depth 3 and skips all rows at depth 4 and below. An
						// empty table has no content, so the loop is not entered.
						do
						{
						} while (xmlReader.Read() && (xmlReader.Depth > depth || (xmlReader.NodeType != XmlNodeType.EndElement && xmlReader.Name != "table")));
					}
					return true;
				}
				else
				{
					xmlReader.MoveToElement();
				}

			}
			return false;
		}

		/// <summary>
		/// Writes the start tag and every attribute. For an empty element it also writes the end
		/// tag at once, because the reader gives no separate EndElement node for it.
		/// </summary>
		private void CopyElement(XmlReader xmlReader, XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement(xmlReader.Name);
			if (xmlReader.HasAttributes)
			{
				bool move = xmlReader.MoveToFirstAttribute();
				while (move)
				{
					xmlWriter.WriteAttributeString(xmlReader.Name, xmlReader.Value);
					move = xmlReader.MoveToNextAttribute();
				}
				// Returns the reader to the element, so that IsEmptyElement below and the caller's
				// next Read work from the element and not from its last attribute.
				xmlReader.MoveToElement();
			}
			if (xmlReader.IsEmptyElement)
			{
				xmlWriter.WriteEndElement();
			}
		}

		/// <summary>
		/// Drives the import in dependency order. Parameters, phone models and codecs come first,
		/// then gateways that reference codecs, then the tenant and every DN, and last the steps
		/// that link DNs to each other and need all DNs in place. Version, mapping, clearing and
		/// tenant failures return early as fatal. Failures inside the later steps are counted per
		/// row, and the import goes on.
		/// </summary>
		private void ImportXmlDocument()
		{
			// GetVersion throws when the header has no version element, and that exception is not
			// caught here, so it propagates out of Save. A version such as 6.1 passes, while 5.5
			// or 7.0 stops the import before anything is cleared.
			if (!GetVersion().StartsWith("6."))
			{
				_form.AddMessToDbListView("Fatal error: Expected version 6.x of a backup file.");
				Errors++;
				Fatals++;
				return;
			}

			try
			{
				// Mappings load before ClearData, so a bad mappings resource stops the import
				// while the old configuration is still intact.
				LoadMappings();
			}
			catch (Exception ex)
			{
				_form.AddMessToDbListView("Fatal error: Failed to load internal mappings table.");
				_form.AddMessToDbListView(String.Format("Reason: {0}", ex.Message));
				Errors++;
				Fatals++;
				return;
			}

			// workaround reading important stuff like version numbers, apppath before database connection is estabilished
			TCX.Configuration.PhoneSystem.ApplicationName = "alviTiaRestore";

			try
			{
				// From this step on, the old configuration is being removed, which is why a
				// failure here also counts as critical.
				ClearData();
			}
			catch (Exception ex)
			{
				_form.AddMessToDbListView("Fatal error: Failed to clear existing data. Database may be left in an undetermined state. Please try importing again or re-install the product.");
				_form.AddMessToDbListView(String.Format("Reason: {0}", ex.Message));
				Errors++;
				Criticals++;
				Fatals++;
				return;
			}

			// Parameters, phone models, codecs, gateways and providers are system-wide objects
			// created through Root, not through the tenant. Codecs must come before both gateway
			// steps, because GetGatewayCodecs reads the Codecs map.
			ImportParameters();
			ImportPhoneModels();
			ImportCodecs();
			ImportGateways();
			ImportVoipProviders();

			TCX.Configuration.Tenant defaultTenant;
			try
			{
				_form.AddMessToDbListView("Creating default tenant...");
				// When tenants remain, the first one is reused and no new tenant is created.
				// Otherwise a tenant named Default Tenant is made.
				TCX.Configuration.Tenant[] tenants = TCX.Configuration.PhoneSystem.Root.GetTenants();
				if (tenants.Length > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} tenant(s) already found in database. Using first tenant.", tenants.Length));
					defaultTenant = tenants[0];
				}
				else
				{
					defaultTenant = TCX.Configuration.PhoneSystem.Root.CreateTenant();
					defaultTenant.Name = "Default Tenant";
				}
				// Office hours are assigned to the tenant before its Save below, so they are
				// stored with it.
				ImportOfficeHours(defaultTenant);
				_form.AddMessToDbListView("Saving default tenant...");
				defaultTenant.Save();
			}
			catch (Exception ex)
			{
				_form.AddMessToDbListView("Fatal error: Failed to create default tenant.");
				_form.AddMessToDbListView(String.Format("Reason: {0}", ex.Message));
				Errors++;
				Fatals++;
				Criticals++;
				return;
			}

			// Every step from here on creates its objects through the saved tenant.
			ImportHolidays(defaultTenant);
			ImportPhoneBook(defaultTenant);

			// External lines come after gateways, because each line is created on a gateway taken
			// from the Gateways map. They also come before outbound rules, whose rule2line links
			// read ExternalLines.
			ImportExternalLines(defaultTenant);

			ImportOutboundRules(defaultTenant);
			// The DN imports below fill the DNs map. None of these methods read that map;
			// resolving links between DNs is left to the steps after ImportIVR.
			ImportExtensions(defaultTenant);
			ImportFaxExtensions(defaultTenant);
			ImportParkExtensions(defaultTenant);
			ImportSpecialMenu(defaultTenant);
			ImportConferencePlaceExtensions(defaultTenant);
			ImportQueue(defaultTenant);
			ImportRingGroup(defaultTenant);
			ImportIVR(defaultTenant);

			// The link steps iterate the id maps rather than the XML rows, so they only visit
			// entities that imported successfully.
			ImportExternalLineForwards();
			ImportExtensionForwards();
			ImportQueuesForwardNoAnswer();
			ImportRingGroupsForwardNoAnswer();
			ImportQueueMembers();
			ImportRingGroupMembers();
			ImportIVRsTimeoutAction();
			ImportIVRForwards();

			// InsertNewParameters runs after ImportExtensions, because the operator parameter is
			// chosen from the Extensions map.
			InsertNewParameters();
			// The summary is written before the park patch and the tenant properties, so failures
			// in those last steps are not counted in it. An exception in those steps propagates
			// out of Save.
			AddSummaryLog();

			ApplyParkExtPatch(defaultTenant);
			SaveTenantProperties(defaultTenant);
			Utilities.CreateSpParkExtensions();
		}

		private void AddSummaryLog()
		{
			// Errors counts each failure that was counted in any step, so zero here means no
			// counted failure occurred.
			if (Errors == 0)
			{
				_form.AddMessToDbListView("Done: Import successful!");
			}
			else
			{
				_form.AddMessToDbListView(String.Format("Done: {0} total errors occurred during the import process.", this.Errors));
				if (ParameterErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of parameters.", ParameterErrors));
				}
				if (PhoneModelErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of phone models.", PhoneModelErrors));
				}
				if (CodecErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of codecs.", CodecErrors));
				}
				if (GatewayErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of gateways.", GatewayErrors));
				}
				if (VoipProviderErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of voip providers.", VoipProviderErrors));
				}
				if (GatewayParameterBindingErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of gateway/provider parameter bindings.", GatewayParameterBindingErrors));
				}
				if (OfficeHourErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of office hours.", OfficeHourErrors));
				}
				if (HolidayErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of holidays.", HolidayErrors));
				}
				if (PhonebookErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of phonebook entries.", PhonebookErrors));
				}
				if (ExternalLineErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of external lines.", ExternalLineErrors));
				}
				if (ExternalLineForwardErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of external line forwarding and DID rules.", ExternalLineForwardErrors));
				}
				if (OutboundRuleErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of outbound rules.", OutboundRuleErrors));
				}
				if (ExtensionErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of extensions.", ExtensionErrors));
				}
				if (ExtensionForwardErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of extension forwarding rules.", ExtensionForwardErrors));
				}
				if (FaxExtensionErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of fax extensions.", FaxExtensionErrors));
				}
				if (ParkExtensionErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of park extensions.", ParkExtensionErrors));
				}
				if (SpecialMenuErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of special menus.", SpecialMenuErrors));
				}
				if (ConferencePlaceExtensionErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of conference place extensions.", ConferencePlaceExtensionErrors));
				}
				if (QueueErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of queues.", QueueErrors));
				}
				if (QueueForwardNoAnswerErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of queue no-answer forwarding rules.", QueueForwardNoAnswerErrors));
				}
				if (QueueMemberErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of queue membership.", QueueMemberErrors));
				}
				if (RingGroupErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of ring groups.", RingGroupErrors));
				}
				if (RingGroupForwardNoAnswerErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of ring group no-answer forwarding rules.", RingGroupForwardNoAnswerErrors));
				}
				if (RingGroupMemberErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of ring group membership.", RingGroupMemberErrors));
				}
				if (IVRErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of digital receptionists.", IVRErrors));
				}
				if (IVRsTimeoutActionErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of digital receptionists timeout actions.", IVRsTimeoutActionErrors));
				}
				if (IVRForwardsErrors > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors occurred during import of digital receptionists forwarding rules.", IVRForwardsErrors));
				}
				if (Criticals > 0)
				{
					_form.AddMessToDbListView(String.Format("{0} errors are critial errors. Such errors may can leave your configuration database inconsistent, and you may experience problems with the configuration.", Criticals));
				}
			}
		}

		/// <summary>
		/// Creates a Parameter for each parameter row, or updates the one already stored under the
		/// same name so that no duplicate is made. Rows named version, build, apppath,
		/// ivrpromptpath or webserver, in any letter case, are left out, so the target keeps its
		/// own values for them. MUSICONHOLDFILE is not saved here: its value is turned into a path
		/// under the prompts folder and handed back through Save.
		/// </summary>
		private void ImportParameters()
		{
			_form.AddMessToDbListView("Importing previous parameters...");
			XmlNodeList rows = xmlDoc.SelectNodes("doc/data/Db/table[@name='parameter']/row");
			foreach (XmlNode row in rows)
			{
				try
				{
					XmlNode nameNode = row.SelectSingleNode("field[@name='name']");
					// A row with no name field is still imported. In that case the acprmset
					// comparison below reads nameNode.InnerText on a null node when
					// _ignoreCurrPrompt is set, and the resulting exception is reported through
					// RecoverParameterError.
					if (nameNode == null ||
						(string.Compare(nameNode.InnerText, "version", true) != 0 &&
						string.Compare(nameNode.InnerText, "build", true) != 0 &&
						string.Compare(nameNode.InnerText, "apppath", true) != 0 &&
						string.Compare(nameNode.InnerText, "ivrpromptpath", true) != 0 &&
						string.Compare(nameNode.InnerText, "webserver", true) != 0))
					{
						TCX.Configuration.Parameter parameter = TCX.Configuration.PhoneSystem.Root.CreateParameter();
						FillObjectProperties(parameter, row);
						if (_ignoreCurrPrompt)
						{
							if (string.Compare(nameNode.InnerText, "acprmset", true) == 0)
							{
								parameter.Value = "8210986B-9412-497f-AD77-3A554F4A9BDB";
							}
						}
						// The lookup uses the name that FillObjectProperties set. When a parameter
						// with that name exists, the mapped description, type and value are copied
						// onto it, and it replaces the new object.
						TCX.Configuration.Parameter currentParam = TCX.Configuration.PhoneSystem.Root.GetParameterByName(parameter.Name);
						if (currentParam != null)
						{
							currentParam.Description = parameter.Description;
							currentParam.Type = parameter.Type;
							currentParam.Value = parameter.Value;
							parameter = currentParam;
						}
						if (parameter != null && parameter.Name.Equals("MUSICONHOLDFILE"))
						{
							// For example, a value of onhold.wav becomes
							// appDataPath\Data\Ivr\Prompts\onhold.wav. The parameter is kept in
							// _musicOnHoldPrm without being saved, so if no such parameter existed
							// before, InsertNewParameters later creates one with the default
							// onhold.mp3.
							parameter.Value = Path.Combine(Path.Combine(_appDataPath, @"Data\Ivr\Prompts"), parameter.Value);
							_musicOnHoldPrm = parameter;
						}
						else
							parameter.Save();
					}
				}
				catch (Exception ex)
				{
					RecoverParameterError(ex, row);
				}
			}
		}

		/// <summary>
		/// Every parameter failure counts as critical. The name is read again from the row, because
		/// the exception may have been thrown before or while it was first read.
		/// </summary>
		private void RecoverParameterError(Exception e, XmlNode row)
		{
			XmlNode nameNode = row.SelectSingleNode("field[@name='name']");
			if (nameNode != null)
			{
				_form.AddMessToDbListView(String.Format("Critical Error: Failed to import system parameter '{0}'.", nameNode.InnerText));
			}
			else
			{
				_form.AddMessToDbListView("Critical Error: Failed to import system parameter.");
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			Criticals++;
			ParameterErrors++;
		}

		// Add parameter if not already present

		private void ReplaceAddParameter(string paramName, string paramDesc, TCX.Configuration.ParameterType paramType, string paramValue)
		{
			TCX.Configuration.Parameter newParam;
			newParam = TCX.Configuration.PhoneSystem.Root.GetParameterByName(paramName);
			if (newParam == null)
			{
				newParam = TCX.Configuration.PhoneSystem.Root.CreateParameter();
				newParam.Name = paramName;
				newParam.Description = paramDesc;
				newParam.Type = paramType;
				newParam.Value = paramValue;
				newParam.Save();
			}
		}

		/// <summary>
		/// Adds parameters the backup may lack: OPERATOR, STUNDISABLED and MUSICONHOLDFILE. Each
		/// one is created only when missing, and a failure in one is reported as critical without
		/// stopping the others.
		/// </summary>
		private void InsertNewParameters()
		{

			_form.AddMessToDbListView("Updating and creating new parameters...");

			InsertOperatorParameter();

			TryReplaceAddParameter("STUNDISABLED", "Flag used to inform PBX about the Stun disabled status", TCX.Configuration.ParameterType.File, "0");
			TryReplaceAddParameter("MUSICONHOLDFILE", "Music file for music on hold", TCX.Configuration.ParameterType.String, "onhold.mp3");

		}

		/// <summary>
		/// Wraps ReplaceAddParameter so that a failure is reported and counted as critical instead
		/// of ending InsertNewParameters.
		/// </summary>
		private void TryReplaceAddParameter(string paramname, string desc, TCX.Configuration.ParameterType type, string value)
		{
			try
			{
				ReplaceAddParameter(paramname, desc, type, value);
			}
			catch (Exception ex)
			{
				_form.AddMessToDbListView(String.Format("Critical Error: Failed to import parameter '{0}' into table 'parameter'.", paramname));
				_form.AddMessToDbListView(String.Format("Reason: {0}", ex.Message));
				Errors++;
				Criticals++;
			}
		}


		/// <summary>
		/// Picks the first extension number in string order, not numeric order. For numbers 20, 100
		/// and 105 the list sorts to 100, 105, 20, so 100 becomes the operator. With no imported
		/// extensions, nothing is created.
		/// </summary>
		private void InsertOperatorParameter()
		{
			try
			{

				List<string> exts = new List<string>();
				foreach (int extId in Extensions.Keys)
				{
					exts.Add(Extensions[extId].Number);
				}
				exts.Sort();
				if (exts.Count > 0)
				{
					ReplaceAddParameter("OPERATOR", "Operator extension number", TCX.Configuration.ParameterType.String, exts[0]);
				}
			}
			catch (Exception ex)
			{
				_form.AddMessToDbListView("Critical Error: Failed to import operator extension into table 'parameter'.");
				_form.AddMessToDbListView(String.Format("Reason: {0}", ex.Message));
				Errors++;
				Criticals++;
			}

		}
		/// <summary>
		/// ClearData deleted all stored phone models beforehand, so each row adds a new model. A
		/// failed row counts as critical.
		/// </summary>
		private void ImportPhoneModels()
		{
			_form.AddMessToDbListView("Importing phone model list...");
			XmlNodeList rows = xmlDoc.SelectNodes("doc/data/Db/table[@name='phonedevice']/row");
			foreach (XmlNode row in rows)
			{
				try
				{
					TCX.Configuration.PhoneModel model = TCX.Configuration.PhoneSystem.Root.CreatePhoneModel();
					FillObjectProperties(model, row);
					model.Save();
				}
				catch (Exception ex)
				{
					RecoverPhoneModelError(ex, row);
				}
			}
		}

		/// <summary>
		/// The message names the model only when both the manufacturer and model fields exist.
		/// </summary>
		private void RecoverPhoneModelError(Exception e, XmlNode row)
		{
			XmlNode manufacturer = row.SelectSingleNode("field[@name='manufacturer']");
			XmlNode model = row.SelectSingleNode("field[@name='model']");
			if (manufacturer != null && model != null)
			{
				_form.AddMessToDbListView(String.Format("Critical Error: Failed to import phone model '{0} - {1}'.", manufacturer.InnerText, model.InnerText));
			}
			else
			{
				_form.AddMessToDbListView(String.Format("Critical Error: Failed to import phone model."));
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			Criticals++;
			PhoneModelErrors++;
		}

		/// <summary>
		/// ClearData does not delete codecs; it indexes them by name in _codecNameToCodec. A backup
		/// codec with a known name updates that stored codec's RFC name, sampling rate and
		/// visibility instead of adding another. Either way, the codec is registered under the
		/// backup idcodec. Rows without idcodec are skipped with no message.
		/// </summary>
		private void ImportCodecs()
		{
			_form.AddMessToDbListView("Importing phone codec list...");
			XmlNodeList rows = xmlDoc.SelectNodes("doc/data/Db/table[@name='codec']/row");
			foreach (XmlNode row in rows)
			{
				XmlNode rowId = row.SelectSingleNode("field[@name='idcodec']");
				if (rowId != null)
				{
					try
					{
						// Parsing first means a non-numeric id fails the row before any codec
						// object is built.
						int idcodec = int.Parse(rowId.InnerText);
						TCX.Configuration.Codec codec = TCX.Configuration.PhoneSystem.Root.CreateCodec();
						FillObjectProperties(codec, row);

						if (_codecNameToCodec.ContainsKey(codec.Name))
						{
							TCX.Configuration.Codec updatedCodec = _codecNameToCodec[codec.Name];
							updatedCodec.RFCName = codec.RFCName;
							updatedCodec.SamplingRate = codec.SamplingRate;
							updatedCodec.Visibility = codec.Visibility;
							codec = updatedCodec;
						}
						codec.Save();
						// Gateways and providers look codecs up by this id, so a codec missing
						// from the map fails every gateway that lists it.
						Codecs.Add(idcodec, codec);
					}
					catch (Exception ex)
					{
						RecoverCodecError(ex, row, rowId);
					}
				}
			}
		}

		private void RecoverCodecError(Exception e, XmlNode row, XmlNode idcodec)
		{
			XmlNode nameNode = row.SelectSingleNode("field[@name='codecname']");
			if (nameNode != null)
			{
				_form.AddMessToDbListView(String.Format("Critical Error: Failed to import codec '{0}'.", nameNode.InnerText));
			}
			else
			{
				_form.AddMessToDbListView(String.Format("Critical Error: Failed to import codec with ID: {0}.", idcodec.InnerText));
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			Criticals++;
			CodecErrors++;
		}


		/// <summary>
		/// Imports gateway rows that no provider row points to. Rows referenced by
		/// provider.fkidgateway are left to ImportVoipProviders, which reads the same gateway row
		/// for its source identification. Codecs, inbound and outbound parameter bindings and
		/// source identification are filled in before the single Save, and the gateway is then
		/// registered under its backup id.
		/// </summary>
		private void ImportGateways()
		{
			_form.AddMessToDbListView("Importing gateways...");
			XmlNodeList gatewayRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='gateway']/row");
			string idgateway = null;
			foreach (XmlNode gatewayRow in gatewayRows)
			{
				// Reset for each row, so that a failure before the id is read is not reported with
				// the previous row's id.
				idgateway = null;
				try
				{
					XmlNode gatewayIdNode = gatewayRow.SelectSingleNode("field[@name='idgateway']");
					if (gatewayIdNode != null)
					{
						idgateway = gatewayIdNode.InnerText;
						// excludes gatway's that are VoIP providers!
						XmlNode voipProviderNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='provider']/row[field[@name='fkidgateway']/.='{0}']", idgateway));
						if (voipProviderNode == null)
						{
							int gatewayId = int.Parse(idgateway);
							TCX.Configuration.Gateway gateway = TCX.Configuration.PhoneSystem.Root.CreateGateway();
							FillObjectProperties(gateway, gatewayRow);
							gateway.Codecs = GetGatewayCodecs(gateway, idgateway);
							// Binding type 2 is read as the inbound set and type 1 as the outbound
							// set; ImportVoipProviders uses the same numbers.
							gateway.InboundParams = GetGatewayBindings(gateway, gatewayId, 2);
							gateway.OutboundParams = GetGatewayBindings(gateway, gatewayId, 1);
							// Unlike the bindings, a missing source field throws out of
							// GetGatewaySourceID and fails the whole gateway.
							gateway.SourceIdentification = GetGatewaySourceID(gateway, gatewayRow);
							gateway.Save();
							Gateways.Add(gatewayId, gateway);
						}
					}
					else
					{
						throw new Exception("Missing field 'idgateway' in table 'gateway'.");
					}
				}
				catch (Exception ex)
				{
					RecoverGatewayError(ex, gatewayRow, idgateway);
				}
			}
		}

		/// <summary>
		/// Gateway failures are not counted as critical. The name field is preferred in the
		/// message, then the id read before the failure.
		/// </summary>
		private void RecoverGatewayError(Exception e, XmlNode row, string idgateway)
		{
			XmlNode nameNode = row.SelectSingleNode("field[@name='name']");
			if (nameNode != null)
			{
				_form.AddMessToDbListView(String.Format("Error: Failed to import gateway '{0}'.", nameNode.InnerText));
			}
			else if (idgateway != null)
			{
				_form.AddMessToDbListView(String.Format("Error: Failed to import gateway with ID: '{0}'.", idgateway));
			}
			else
			{
				_form.AddMessToDbListView(String.Format("Error: Failed to import gateway."));
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			GatewayErrors++;
		}

		/// <summary>
		/// Each provider row names its gateway row through fkidgateway. The mapped fields are
		/// copied from the provider row, and source identification is taken from the gateway row
		/// with the same id. fkidgwpar, when it is not the text null, names the gateway parameter
		/// used as SIPFieldWithDID. The provider goes into the Gateways map under the gateway id,
		/// so lines and routes find it like any other gateway.
		/// </summary>
		private void ImportVoipProviders()
		{
			_form.AddMessToDbListView("Importing VoIP providers...");
			XmlNodeList voipProviderRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='provider']/row");
			string id = null;
			foreach (XmlNode voipProviderRow in voipProviderRows)
			{
				// Reset for each row, so the error message never carries the previous provider's
				// id.
				id = null;
				try
				{
					XmlNode IdGatewayNode = voipProviderRow.SelectSingleNode("field[@name='fkidgateway']");
					XmlNode idGwParNode = voipProviderRow.SelectSingleNode("field[@name='fkidgwpar']");
					if (IdGatewayNode != null && idGwParNode != null)
					{
						id = IdGatewayNode.InnerText;
						int idGateway = int.Parse(id);
						TCX.Configuration.VoipProvider voipProvider = TCX.Configuration.PhoneSystem.Root.CreateVoipProvider();
						// This is set before the mapped fields are copied, so a Type mapping for
						// VoipProvider, if the table has one, replaces it.
						voipProvider.Type = TCX.Configuration.GatewayType.VoipProvider;
						FillObjectProperties(voipProvider, voipProviderRow);
						voipProvider.Codecs = GetGatewayCodecs(voipProvider, id);
						voipProvider.InboundParams = GetGatewayBindings(voipProvider, idGateway, 2);
						voipProvider.OutboundParams = GetGatewayBindings(voipProvider, idGateway, 1);

						XmlNode gatewayRow = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='gateway']/row[field[@name='idgateway']/.='{0}']", idGateway));
						if (gatewayRow != null)
						{
							voipProvider.SourceIdentification = GetGatewaySourceID(voipProvider, gatewayRow);
						}
						else
						{
							throw new Exception(String.Format("Error: Failed to locate voip provider corresponding gateway record with ID {0}.", idGateway));
						}
						// An fkidgwpar of null means no DID field. An id with no gwpar row is an
						// error, except for 0, which is accepted and leaves SIPFieldWithDID unset.
						if (idGwParNode.InnerText != "null")
						{
							XmlNode idGwParNodeValue = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='gwpar']/row[field[@name='idgwpar']/.='{0}']/field[@name='value']", idGwParNode.InnerText));
							if (idGwParNodeValue != null)
							{
								voipProvider.SIPFieldWithDID = TCX.Configuration.PhoneSystem.Root.GetGatewayParameterByName(idGwParNodeValue.InnerText);
							}
							else if (idGwParNode.InnerText != "0")
							{
								throw new Exception(String.Format("Missing record in table 'gwpar' with 'idgwpar'={0}.", idGwParNode.InnerText));
							}
						}

						Utilities.CheckAndUpdateStunSrvIP(voipProvider);

						voipProvider.Save();
						Gateways.Add(idGateway, voipProvider);
					}
					else if (IdGatewayNode == null)
					{
						throw new Exception("Missing field 'fkidgateway' in table 'provider'.");
					}
					else
					{
						throw new Exception("Missing field 'fkidgwpar' in table 'provider'.");
					}
				}
				catch (Exception ex)
				{
					RecoverVoipProviderError(ex, voipProviderRow, id);
				}
			}
		}


		/// <summary>
		/// Looks up the gateway name from the id read before the failure. Provider failures are not
		/// counted as critical.
		/// </summary>
		private void RecoverVoipProviderError(Exception e, XmlNode row, string idgateway)
		{
			if (idgateway != null)
			{
				XmlNode gatewayNameNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='gateway']/row[field[@name='idgateway']/.='{0}']/field[@name='name']", idgateway));
				if (gatewayNameNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import VoIP provider '{0}'.", gatewayNameNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import VoIP provider with gateway ID: '{0}'.", idgateway));
				}
			}
			else
			{
				_form.AddMessToDbListView(String.Format("Error: Failed to import VoIP provider."));
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			VoipProviderErrors++;
		}

		/// <summary>
		/// Collects the codec2gateway rows for the gateway and sorts them by _GatewayCodec's own
		/// ordering, built from codec id and priority. Each codec id is then mapped through the
		/// Codecs map. A row missing either field, a non-numeric value, or a codec id absent from
		/// Codecs throws and fails the whole gateway. A gateway with no rows gets an empty array.
		/// </summary>
		private TCX.Configuration.Codec[] GetGatewayCodecs(TCX.Configuration.Gateway g, string idgateway)
		{
			List<TCX.Configuration.Codec> results = new List<TCX.Configuration.Codec>();
			List<_GatewayCodec> codecIDs = new List<_GatewayCodec>();

			XmlNodeList codecRows = xmlDoc.SelectNodes(String.Format("doc/data/Db/table[@name='codec2gateway']/row[field[@name='fkidgateway']/.='{0}']", idgateway));

			foreach (XmlNode codecRow in codecRows)
			{
				XmlNode idcodecNode = codecRow.SelectSingleNode("field[@name='fkidcodec']");
				XmlNode codecPriorityNode = codecRow.SelectSingleNode("field[@name='priority']");
				if (idcodecNode != null && codecPriorityNode != null)
				{
					codecIDs.Add(new _GatewayCodec(int.Parse(idcodecNode.InnerText), int.Parse(codecPriorityNode.InnerText)));
				}
				else
				{
					throw new Exception("Missing fields in table 'codec2gateway'.");
				}
			}

			codecIDs.Sort();
			foreach (_GatewayCodec gwCodec in codecIDs)
			{
				results.Add(Codecs[gwCodec.fkidcodec]);
			}

			return results.ToArray();
		}

		/// <summary>
		/// Builds bindings from the gwpar2gateway rows whose gateway id and paramtype match. Each
		/// row is handled on its own: a missing field or an unknown parameter is reported and
		/// counted, and the other rows still become bindings. Rows whose ids are the text null
		/// produce no binding and no message.
		/// </summary>
		private TCX.Configuration.GatewayParameterBinding[] GetGatewayBindings(TCX.Configuration.Gateway gateway, int idgateway, int type)
		{
			List<TCX.Configuration.GatewayParameterBinding> bindings = new List<TCX.Configuration.GatewayParameterBinding>();

			XmlNodeList rows = xmlDoc.SelectNodes(String.Format("doc/data/Db/table[@name='gwpar2gateway']/row[field[@name='fkidgateway']/.='{0}' and field[@name='paramtype']/.='{1}']", idgateway, type));
			foreach (XmlNode row in rows)
			{
				XmlNode gwparNode = row.SelectSingleNode("field[@name='fkidgwpar']");
				XmlNode gwparvalueNode = row.SelectSingleNode("field[@name='fkidgwparvalue']");
				XmlNode customValueNode = row.SelectSingleNode("field[@name='customvalue']");

				try
				{
					if (gwparNode != null && gwparvalueNode != null && customValueNode != null)
					{
						TCX.Configuration.GatewayParameterBinding binding = GetGatewayParameterBinding(gateway, gwparNode.InnerText, gwparvalueNode.InnerText, customValueNode.InnerText);
						if (binding != null)
						{
							bindings.Add(binding);
						}
					}
					else if (gwparNode == null)
					{
						throw new Exception(String.Format("Missing field 'fkidgwpar' in table 'gwpar2gateway' for gateway with ID: {0}", idgateway));
					}
					else if (gwparvalueNode == null)
					{
						throw new Exception(String.Format("Missing field 'fkidgwparvalue' in table 'gwpar2gateway' for gateway with ID: {0}", idgateway));
					}
					else
					{
						throw new Exception(String.Format("Missing field 'customvalue' in table 'gwpar2gateway' for gateway with ID: {0}", idgateway));
					}
				}
				catch (Exception ex)
				{

					_form.AddMessToDbListView(String.Format("Error: Failed to import gateway parameter binding for gateway '{0}'.", gateway.Name));

					_form.AddMessToDbListView(String.Format("Reason: {0}", ex.Message));
					Errors++;
					GatewayParameterBindingErrors++;
				}
			}
			return bindings.ToArray();
		}

		/// <summary>
		/// Reads three slots, source1 to source3, from the gateway row itself. A slot whose lookup
		/// fails is reported and skipped. A slot with a missing field throws out of the loop
		/// instead, so the slots after it are never read.
		/// </summary>
		private TCX.Configuration.GatewayParameterBinding[] GetGatewaySourceID(TCX.Configuration.Gateway gateway, XmlNode row)
		{
			List<TCX.Configuration.GatewayParameterBinding> bindings = new List<TCX.Configuration.GatewayParameterBinding>();
			for (int i = 1; i <= 3; i++)
			{
				XmlNode gwparNode = row.SelectSingleNode(String.Format("field[@name='source{0}_fkidgwpar']", i));
				XmlNode gwparvalueNode = row.SelectSingleNode(String.Format("field[@name='source{0}_fkidgwparvalue']", i));
				XmlNode customValueNode = row.SelectSingleNode(String.Format("field[@name='source{0}_customvalue']", i));
				if (gwparNode != null && gwparvalueNode != null && customValueNode != null)
				{
					try
					{
						TCX.Configuration.GatewayParameterBinding binding = GetGatewayParameterBinding(gateway, gwparNode.InnerText, gwparvalueNode.InnerText, customValueNode.InnerText);
						if (binding != null)
						{
							bindings.Add(binding);
						}
					}
					catch (Exception ex)
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import Source ID parameter {0} for gateway '{1}'.", i, gateway.Name));
						_form.AddMessToDbListView(String.Format("Reason: {0}", ex.Message));
						Errors++;
						GatewayParameterBindingErrors++;
					}
				}
				else if (gwparNode == null)
				{
					throw new Exception(String.Format("Missing field 'source{0}_fkidgwpar' in table 'gateway'.", i));
				}
				else if (gwparvalueNode == null)
				{
					throw new Exception(String.Format("Missing field 'source{0}_fkidgwparvalue' in table 'gateway'.", i));
				}
				else
				{
					throw new Exception(String.Format("Missing field 'source{0}_customvalue' in table 'gateway'.", i));
				}
			}
			return bindings.ToArray();
		}

		/// <summary>
		/// Resolves the two backup ids to names through the gwpar and gwparvalue tables, then finds
		/// the stored parameter and value by those names, so the ids need not match between
		/// systems. For example, fkidgwpar 7 is looked up as the value field of the gwpar row with
		/// idgwpar 7, and that name is passed to GetGatewayParameterByName. A missing row or an
		/// unknown name throws.
		/// </summary>
		private TCX.Configuration.GatewayParameterBinding GetGatewayParameterBinding(TCX.Configuration.Gateway g, string fkidgwpar, string fkidgwparvalue, string customdata)
		{
			// null represents an erroneous entry in the database
			// so we just ignore it silently, since it does not matter anyways
			if (fkidgwpar == "null" || fkidgwparvalue == "null")
				return null;

			XmlNode gwparNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='gwpar']/row[field[@name='idgwpar']/.='{0}']/field[@name='value']", fkidgwpar));
			XmlNode gwparvalueNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='gwparvalue']/row[field[@name='idgwparvalue']/.='{0}']/field[@name='value']", fkidgwparvalue));
			if (gwparNode != null && gwparvalueNode != null)
			{
				string gwparName = gwparNode.InnerText;
				string gwparvalueName = gwparvalueNode.InnerText;
				TCX.Configuration.GatewayParameter gatewayParameter = TCX.Configuration.PhoneSystem.Root.GetGatewayParameterByName(gwparName);
				TCX.Configuration.GatewayParameterValue gatewayParameterValue = TCX.Configuration.PhoneSystem.Root.GetGatewayParameterValueByName(gwparvalueName);
				if (gatewayParameter != null && gatewayParameterValue != null)
				{
					TCX.Configuration.GatewayParameterBinding binding = g.CreateGatewayParameterBinding();
					binding.Param = gatewayParameter;
					binding.Value = gatewayParameterValue;
					binding.Custom = customdata;
					return binding;
				}
				else if (gatewayParameter == null)
				{
					throw new Exception(String.Format("Unknown gateway parameter '{0}'.", gwparName));
				}
				else
				{
					throw new Exception(String.Format("Unknown gateway parameter value '{0}'.", gwparvalueName));
				}
			}
			else if (gwparNode == null)
			{
				throw new Exception(String.Format("Missing field 'value' in table 'gwpar' for parameter with ID {0}.", fkidgwpar));
			}
			else
			{
				throw new Exception(String.Format("Missing field 'value' in table 'gwparvalue' for parameter with ID {0}.", fkidgwparvalue));
			}
		}

		/// <summary>
		/// Builds HoursRange objects from the calendar rows without saving them one by one. They
		/// are assigned as one array, which the caller stores with the tenant's Save. A failed row
		/// is left out, and the rest still apply.
		/// </summary>
		private void ImportOfficeHours(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing office hours...");
			XmlNodeList timeRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='calendar']/row");
			List<TCX.Configuration.HoursRange> hoursRanges = new List<TCX.Configuration.HoursRange>();

			foreach (XmlNode timeRow in timeRows)
			{
				try
				{
					TCX.Configuration.HoursRange newRange = defaultTenant.CreateHoursRange();
					FillObjectProperties(newRange, timeRow);
					hoursRanges.Add(newRange);
				}
				catch (Exception ex)
				{
					RecoverOfficeHoursError(ex, timeRow);
				}
			}
			defaultTenant.OfficeHoursRanges = hoursRanges.ToArray();
		}

		private void RecoverOfficeHoursError(Exception e, XmlNode row)
		{
			_form.AddMessToDbListView(String.Format("Error: Failed to import office hour."));
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			OfficeHourErrors++;
		}

		/// <summary>
		/// Each holiday is saved on its own through the tenant. Failures are counted but are not
		/// critical.
		/// </summary>
		private void ImportHolidays(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing holiday list...");
			XmlNodeList holidayRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='holiday']/row");
			foreach (XmlNode holidayRow in holidayRows)
			{
				try
				{
					TCX.Configuration.OfficeHoliday newHoliday = defaultTenant.CreateOfficeHoliday();
					FillObjectProperties(newHoliday, holidayRow);
					newHoliday.Save();
				}
				catch (Exception ex)
				{
					RecoverHolidayError(ex, holidayRow);
				}
			}
		}

		private void RecoverHolidayError(Exception e, XmlNode row)
		{
			XmlNode nameNode = row.SelectSingleNode("field[@name='name']");
			if (nameNode != null)
			{
				_form.AddMessToDbListView(String.Format("Error: Failed to import holiday '{0}'.", nameNode.InnerText));
			}
			else
			{
				XmlNode idholidayNode = row.SelectSingleNode("field[@name='idholiday']");
				if (idholidayNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import holiday with ID '{0}'.", idholidayNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import holiday."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			HolidayErrors++;
		}

		/// <summary>
		/// Each phonebook row becomes an entry saved through the tenant. The message names the
		/// entry by its phone number when that field exists.
		/// </summary>
		private void ImportPhoneBook(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing phonebook entries...");
			XmlNodeList phonebookRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='phonebook']/row");
			foreach (XmlNode phonebookRow in phonebookRows)
			{
				try
				{
					TCX.Configuration.PhoneBookEntry phoneBookEntry = defaultTenant.CreatePhoneBookEntry();
					FillObjectProperties(phoneBookEntry, phonebookRow);
					phoneBookEntry.Save();
				}
				catch (Exception ex)
				{
					RecoverPhoneBookError(ex, phonebookRow);
				}
			}
		}

		private void RecoverPhoneBookError(Exception e, XmlNode row)
		{
			XmlNode numberNode = row.SelectSingleNode("field[@name='phonenumber']");
			if (numberNode != null)
			{
				_form.AddMessToDbListView(String.Format("Error: Failed to import phone book entry with number '{0}'.", numberNode.InnerText));
			}
			else
			{
				_form.AddMessToDbListView(String.Format("Error: Failed to import phone book entry."));
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			PhonebookErrors++;
		}

		/// <summary>
		/// Each row needs four fields. The line is created on its gateway from the Gateways map,
		/// and its answer delay comes from the linked inboundrule row when one is named. The line
		/// goes into DNs by fkiddn and into ExternalLines by idexternalline. Its routing rules are
		/// added later by ImportExternalLineForwards.
		/// </summary>
		private void ImportExternalLines(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing external lines...");
			XmlNodeList externalLineRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='externalline']/row");
			foreach (XmlNode externalLineRow in externalLineRows)
			{
				try
				{
					XmlNode iddnNode = externalLineRow.SelectSingleNode("field[@name='fkiddn']");
					XmlNode idExternalLineNode = externalLineRow.SelectSingleNode("field[@name='idexternalline']");
					XmlNode idgatewayNode = externalLineRow.SelectSingleNode("field[@name='fkidgateway']");
					XmlNode inboundruleNode = externalLineRow.SelectSingleNode("field[@name='fkidinboundrule']");
					if (iddnNode != null && idgatewayNode != null && idExternalLineNode != null && inboundruleNode != null)
					{
						// An idgateway that is not in Gateways makes the indexer throw
						// KeyNotFoundException, so a line on a gateway that failed to import is
						// reported as a failed line.
						TCX.Configuration.Gateway gateway = Gateways[int.Parse(idgatewayNode.InnerText)];
						if (gateway != null)
						{
							TCX.Configuration.ExternalLine externalLine = defaultTenant.CreateExternalLine(gateway);
							FillObjectProperties(externalLine, externalLineRow);
							if (inboundruleNode.InnerText != "null")
							{
								XmlNode answerAfterNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='inboundrule']/row[field[@name='idinboundrule']/.='{0}']/field[@name='answerafter']",
																	inboundruleNode.InnerText));
								if (answerAfterNode != null)
								{
									externalLine.AnswerAfter = int.Parse(answerAfterNode.InnerText);
								}
							}
							externalLine.Save();
							DNs.Add(int.Parse(iddnNode.InnerText), externalLine);
							ExternalLines.Add(int.Parse(idExternalLineNode.InnerText), externalLine);
							// if gateway is not voip provider, then modif gateway type

							if (!(gateway is TCX.Configuration.VoipProvider) && gateway.Type == TCX.Configuration.GatewayType.GenericGSM)
							{
								TCX.Configuration.GatewayType t = TCX.Configuration.GatewayType.GenericGSM;
								switch (externalLine.SimultaneousCalls)
								{
									case 1:
										t = TCX.Configuration.GatewayType.ISDN;
										break;
									case 2:
										t = TCX.Configuration.GatewayType.ISDNBRI;
										break;
									case 23:
										t = TCX.Configuration.GatewayType.PCM32;
										break;
									case 30:
										t = TCX.Configuration.GatewayType.PCM30;
										break;
								}

								if (t != TCX.Configuration.GatewayType.GenericGSM)
								{
									gateway.Type = t;
									gateway.Save();
								}
							}

						}
					}
					else if (iddnNode == null)
					{
						throw new Exception("Missing field 'fkiddn' in table 'externalline'.");
					}
					else if (idExternalLineNode == null)
					{
						throw new Exception("Missing field 'idexternalline' in table 'externalline'.");
					}
					else if (idgatewayNode == null)
					{
						throw new Exception("Missing field 'fkidgateway' in table 'externalline'.");
					}
					else
					{
						throw new Exception("Missing field 'fkidinboundrule' in table 'externalline'.");
					}
				}
				catch (Exception ex)
				{
					RecoverExternalLineError(ex, externalLineRow);
				}
			}
		}

		/// <summary>
		/// Prefers the line number in the message, then the idexternalline field, then a generic
		/// text.
		/// </summary>
		private void RecoverExternalLineError(Exception e, XmlNode row)
		{
			XmlNode numberNode = row.SelectSingleNode("field[@name='linenumber']");
			if (numberNode != null)
			{
				_form.AddMessToDbListView(String.Format("Error: Failed to import external line with number '{0}'.", numberNode.InnerText));
			}
			else
			{
				XmlNode idExternalLineNode = row.SelectSingleNode("field[@name='idexternalline']");
				if (idExternalLineNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import external line with ID: {0}.", idExternalLineNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import external line."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			ExternalLineErrors++;
		}

		/// <summary>
		/// This runs after all DN imports, so inbound routing can point to queues, ring groups and
		/// IVRs. Each line gets one rule for office hours and one for out-of-office hours, both
		/// built from its inbound rule row, then two for each inboundruledid row of its gateway.
		/// </summary>
		private void ImportExternalLineForwards()
		{
			_form.AddMessToDbListView("Importing external line forwarding rules...");
			foreach (int idExternalLine in ExternalLines.Keys)
			{
				try
				{
					XmlNode fkidinboundruleNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='externalline']/row[field[@name='idexternalline']/.='{0}']/field[@name='fkidinboundrule']", idExternalLine));
					// A line whose inbound rule is the text null gets no routing rules and no
					// message; only a missing field is reported.
					if (fkidinboundruleNode != null && fkidinboundruleNode.InnerText != "null")
					{
						TCX.Configuration.ExternalLine externalLine = ExternalLines[idExternalLine];
						List<TCX.Configuration.ExternalLineRule> routingRules = new List<TCX.Configuration.ExternalLineRule>();
						List<string> DID = new List<string>();
						XmlNode inboundruleNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='inboundrule']/row[field[@name='idinboundrule']/.='{0}']", fkidinboundruleNode.InnerText));
						if (inboundruleNode != null)
						{
							ImportExternalLineForwards(externalLine, inboundruleNode, routingRules);
						}
						// DID rules belong to the gateway, not to the line, so every line on the
						// same gateway receives the same DID rules. This lookup relies on the
						// fkidgateway field that ImportExternalLines already required.
						XmlNode gatewayNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='externalline']/row[field[@name='idexternalline']/.='{0}']/field[@name='fkidgateway']", idExternalLine));
						ImportExternalLineDIDRules(externalLine, xmlDoc.SelectNodes(String.Format("doc/data/Db/table[@name='inboundruledid']/row[field[@name='fkidgateway']/.='{0}']", gatewayNode.InnerText)), routingRules, DID);

						// Nothing is saved when neither the inbound rule row nor any DID row
						// produced a rule.
						if (routingRules.Count > 0)
						{
							externalLine.RoutingRules = routingRules.ToArray();
							// DID masks are joined with commas in the order found, so masks 100
							// and 200 give 100,200, and no masks give an empty string.
							string allDIDsAsString = String.Empty;

							foreach (string didEntry in DID)
							{
								if (!String.IsNullOrEmpty(allDIDsAsString))
								{
									allDIDsAsString += ",";
								}

								allDIDsAsString += didEntry;
							}

							externalLine.DIDNumbers = allDIDsAsString;

							externalLine.Save();
						}
					}
					else if (fkidinboundruleNode == null)
					{
						XmlNode linenumberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='externalline']/row[field[@name='idexternalline']/.='{0}']/field[@name='linenumber']", idExternalLine));
						if (linenumberNode != null)
						{
							throw new Exception(String.Format("Missing field 'fkidoutboundrule' in table 'externalline' for external line '{0}'.", linenumberNode.InnerText));
						}
						else
						{
							throw new Exception(String.Format("Missing field 'fkidoutboundrule' in table 'externalline' for external line with ID: {0}", idExternalLine));
						}
					}
				}
				catch (Exception ex)
				{
					// The handler takes the line from the map, so the message names the line even
					// when the failure came from its XML.
					RecoverExternalLineForwardError(ex, ExternalLines[idExternalLine]);
				}
			}
		}

		private void RecoverExternalLineForwardError(Exception e, TCX.Configuration.ExternalLine line)
		{
			_form.AddMessToDbListView(String.Format("Error: Failed to import external line forwarding rules for external line '{0}'.", line.ExternalNumber));
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			ExternalLineForwardErrors++;
		}

		/// <summary>
		/// Turns the inboundrule row into two Always rules: first the office-hours rule from the
		/// routeto fields, then the out-of-office rule from the routetoooh fields. Either missing
		/// set throws, and the caller then saves no rules for the line.
		/// </summary>
		private void ImportExternalLineForwards(TCX.Configuration.ExternalLine line, XmlNode row, List<TCX.Configuration.ExternalLineRule> routingRules)
		{
			XmlNode inboundTypeNode = row.SelectSingleNode("field[@name='routetotype']");
			XmlNode inboundTypeFkiddn = row.SelectSingleNode("field[@name='fkiddnrouteto']");
			XmlNode inboundTypeData = row.SelectSingleNode("field[@name='routetoout']");

			if (inboundTypeNode != null && inboundTypeFkiddn != null && inboundTypeData != null)
			{
				TCX.Configuration.ExternalLineRule rule = line.CreateRoutingRule();
				ImportExternalLineForwardRule(rule, TCX.Configuration.RuleConditionType.Always, TCX.Configuration.RuleHoursType.Open,
									inboundTypeNode, inboundTypeFkiddn, inboundTypeData, null);
				routingRules.Add(rule);
			}
			else if (inboundTypeNode == null)
			{
				throw new Exception("Missing field 'routetotype' in table 'inboundrule'.");
			}
			else if (inboundTypeFkiddn == null)
			{
				throw new Exception("Missing field 'fkiddnrouteto' in table 'inboundrule'.");
			}
			else
			{
				throw new Exception("Missing field 'routetoout' in table 'inboundrule'.");
			}

			XmlNode ooHinboundTypeNode = row.SelectSingleNode("field[@name='routetooohtype']");
			XmlNode ooHinboundTypeFkiddn = row.SelectSingleNode("field[@name='fkiddnroutetoooh']");
			XmlNode ooHinboundTypeData = row.SelectSingleNode("field[@name='routetooohout']");
			if (ooHinboundTypeNode != null && ooHinboundTypeFkiddn != null && ooHinboundTypeData != null)
			{
				TCX.Configuration.ExternalLineRule rule = line.CreateRoutingRule();
				ImportExternalLineForwardRule(rule, TCX.Configuration.RuleConditionType.Always, TCX.Configuration.RuleHoursType.Closed,
									ooHinboundTypeNode, ooHinboundTypeFkiddn, ooHinboundTypeData, null);
				routingRules.Add(rule);
			}
			else if (ooHinboundTypeNode == null)
			{
				throw new Exception("Missing field 'routetooohtype' in table 'inboundrule'.");
			}
			else if (ooHinboundTypeFkiddn == null)
			{
				throw new Exception("Missing field 'fkiddnroutetoooh' in table 'inboundrule'.");
			}
			else
			{
				throw new Exception("Missing field 'routetooohout' in table 'inboundrule'.");
			}
		}

		/// <summary>
		/// Sets the conditions to all call types with the given hours and condition. It copies the
		/// DID mask into Data when one is given, and links the internal DN when fkiddn names a DN
		/// imported earlier. Route type 0 chooses the destination by the DN's kind, 1 sends to an
		/// extension's voicemail, and 3 to an outside number. Any other type, or 0 with no known
		/// DN, leaves None; for example, routetotype 0 with a queue DN gives Queue.
		/// </summary>
		private void ImportExternalLineForwardRule(TCX.Configuration.ExternalLineRule rule, TCX.Configuration.RuleConditionType condition,
										TCX.Configuration.RuleHoursType hourstype, XmlNode routetype, XmlNode fkiddn, XmlNode external, string data)
		{
			rule.Conditions.CallType = TCX.Configuration.PhoneSystem.Root.GetRuleCallTypeByType(TCX.Configuration.RuleCallTypeType.All);
			rule.Conditions.Hours = TCX.Configuration.PhoneSystem.Root.GetRuleHourTypeByType(hourstype);
			rule.Conditions.Condition = TCX.Configuration.PhoneSystem.Root.GetRuleConditionByType(condition);

			if (data != null)
			{
				rule.Data = data;
			}

			// An fkiddn that is neither empty nor null must be numeric, or int.Parse throws and
			// all of the line's rules fail.
			if (!String.IsNullOrEmpty(fkiddn.InnerText) && fkiddn.InnerText != "null" && DNs.ContainsKey(int.Parse(fkiddn.InnerText)))
			{
				rule.Forward.Internal = DNs[int.Parse(fkiddn.InnerText)];
			}

			if (!String.IsNullOrEmpty(external.InnerText) && external.InnerText != "null")
			{
				rule.Forward.External = external.InnerText;
			}

			// Reset before the type checks, so that an unmatched route type ends as None.
			rule.Forward.To = TCX.Configuration.DestinationType.None;

			if (routetype.InnerText == "0" && rule.Forward.Internal != null)
			{
				if (rule.Forward.Internal is TCX.Configuration.Extension)
				{
					rule.Forward.To = TCX.Configuration.DestinationType.Extension;
				}
				else if (rule.Forward.Internal is TCX.Configuration.RingGroup)
				{
					rule.Forward.To = TCX.Configuration.DestinationType.RingGroup;
				}
				else if (rule.Forward.Internal is TCX.Configuration.Queue)
				{
					rule.Forward.To = TCX.Configuration.DestinationType.Queue;
				}
				else if (rule.Forward.Internal is TCX.Configuration.IVR)
				{
					rule.Forward.To = TCX.Configuration.DestinationType.IVR;
				}
			}
			else if (routetype.InnerText == "1" && rule.Forward.Internal is TCX.Configuration.Extension)
			{
				rule.Forward.To = TCX.Configuration.DestinationType.VoiceMailOfExtension;
			}
			else if (routetype.InnerText == "3")
			{
				rule.Forward.To = TCX.Configuration.DestinationType.OutsideCalls;
			}
		}

		/// <summary>
		/// Each inboundruledid row gives an office-hours rule and an out-of-office rule, both with
		/// condition AlwaysForwardDid and the input mask as data. A mask of null gives rules
		/// without data and adds nothing to DID. Any other non-empty mask is added to DID once per
		/// row, although two rules use it. A missing field throws and stops all DID rules for the
		/// line.
		/// </summary>
		private void ImportExternalLineDIDRules(TCX.Configuration.ExternalLine line, XmlNodeList inboundrules,
								List<TCX.Configuration.ExternalLineRule> routingRules, List<string> DID)
		{
			foreach (XmlNode inboundruleDID in inboundrules)
			{
				XmlNode inputmaskNode = inboundruleDID.SelectSingleNode("field[@name='inputmask']");
				XmlNode routeToTypeNode = inboundruleDID.SelectSingleNode("field[@name='routetotype']");
				XmlNode fkiddnrouteto = inboundruleDID.SelectSingleNode("field[@name='fkiddnrouteto']");
				XmlNode routetooutNode = inboundruleDID.SelectSingleNode("field[@name='routetoout']");

				string inputmask = null;
				bool registered = false;

				if (inputmaskNode != null && inputmaskNode.InnerText != "null")
				{
					inputmask = inputmaskNode.InnerText != "null" ? inputmaskNode.InnerText : null;
				}
				else if (inputmaskNode == null)
				{
					throw new Exception("Missing field 'inputmask' in table 'inboundruledid'.");
				}

				if (routeToTypeNode != null && fkiddnrouteto != null && routetooutNode != null)
				{
					TCX.Configuration.ExternalLineRule rule = line.CreateRoutingRule();
					ImportExternalLineForwardRule(rule, TCX.Configuration.RuleConditionType.AlwaysForwardDid, TCX.Configuration.RuleHoursType.Open,
										routeToTypeNode, fkiddnrouteto, routetooutNode, inputmask);
					routingRules.Add(rule);
					if (!String.IsNullOrEmpty(inputmask))
					{
						DID.Add(inputmask);
						registered = true;
					}
				}
				else if (routeToTypeNode == null)
				{
					throw new Exception("Missing field 'routetotype' in table 'inboundruledid'.");
				}
				else if (fkiddnrouteto == null)
				{
					throw new Exception("Missing field 'fkiddnrouteto' in table 'inboundruledid'.");
				}
				else
				{
					throw new Exception("Missing field 'routetoout' in table 'inboundruledid'.");
				}

				XmlNode ooHroutetypeNode = inboundruleDID.SelectSingleNode("field[@name='routetooohtype']");
				XmlNode ooHfkiddnrouteto = inboundruleDID.SelectSingleNode("field[@name='fkiddnroutetoooh']");
				XmlNode ooHroutetooutNode = inboundruleDID.SelectSingleNode("field[@name='routetooohout']");
				if (ooHroutetypeNode != null && ooHfkiddnrouteto != null && ooHroutetooutNode != null)
				{
					TCX.Configuration.ExternalLineRule rule = line.CreateRoutingRule();
					ImportExternalLineForwardRule(rule, TCX.Configuration.RuleConditionType.AlwaysForwardDid, TCX.Configuration.RuleHoursType.Closed,
										ooHroutetypeNode, ooHfkiddnrouteto, ooHroutetooutNode, (inputmaskNode.InnerText != "null" ? inputmaskNode.InnerText : null));
					routingRules.Add(rule);
					// registered stops the mask from being added a second time when the
					// office-hours rule already added it.
					if (!registered && !String.IsNullOrEmpty(inputmask))
					{
						DID.Add(inputmask);
					}
				}
				else if (ooHroutetypeNode == null)
				{
					throw new Exception("Missing field 'routetooohtype' in table 'inboundruledid'.");
				}
				else if (ooHfkiddnrouteto == null)
				{
					throw new Exception("Missing field 'fkiddnroutetoooh' in table 'inboundruledid'.");
				}
				else
				{
					throw new Exception("Missing field 'routetooohout' in table 'inboundruledid'.");
				}
			}
		}

		/// <summary>
		/// Rows without idoutboundrule are skipped with no message. Each rule gets its DN ranges,
		/// its three routes and its external line links from other tables before a single Save. An
		/// exception from any of these helpers fails the whole rule.
		/// </summary>
		private void ImportOutboundRules(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing outbound rules...");
			XmlNodeList ruleRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='outboundrule']/row");
			foreach (XmlNode ruleRow in ruleRows)
			{
				try
				{
					XmlNode idoutboundruleNode = ruleRow.SelectSingleNode("field[@name='idoutboundrule']");
					if (idoutboundruleNode != null)
					{
						TCX.Configuration.OutboundRule rule = defaultTenant.CreateOutboundRule();
						FillObjectProperties(rule, ruleRow);
						AddOutboundRuleDNRanges(rule, int.Parse(idoutboundruleNode.InnerText));
						AddOutboundRuleRoutes(rule, ruleRow);
						AddOutboundRuleExternalLineLinks(rule, int.Parse(idoutboundruleNode.InnerText));

						// The backup priority is reversed and spread out: 0 becomes 10000, 1
						// becomes 9995 and 3 becomes 9985. A lower backup number therefore gives a
						// higher stored number, with a gap of five between neighbours.
						rule.Priority = 10000 - rule.Priority * 5;

						rule.Save();
					}
				}
				catch (Exception ex)
				{
					RecoverOutboundRuleError(ex, ruleRow);
				}
			}
		}

		private void RecoverOutboundRuleError(Exception e, XmlNode row)
		{
			XmlNode nameNode = row.SelectSingleNode("field[@name='name']");
			if (nameNode != null)
			{
				_form.AddMessToDbListView(String.Format("Error: Failed to import outbound rule with name '{0}'.", nameNode.InnerText));
			}
			else
			{
				XmlNode idoutboundruleNode = row.SelectSingleNode("field[@name='idoutboundrule']");
				if (idoutboundruleNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import outbound rule with ID: {0}.", idoutboundruleNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import outbound rule."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			OutboundRuleErrors++;
		}

		/// <summary>
		/// Copies every dnrange2rule row of the rule as a From and To pair of strings. The array
		/// replaces the ranges on the new rule, and zero rows give an empty array.
		/// </summary>
		private void AddOutboundRuleDNRanges(TCX.Configuration.OutboundRule r, int idoutboundrule)
		{
			List<TCX.Configuration.DNRange> ranges = new List<TCX.Configuration.DNRange>();
			XmlNodeList dns = xmlDoc.SelectNodes(String.Format("doc/data/Db/table[@name='dnrange2rule']/row[field[@name='fkidoutboundrule']/.='{0}']", idoutboundrule));
			foreach (XmlNode dn in dns)
			{
				XmlNode fromdnNode = dn.SelectSingleNode("field[@name='fromdn']");
				XmlNode todnNode = dn.SelectSingleNode("field[@name='todn']");
				if (fromdnNode != null && todnNode != null)
				{
					TCX.Configuration.DNRange range = r.CreateDNRange();
					range.From = fromdnNode.InnerText;
					range.To = todnNode.InnerText;
					ranges.Add(range);
				}
				else if (fromdnNode == null)
				{
					throw new Exception("Missing field 'fromdn' in table 'dnrange2rule'.");
				}
				else
				{
					throw new Exception("Missing field 'todn' in table 'dnrange2rule'.");
				}
			}
			r.DNRanges = ranges.ToArray();
		}

		/// <summary>
		/// Fills the three routes from the callon1, callon2 and callon3 field sets of the rule row:
		/// strip count, prepend text and gateway. The gateway fields are fkidgateway,
		/// fkidgatewaybackup and callon3_fkidgateway. A gateway id of null leaves that route
		/// without a gateway, and an id not in Gateways throws.
		/// </summary>
		private void AddOutboundRuleRoutes(TCX.Configuration.OutboundRule r, XmlNode row)
		{
			XmlNode stripDigits = row.SelectSingleNode("field[@name='callon1_strip']");
			XmlNode prependDigits = row.SelectSingleNode("field[@name='callon1_prepend']");
			XmlNode idGateway = row.SelectSingleNode("field[@name='fkidgateway']");

			if (stripDigits != null && prependDigits != null && idGateway != null)
			{
				// StripDigits must parse as a byte, so a value outside 0 to 255, or the text null,
				// throws and fails the rule.
				r.OutboundRoutes[0].StripDigits = byte.Parse(stripDigits.InnerText);
				r.OutboundRoutes[0].Prepend = prependDigits.InnerText;
				if (idGateway.InnerText != "null")
				{
					r.OutboundRoutes[0].Gateway = Gateways[int.Parse(idGateway.InnerText)];
				}
			}
			else if (stripDigits == null)
			{
				throw new Exception("Missing field 'callon1_strip' in table 'outboundrule'.");
			}
			else if (prependDigits == null)
			{
				throw new Exception("Missing field 'callon1_prepend' in table 'outboundrule'.");
			}
			else
			{
				throw new Exception("Missing field 'fkidgateway' in table 'outboundrule'.");
			}

			XmlNode stripDigitsBackup = row.SelectSingleNode("field[@name='callon2_strip']");
			XmlNode prependDigitsBackup = row.SelectSingleNode("field[@name='callon2_prepend']");
			XmlNode idGatewayBackup = row.SelectSingleNode("field[@name='fkidgatewaybackup']");

			if (stripDigitsBackup != null && prependDigitsBackup != null && idGatewayBackup != null)
			{
				r.OutboundRoutes[1].StripDigits = byte.Parse(stripDigitsBackup.InnerText);
				r.OutboundRoutes[1].Prepend = prependDigitsBackup.InnerText;
				if (idGatewayBackup.InnerText != "null")
				{
					r.OutboundRoutes[1].Gateway = Gateways[int.Parse(idGatewayBackup.InnerText)];
				}
			}
			else if (stripDigitsBackup == null)
			{
				throw new Exception("Missing field 'callon2_strip' in table 'outboundrule'.");
			}
			else if (prependDigitsBackup == null)
			{
				throw new Exception("Missing field 'callon2_prepend' in table 'outboundrule'.");
			}
			else
			{
				throw new Exception("Missing field 'fkidgatewaybackup' in table 'outboundrule'.");
			}

			XmlNode stripDigitsLastCall = row.SelectSingleNode("field[@name='callon3_strip']");
			XmlNode prependDigitsLastCall = row.SelectSingleNode("field[@name='callon3_prepend']");
			XmlNode idGatewayLastCall = row.SelectSingleNode("field[@name='callon3_fkidgateway']");
			if (stripDigitsLastCall != null && prependDigitsLastCall != null && idGatewayLastCall != null)
			{
				r.OutboundRoutes[2].StripDigits = byte.Parse(stripDigitsLastCall.InnerText);
				r.OutboundRoutes[2].Prepend = prependDigitsLastCall.InnerText;
				if (idGatewayLastCall.InnerText != "null")
				{
					r.OutboundRoutes[2].Gateway = Gateways[int.Parse(idGatewayLastCall.InnerText)];
				}
			}
			else if (stripDigitsLastCall == null)
			{
				throw new Exception("Missing field 'callon3_strip' in table 'outboundrule'.");
			}
			else if (prependDigitsLastCall == null)
			{
				throw new Exception("Missing field 'callon3_prepend' in table 'outboundrule'.");
			}
			else
			{
				throw new Exception("Missing field 'callon3_fkidgateway' in table 'outboundrule'.");
			}
		}

		/// <summary>
		/// Links the rule to the lines listed in rule2line, ordered by _Member's own ordering,
		/// built from line id and priority. Ids of lines that failed or were never imported are
		/// skipped with a warning instead of failing the rule.
		/// </summary>
		private void AddOutboundRuleExternalLineLinks(TCX.Configuration.OutboundRule r, int idoutboundrule)
		{
			XmlNodeList rows = xmlDoc.SelectNodes(String.Format("doc/data/Db/table[@name='rule2line']/row[field[@name='fkidoutboundrule']/.='{0}']", idoutboundrule));
			List<_Member> externalLineIDs = new List<_Member>();
			foreach (XmlNode row in rows)
			{
				XmlNode fkidexternallineNode = row.SelectSingleNode("field[@name='fkidexternalline']");
				XmlNode priorityNode = row.SelectSingleNode("field[@name='priority']");
				if (fkidexternallineNode != null && priorityNode != null)
				{
					externalLineIDs.Add(new _Member(int.Parse(fkidexternallineNode.InnerText), int.Parse(priorityNode.InnerText)));
				}
				else if (fkidexternallineNode == null)
				{
					throw new Exception("Missing field 'fkidexternalline' in table 'rule2line'.");
				}
				else
				{
					throw new Exception("Missing field 'priority' in table 'rule2line'.");
				}
			}
			externalLineIDs.Sort();

			List<TCX.Configuration.ExternalLine> lines = new List<TCX.Configuration.ExternalLine>();

			foreach (_Member d in externalLineIDs)
			{
				if (ExternalLines.ContainsKey(d.iddn))
				{
					lines.Add(ExternalLines[d.iddn]);
				}
				else
				{
					this._form.AddMessToDbListView(String.Format("Warning: External line rule (rule2line) points to inexistent external line with ID {0}. Outbound rule link has been omitted.", d.iddn));
				}
			}
			r.ExternalLines = lines.ToArray();
		}

		/// <summary>
		/// The extension number comes from the dn table row that fkiddn names, and it is passed to
		/// CreateExtension before the mapped fields are copied. A phone device is built from the
		/// provisioning fields but is attached only when it has a template file name. After saving,
		/// the extension is registered in DNs and Extensions, and WriteExtAdditData prepares its
		/// forwarding profiles.
		/// </summary>
		private void ImportExtensions(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing extensions...");
			XmlNodeList extensionRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='extension']/row");
			foreach (XmlNode extensionRow in extensionRows)
			{
				try
				{
					XmlNode idextensionNodes = extensionRow.SelectSingleNode("field[@name='idextension']");
					XmlNode iddnNode = extensionRow.SelectSingleNode("field[@name='fkiddn']");

					if (idextensionNodes != null && iddnNode != null)
					{
						XmlNode numberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='dn']/row[field[@name='iddn']/.='{0}']/field[@name='value']", iddnNode.InnerText));
						if (numberNode != null)
						{
							TCX.Configuration.Extension extension = defaultTenant.CreateExtension(numberNode.InnerText);
							FillObjectProperties(extension, extensionRow);

							TCX.Configuration.PhoneDevice phoneDevice = extension.CreatePhoneDevice();

							XmlNode macaddressNode = extensionRow.SelectSingleNode("field[@name='macaddress']");
							// Each optional device field is copied only when it is present, not
							// empty, and not the text null.
							if (macaddressNode != null && !string.IsNullOrEmpty(macaddressNode.InnerText) && macaddressNode.InnerText != "null")
							{
								phoneDevice.MAC = macaddressNode.InnerText;
							}

							XmlNode templateUsedNode = extensionRow.SelectSingleNode("field[@name='templateused']");
							if (templateUsedNode != null && !string.IsNullOrEmpty(templateUsedNode.InnerText) && templateUsedNode.InnerText != "null")
							{
								phoneDevice.TemplateFilename = templateUsedNode.InnerText;
							}

							XmlNode filename1Node = extensionRow.SelectSingleNode("field[@name='filename1']");
							if (filename1Node != null && !string.IsNullOrEmpty(filename1Node.InnerText) && filename1Node.InnerText != "null")
							{
								phoneDevice.ProvisioningFilename = filename1Node.InnerText;
							}

							XmlNode filename2Node = extensionRow.SelectSingleNode("field[@name='filename2']");
							if (filename2Node != null && !string.IsNullOrEmpty(filename2Node.InnerText) && filename2Node.InnerText != "null")
							{
								phoneDevice.ProvisioningFilename2 = filename2Node.InnerText;
							}

							XmlNode interfaceNode = extensionRow.SelectSingleNode("field[@name='interface']");
							if (interfaceNode != null && !string.IsNullOrEmpty(interfaceNode.InnerText) && interfaceNode.InnerText != "null")
							{
								// Only the first four hex pairs count, so 0A00000F becomes
								// 10.0.0.15. Text the pattern cannot match leaves Interface unset
								// without an error.
								Match match = HexInterface.Match(interfaceNode.InnerText);
								if (match.Success)
								{
									int a = int.Parse(match.Groups[1].Value, NumberStyles.HexNumber);
									int b = int.Parse(match.Groups[2].Value, NumberStyles.HexNumber);
									int c = int.Parse(match.Groups[3].Value, NumberStyles.HexNumber);
									int d = int.Parse(match.Groups[4].Value, NumberStyles.HexNumber);

									phoneDevice.Interface = String.Format("{0}.{1}.{2}.{3}", a, b, c, d);
								}
							}

							// A device without a template is built but not attached, so such an
							// extension gets no phone device from this method.
							if (!String.IsNullOrEmpty(phoneDevice.TemplateFilename))
							{
								extension.PhoneDevices = new TCX.Configuration.PhoneDevice[] { phoneDevice };
							}
							// An empty SIP id defaults to the extension number, so extension 101
							// gets SIPID 101.
							if (extension.SIPID == String.Empty)
							{
								extension.SIPID = extension.Number;
							}
							extension.Save();

							Utilities.CheckAndUpdateProvIp(extension);

							// The extension is registered only after Save succeeds. A failure
							// above leaves it out of both maps, so later forward and member steps
							// skip it or warn about it.
							DNs.Add(int.Parse(iddnNode.InnerText), extension);
							Extensions.Add(int.Parse(idextensionNodes.InnerText), extension);
							WriteExtAdditData(extension);
						}
						else
						{
							throw new Exception("Missing field 'iddn' in table 'dn'.");
						}
					}
					else if (idextensionNodes == null)
					{
						throw new Exception("Missing field 'idextension' in table 'extension'.");
					}
					else
					{
						throw new Exception("Missing field 'fkiddn' in table 'extension'.");
					}
				}
				catch (Exception ex)
				{
					RecoverExtensionError(ex, extensionRow);
				}
			}
		}

		/// <summary>
		/// An extension with no forwarding rules gets default profiles from Utilities, and failures
		/// there go only to the log, not to the import counters. Otherwise its rules are converted
		/// by Utilities.ConvertFwRules. A failure in that call propagates to the catch in
		/// ImportExtensions and is reported as an extension error, although the extension was
		/// already saved.
		/// </summary>
		private void WriteExtAdditData(TCX.Configuration.Extension ext)
		{
			if (ext.ForwardingRules.Length == 0)
			{
				try
				{
					Utilities.CreateDefProfiles(ext);
				}
				catch (Exception ex)
				{
					Log.Error(String.Format("An error while writing the default profiles for extension: {0}", ext.Number));
					Log.Exception(ex);
				}
			}
			else
			{
				Utilities.ConvertFwRules(ext, false);
			}
		}

		/// <summary>
		/// Prefers the extension number from the dn table, then the idextension field, then a
		/// generic text.
		/// </summary>
		private void RecoverExtensionError(Exception e, XmlNode row)
		{
			XmlNode iddnNode = row.SelectSingleNode("field[@name='fkiddn']");
			if (iddnNode != null)
			{
				XmlNode numberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='dn']/row[field[@name='iddn']/.='{0}']/field[@name='value']", iddnNode.InnerText));
				if (numberNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import extension '{0}'.", numberNode.InnerText));
				}
				else
				{
					XmlNode idextensionNode = row.SelectSingleNode("field[@name='idextension']");
					if (idextensionNode != null)
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import extension with ID: {0}", idextensionNode.InnerText));
					}
					else
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import extension."));
					}
				}
			}
			else
			{
				XmlNode idextensionNode = row.SelectSingleNode("field[@name='idextension']");
				if (idextensionNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import extension with ID: {0}", idextensionNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import extension."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			ExtensionErrors++;
		}

		/// <summary>
		/// Fax, park, special menu and conference place imports follow one pattern. fkiddn must be
		/// numeric, the object is created through the tenant, filled from the mappings and saved,
		/// then registered only in DNs, so forwards and members can point to it.
		/// </summary>
		private void ImportFaxExtensions(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing fax extensions...");
			XmlNodeList faxExtensionRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='faxextension']/row");
			foreach (XmlNode faxExtensionRow in faxExtensionRows)
			{
				try
				{
					XmlNode iddnNode = faxExtensionRow.SelectSingleNode("field[@name='fkiddn']");
					if (iddnNode != null)
					{
						int iddn = int.Parse(iddnNode.InnerText);
						TCX.Configuration.FaxExtension newFaxExtension = defaultTenant.CreateFaxExtension();
						FillObjectProperties(newFaxExtension, faxExtensionRow);
						newFaxExtension.Save();
						DNs.Add(iddn, newFaxExtension);
					}
					else
					{
						throw new Exception("Missing field 'fkiddn' in table 'faxextension'.");
					}
				}
				catch (Exception ex)
				{
					RecoverFaxExtensionError(ex, faxExtensionRow);
				}
			}
		}

		/// <summary>
		/// Prefers the number from the dn table, then the idfaxextension field, then a generic
		/// text.
		/// </summary>
		private void RecoverFaxExtensionError(Exception e, XmlNode row)
		{
			XmlNode iddnNode = row.SelectSingleNode("field[@name='fkiddn']");
			if (iddnNode != null)
			{
				XmlNode numberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='dn']/row[field[@name='iddn']/.='{0}']/field[@name='value']",
								iddnNode.InnerText));
				if (numberNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import fax extension '{0}'.", numberNode.InnerText));
				}
				else
				{
					XmlNode idfaxextensionNode = row.SelectSingleNode("field[@name='idfaxextension']");
					if (idfaxextensionNode != null)
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import fax extension with ID: {0}", idfaxextensionNode.InnerText));
					}
					else
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import fax extension."));
					}
				}
			}
			else
			{
				XmlNode idfaxextensionNode = row.SelectSingleNode("field[@name='idfaxextension']");
				if (idfaxextensionNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import fax extension with ID: {0}", idfaxextensionNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import fax extension."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			FaxExtensionErrors++;
		}

		/// <summary>
		/// Park extensions come from the backup here. ApplyParkExtPatch later adds the PARK and
		/// UNPARK numbers when none of these match them.
		/// </summary>
		private void ImportParkExtensions(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing park extensions...");
			XmlNodeList parkExtensionRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='parkextension']/row");
			foreach (XmlNode parkExtensionRow in parkExtensionRows)
			{
				try
				{
					XmlNode iddnNode = parkExtensionRow.SelectSingleNode("field[@name='fkiddn']");
					if (iddnNode != null)
					{
						int iddn = int.Parse(iddnNode.InnerText);
						TCX.Configuration.ParkExtension newParkExtension = defaultTenant.CreateParkExtension();
						FillObjectProperties(newParkExtension, parkExtensionRow);
						newParkExtension.Save();
						DNs.Add(iddn, newParkExtension);
					}
					else
					{
						throw new Exception("Missing field 'fkiddn' in table 'parkextension'.");
					}
				}
				catch (Exception ex)
				{
					RecoverParkExtensionError(ex, parkExtensionRow);
				}
			}
		}

		private void RecoverParkExtensionError(Exception e, XmlNode row)
		{
			XmlNode iddnNode = row.SelectSingleNode("field[@name='fkiddn']");
			if (iddnNode != null)
			{
				XmlNode numberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='dn']/row[field[@name='iddn']/.='{0}']/field[@name='value']",
								iddnNode.InnerText));
				if (numberNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import park extension '{0}'.", numberNode.InnerText));
				}
				else
				{
					XmlNode idparkextensionNode = row.SelectSingleNode("field[@name='idparkextension']");
					if (idparkextensionNode != null)
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import park extension with ID: {0}", idparkextensionNode.InnerText));
					}
					else
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import park extension."));
					}
				}
			}
			else
			{
				XmlNode idparkextensionNode = row.SelectSingleNode("field[@name='idparkextension']");
				if (idparkextensionNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import park extension with ID: {0}", idparkextensionNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import park extension."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			ParkExtensionErrors++;
		}

		/// <summary>
		/// Same pattern as the fax import; the saved menu is known to later steps only through DNs.
		/// </summary>
		private void ImportSpecialMenu(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing special menu...");
			XmlNodeList specialExtensionRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='specialmenu']/row");
			foreach (XmlNode specialExtensionRow in specialExtensionRows)
			{
				try
				{
					XmlNode iddnNode = specialExtensionRow.SelectSingleNode("field[@name='fkiddn']");
					if (iddnNode != null)
					{
						int iddn = int.Parse(iddnNode.InnerText);
						TCX.Configuration.SpecialMenu newSpecExtension = defaultTenant.CreateSpecialMenu();
						FillObjectProperties(newSpecExtension, specialExtensionRow);
						newSpecExtension.Save();
						DNs.Add(iddn, newSpecExtension);
					}
					else
					{
						throw new Exception("Missing field 'fkiddn' in table 'specialmenu'.");
					}
				}
				catch (Exception ex)
				{
					RecoverSpecialMenuError(ex, specialExtensionRow);
				}
			}
		}

		private void RecoverSpecialMenuError(Exception e, XmlNode row)
		{
			XmlNode iddnNode = row.SelectSingleNode("field[@name='fkiddn']");
			if (iddnNode != null)
			{
				XmlNode numberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='dn']/row[field[@name='iddn']/.='{0}']/field[@name='value']", iddnNode.InnerText));
				if (numberNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import special menu '{0}'.", numberNode.InnerText));
				}
				else
				{
					XmlNode idspecialmenuNode = row.SelectSingleNode("field[@name='idspecialmenu']");
					if (idspecialmenuNode != null)
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import special menu with ID: {0}", idspecialmenuNode.InnerText));
					}
					else
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import special menu."));
					}
				}
			}
			else
			{
				XmlNode idspecialmenuNode = row.SelectSingleNode("field[@name='idspecialmenu']");
				if (idspecialmenuNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import special menu with ID: {0}", idspecialmenuNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import special menu."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			SpecialMenuErrors++;
		}

		/// <summary>
		/// Same pattern as the fax import; the saved extension is known to later steps only through
		/// DNs.
		/// </summary>
		private void ImportConferencePlaceExtensions(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing conference place extensions...");
			XmlNodeList conferencePlaceExtensionRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='conferenceplaceextension']/row");
			foreach (XmlNode conferenceplaceExtensionRow in conferencePlaceExtensionRows)
			{
				try
				{
					XmlNode iddnNode = conferenceplaceExtensionRow.SelectSingleNode("field[@name='fkiddn']");
					if (iddnNode != null)
					{
						int iddn = int.Parse(iddnNode.InnerText);
						TCX.Configuration.ConferencePlaceExtension newConfPlExtension = defaultTenant.CreateConferencePlaceExtension();
						FillObjectProperties(newConfPlExtension, conferenceplaceExtensionRow);

						newConfPlExtension.Save();
						DNs.Add(iddn, newConfPlExtension);
					}
					else
					{
						throw new Exception("Missing field 'fkiddn' in table 'conferenceplaceextension'.");
					}
				}
				catch (Exception ex)
				{
					RecoverConferencePlaceExtensionError(ex, conferenceplaceExtensionRow);
				}
			}
		}

		private void RecoverConferencePlaceExtensionError(Exception e, XmlNode row)
		{
			XmlNode iddnNode = row.SelectSingleNode("field[@name='fkiddn']");
			if (iddnNode != null)
			{
				XmlNode numberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='dn']/row[field[@name='iddn']/.='{0}']/field[@name='value']", iddnNode.InnerText));
				if (numberNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import conference place extension '{0}'.", numberNode.InnerText));
				}
				else
				{
					XmlNode idspecialmenuNode = row.SelectSingleNode("field[@name='idspecialmenu']");
					if (idspecialmenuNode != null)
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import conference place extension with ID: {0}", idspecialmenuNode.InnerText));
					}
					else
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import conference place extension."));
					}
				}
			}
			else
			{
				XmlNode idspecialmenuNode = row.SelectSingleNode("field[@name='idspecialmenu']");
				if (idspecialmenuNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import conference place extension with ID: {0}", idspecialmenuNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import conference place extension."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			ConferencePlaceExtensionErrors++;
		}

		/// <summary>
		/// Queues are saved twice: here with only the file names of the intro and hold files, and
		/// again in ImportQueuesForwardNoAnswer after those names are combined with the prompts
		/// folder. Each queue is registered both by idqueue and by fkiddn.
		/// </summary>
		private void ImportQueue(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing queues...");
			XmlNodeList queueRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='queue']/row");
			foreach (XmlNode queueRow in queueRows)
			{
				try
				{
					XmlNode idqueueNode = queueRow.SelectSingleNode("field[@name='idqueue']");
					XmlNode fkiddnNode = queueRow.SelectSingleNode("field[@name='fkiddn']");
					if (idqueueNode != null && fkiddnNode != null)
					{
						int iddn = int.Parse(fkiddnNode.InnerText);
						TCX.Configuration.Queue queue = defaultTenant.CreateQueue();
						FillObjectProperties(queue, queueRow);
						// For example, C:\Prompts\intro.wav becomes intro.wav.
						queue.IntroFile = Path.GetFileName(queue.IntroFile);
						queue.OnHoldFile = Path.GetFileName(queue.OnHoldFile);
						queue.Save();
						Queues.Add(int.Parse(idqueueNode.InnerText), queue);
						DNs.Add(iddn, queue);
					}
					else if (idqueueNode == null)
					{
						throw new Exception("Missing field 'idqueue' in table 'queue'.");
					}
					else
					{
						throw new Exception("Missing field 'fkiddn' in table 'queue'.");
					}
				}
				catch (Exception ex)
				{
					RecoverQueueError(ex, queueRow);
				}
			}
		}

		private void RecoverQueueError(Exception e, XmlNode row)
		{
			XmlNode iddnNode = row.SelectSingleNode("field[@name='fkiddn']");
			if (iddnNode != null)
			{
				XmlNode numberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='dn']/row[field[@name='iddn']/.='{0}']/field[@name='value']", iddnNode.InnerText));
				if (numberNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import queue with extension number '{0}'.", numberNode.InnerText));
				}
				else
				{
					XmlNode idqueueNode = row.SelectSingleNode("field[@name='idqueue']");
					if (idqueueNode != null)
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import queue with ID: {0}", idqueueNode.InnerText));
					}
					else
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import queue."));
					}
				}
			}
			else
			{
				XmlNode idqueueNode = row.SelectSingleNode("field[@name='idqueue']");
				if (idqueueNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import queue with ID: {0}", idqueueNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import queue."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			QueueErrors++;
		}

		/// <summary>
		/// Second pass over the imported queues. It sets the no-answer destination from the queue
		/// row and prefixes the prompt file names with appDataPath\Data\Ivr\Prompts, so intro.wav
		/// becomes appDataPath\Data\Ivr\Prompts\intro.wav. It needs every DN imported, which is why
		/// it runs after ImportIVR.
		/// </summary>
		private void ImportQueuesForwardNoAnswer()
		{
			_form.AddMessToDbListView("Importing queues no answer rules...");
			foreach (int idqueue in Queues.Keys)
			{
				try
				{
					XmlNode row = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='queue']/row[field[@name='idqueue']/.='{0}']", idqueue));
					if (row != null)
					{
						TCX.Configuration.Queue queue = Queues[idqueue];
						ImportForwardNoAnswer(queue.ForwardNoAnswer, row, "queue");
						if (queue.IntroFile != null && queue.IntroFile.Trim() != String.Empty)
						{
							queue.IntroFile = Path.Combine(Path.Combine(_appDataPath, @"Data\Ivr\Prompts"), queue.IntroFile);
						}
						if (queue.OnHoldFile != null && queue.OnHoldFile != String.Empty)
						{
							queue.OnHoldFile = Path.Combine(Path.Combine(_appDataPath, @"Data\Ivr\Prompts"), queue.OnHoldFile);
						}
						queue.Save();
					}
					else
					{
						throw new Exception(String.Format("Missing record with 'idqueue'={0} in table 'queue'.", idqueue));
					}
				}
				catch (Exception ex)
				{
					RecoverQueueForwardNoAnswerError(ex, Queues[idqueue]);
				}
			}
		}

		private void RecoverQueueForwardNoAnswerError(Exception e, TCX.Configuration.Queue q)
		{
			_form.AddMessToDbListView(String.Format("Error: Failed to import queue no-answer forwarding rule for queue with extension number '{0}'.", q.Number));
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			QueueForwardNoAnswerErrors++;
		}

		/// <summary>
		/// A failure in one queue's membership is reported, and the remaining queues are still
		/// processed.
		/// </summary>
		private void ImportQueueMembers()
		{
			_form.AddMessToDbListView("Importing queue memberships...");
			foreach (int idqueue in Queues.Keys)
			{
				try
				{
					ImportQueueMembers(Queues[idqueue], idqueue);
				}
				catch (Exception ex)
				{
					RecoverQueueMemberError(ex, Queues[idqueue]);
				}
			}
		}

		private void RecoverQueueMemberError(Exception e, TCX.Configuration.Queue q)
		{
			_form.AddMessToDbListView(String.Format("Error: Failed to import queue member for queue with extension number '{0}'.", q.Number));
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			QueueMemberErrors++;
		}

		/// <summary>
		/// Sorts the queue2dn rows by _Member's own ordering, built from dn id and priority, and
		/// maps each row to an imported DN. A missing field or a non-numeric value throws, and then
		/// no member is set. An unknown DN is warned about and skipped. The member list is replaced
		/// only when at least one member was found.
		/// </summary>
		private void ImportQueueMembers(TCX.Configuration.Queue q, int idqueue)
		{
			List<_Member> members = new List<_Member>();
			XmlNodeList memberRows = xmlDoc.SelectNodes(String.Format("doc/data/Db/table[@name='queue2dn']/row[field[@name='fkidqueue']/.='{0}']", idqueue));
			foreach (XmlNode memberRow in memberRows)
			{
				XmlNode fkiddn = memberRow.SelectSingleNode("field[@name='fkiddn']");
				XmlNode priority = memberRow.SelectSingleNode("field[@name='priority']");

				if (fkiddn != null && priority != null)
				{
					members.Add(new _Member(int.Parse(fkiddn.InnerText), int.Parse(priority.InnerText)));
				}
				else if (fkiddn == null)
				{
					throw new Exception("Missing field 'xmlfkiddn' in table 'queue2dn'.");
				}
				else
				{
					throw new Exception("Missing field 'priority' in table 'queue2dn'.");
				}
			}

			members.Sort();

			List<TCX.Configuration.DN> membs = new List<TCX.Configuration.DN>();

			foreach (_Member d in members)
			{
				if (DNs.ContainsKey(d.iddn))
				{
					membs.Add(DNs[d.iddn]);
				}
				else
				{
					this._form.AddMessToDbListView(String.Format("Warning: Queue membership points to inexistent member. Queue member with ID {0} has been ignored.", d.iddn));
				}
			}

			if (membs.Count > 0)
			{
				q.Members = membs.ToArray();
				q.Save();
			}
		}

		private void ImportRingGroup(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing ring groups...");
			XmlNodeList ringgroupRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='ringgroup']/row");
			foreach (XmlNode ringGroupRow in ringgroupRows)
			{
				try
				{
					XmlNode idringgroupNode = ringGroupRow.SelectSingleNode("field[@name='idringgroup']");
					XmlNode fkiddnNode = ringGroupRow.SelectSingleNode("field[@name='fkiddn']");
					if (idringgroupNode != null && fkiddnNode != null)
					{
						int iddn = int.Parse(fkiddnNode.InnerText);
						TCX.Configuration.RingGroup ringGroup = defaultTenant.CreateRingGroup();
						FillObjectProperties(ringGroup, ringGroupRow);
						ringGroup.Save();
						RingGroups.Add(int.Parse(idringgroupNode.InnerText), ringGroup);
						DNs.Add(iddn, ringGroup);
					}
					else if (idringgroupNode == null)
					{
						throw new Exception("Missing field 'idringgroup' in table 'ringgroup'.");
					}
					else
					{
						throw new Exception("Missing field 'fkiddn' in table 'ringgroup'.");
					}
				}
				catch (Exception ex)
				{

					RecoverRingGroupError(ex, ringGroupRow);
				}
			}
		}

		private void RecoverRingGroupError(Exception e, XmlNode row)
		{
			XmlNode fkiddnNode = row.SelectSingleNode("field[@name='fkiddn']");
			if (fkiddnNode != null)
			{
				XmlNode numberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='dn']/row[field[@name='iddn']/.='{0}']/field[@name='value']", fkiddnNode.InnerText));
				if (numberNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import ring group with extension number '{0}'.", numberNode.InnerText));
				}
				else
				{
					XmlNode idringgroupNode = row.SelectSingleNode("field[@name='idringgroup']");
					if (idringgroupNode != null)
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import ring group with ID: {0}", idringgroupNode.InnerText));
					}
					else
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import ring group."));
					}
				}
			}
			else
			{
				XmlNode idringgroupNode = row.SelectSingleNode("field[@name='idringgroup']");
				if (idringgroupNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import ring group with ID: {0}", idringgroupNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import ring group."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			RingGroupErrors++;
		}

		/// <summary>
		/// Resolves each imported ring group's no-answer destination from its ringgroup row. A
		/// group whose row is not found is left unchanged with no message.
		/// </summary>
		private void ImportRingGroupsForwardNoAnswer()
		{
			_form.AddMessToDbListView("Importing ring groups no answer rules...");
			foreach (int idringGroup in RingGroups.Keys)
			{
				try
				{
					XmlNode row = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='ringgroup']/row[field[@name='idringgroup']/.='{0}']", idringGroup));
					if (row != null)
					{
						TCX.Configuration.RingGroup ringGroup = RingGroups[idringGroup];
						ImportForwardNoAnswer(ringGroup.ForwardNoAnswer, row, "ringgroup");
						ringGroup.Save();
					}
				}
				catch (Exception ex)
				{
					RecoverRingGroupForwardNoAnswerError(ex, RingGroups[idringGroup]);
				}
			}
		}

		private void RecoverRingGroupForwardNoAnswerError(Exception e, TCX.Configuration.RingGroup g)
		{
			_form.AddMessToDbListView(String.Format("Error: Failed to import ring group no-answer forwarding rule for ring group with extension number '{0}'.", g.Number));
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			RingGroupForwardNoAnswerErrors++;
		}

		/// <summary>
		/// Shared by queues and ring groups; tablename is used only in the error text. Type 0 or 4
		/// with a known DN routes by the DN's kind, 1 goes to an extension's voicemail, and 3 to
		/// the outside number. Unlike ImportExternalLineForwardRule, To is not reset first, so a
		/// type that matches no case keeps whatever value the destination already held.
		/// </summary>
		private void ImportForwardNoAnswer(TCX.Configuration.Destination dest, XmlNode row, string tablename)
		{

			XmlNode noansTypeNode = row.SelectSingleNode("field[@name='noanswertype']");
			XmlNode noAnsFkiddnNode = row.SelectSingleNode("field[@name='fknoanswerdn']");
			XmlNode noAnsToOutNode = row.SelectSingleNode("field[@name='noanswertoout']");

			if (noansTypeNode != null && noAnsFkiddnNode != null && noAnsToOutNode != null)
			{
				if (!String.IsNullOrEmpty(noAnsFkiddnNode.InnerText) && noAnsFkiddnNode.InnerText != "null" && DNs.ContainsKey(int.Parse(noAnsFkiddnNode.InnerText)))
				{
					dest.Internal = DNs[int.Parse(noAnsFkiddnNode.InnerText)];
				}

				if (!String.IsNullOrEmpty(noAnsToOutNode.InnerText) && noAnsToOutNode.InnerText != "null")
				{
					dest.External = noAnsToOutNode.InnerText;
				}

				if ((noansTypeNode.InnerText == "0" || noansTypeNode.InnerText == "4") && dest.Internal != null)
				{
					if (dest.Internal is TCX.Configuration.Extension)
					{
						dest.To = TCX.Configuration.DestinationType.Extension;
					}
					else if (dest.Internal is TCX.Configuration.IVR)
					{
						dest.To = TCX.Configuration.DestinationType.IVR;
					}
					else if (dest.Internal is TCX.Configuration.RingGroup)
					{
						dest.To = TCX.Configuration.DestinationType.RingGroup;
					}
					else if (dest.Internal is TCX.Configuration.Queue)
					{
						dest.To = TCX.Configuration.DestinationType.Queue;
					}
				}
				else if (noansTypeNode.InnerText == "1" && dest.Internal is TCX.Configuration.Extension)
				{
					dest.To = TCX.Configuration.DestinationType.VoiceMailOfExtension;
				}
				else if (noansTypeNode.InnerText == "3")
				{
					dest.To = TCX.Configuration.DestinationType.OutsideCalls;
				}
			}
			else if (noansTypeNode == null)
			{
				throw new Exception(String.Format("Missing field 'noanswertype' in table '{0}'.", tablename));
			}
			else if (noAnsFkiddnNode == null)
			{
				throw new Exception(String.Format("Missing field 'fknoanswerdn' in table '{0}'.", tablename));
			}
			else
			{
				throw new Exception(String.Format("Missing field 'noanswertoout' in table '{0}'.", tablename));
			}
		}

		private void ImportRingGroupMembers()
		{
			_form.AddMessToDbListView("Importing ring group memberships...");
			foreach (int idringGroup in RingGroups.Keys)
			{
				try
				{
					ImportRingGroupMembers(RingGroups[idringGroup], idringGroup);
				}
				catch (Exception ex)
				{
					RecoverRingGroupMemberError(ex, RingGroups[idringGroup]);
				}
			}
		}

		private void RecoverRingGroupMemberError(Exception e, TCX.Configuration.RingGroup g)
		{
			_form.AddMessToDbListView(String.Format("Error: Failed to import queue member for ring group with extension number '{0}'.", g.Number));
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			RingGroupMemberErrors++;
		}

		/// <summary>
		/// Uses the same ordering as queue members, but rows with missing fields and members whose
		/// DN was not imported are skipped without any message.
		/// </summary>
		private void ImportRingGroupMembers(TCX.Configuration.RingGroup ringGroup, int idringGroup)
		{
			List<_Member> members = new List<_Member>();
			XmlNodeList memberRows = xmlDoc.SelectNodes(String.Format("doc/data/Db/table[@name='ringgroup2dn']/row[field[@name='fkidringgroup']/.='{0}']", idringGroup));
			foreach (XmlNode memberRow in memberRows)
			{
				XmlNode fkiddn = memberRow.SelectSingleNode("field[@name='fkiddn']");
				XmlNode priority = memberRow.SelectSingleNode("field[@name='priority']");

				if (fkiddn != null && priority != null)
				{
					members.Add(new _Member(int.Parse(fkiddn.InnerText), int.Parse(priority.InnerText)));
				}
			}
			members.Sort();

			List<TCX.Configuration.DN> membs = new List<TCX.Configuration.DN>();

			foreach (_Member d in members)
			{
				if (DNs.ContainsKey(d.iddn))
				{
					membs.Add(DNs[d.iddn]);
				}
			}

			if (membs.Count > 0)
			{
				ringGroup.Members = membs.ToArray();
				ringGroup.Save();
			}
		}

		/// <summary>
		/// Fills the IVR from its row, then finds its root menu item: the ivrmenuitem row whose
		/// fkidivrmenuitem is null. From the matching ivrmimenu row it takes the timeout and,
		/// through sysfile, the prompt file. An IVR with no root item is accepted only when
		/// UseMSExchange is set on it. The IVR is registered in IVRs and DNs after Save.
		/// </summary>
		private void ImportIVR(TCX.Configuration.Tenant defaultTenant)
		{
			_form.AddMessToDbListView("Importing digital receptionists...");
			XmlNodeList ivrRows = xmlDoc.SelectNodes("doc/data/Db/table[@name='ivr']/row");
			foreach (XmlNode ivrRow in ivrRows)
			{
				try
				{
					XmlNode idivrNode = ivrRow.SelectSingleNode("field[@name='idivr']");
					XmlNode fkiddnNode = ivrRow.SelectSingleNode("field[@name='fkiddn']");
					XmlNode ivrnameNode = ivrRow.SelectSingleNode("field[@name='name']");
					if (idivrNode != null && fkiddnNode != null && ivrnameNode != null)
					{
						int idivr = int.Parse(idivrNode.InnerText);
						int iddn = int.Parse(fkiddnNode.InnerText);
						TCX.Configuration.IVR ivr = defaultTenant.CreateIVR();

						// Set before FillObjectProperties, so the prompt has a string value even
						// when neither the mappings nor sysfile supply one.
						ivr.PromptFilename = String.Empty;

						FillObjectProperties(ivr, ivrRow);

						// find no parent node in table 'ivrmenuitem'
						XmlNode menuitemNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='ivrmenuitem']/row[field[@name='fkidivr']/.='{0}' and field[@name='fkidivrmenuitem']/.='null']/field[@name='idivrmenuitem']",
																			idivr));
						if (menuitemNode != null)
						{
							// there should be e matching row in table ivrmimenu
							XmlNode ivrMenuMenuRow = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='ivrmimenu']/row[field[@name='fkidivrmenuitem']/.='{0}']",
																								menuitemNode.InnerText));
							if (ivrMenuMenuRow != null)
							{
								XmlNode timeoutNode = ivrMenuMenuRow.SelectSingleNode("field[@name='timeout']");
								XmlNode fkidsysfileNode = ivrMenuMenuRow.SelectSingleNode("field[@name='fkidsysfile']");

								if (timeoutNode != null)
								{
									// The timeout must fit a ushort, 0 to 65535; anything else
									// throws and fails the IVR.
									ivr.Timeout = ushort.Parse(timeoutNode.InnerText);
								}
								else
								{
									throw new Exception("Missing field 'timeout' in table 'ivrmimenu'.");
								}

								if (fkidsysfileNode != null)
								{
									XmlNode pathNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='sysfile']/row[field[@name='idsysfile']/.='{0}']/field[@name='path']",
																		fkidsysfileNode.InnerText));
									if (pathNode != null)
									{
										ivr.PromptFilename = pathNode.InnerText;
									}
									else
									{
										throw new Exception(String.Format("Missing record in table 'sysfile' corresponding to ivr '{0}'.", ivrnameNode.InnerText));
									}
								}
								else
								{
									throw new Exception("Missing field 'fkidsysfile' in table 'ivrmimenu'.");
								}
							}
							else
							{
								throw new Exception(String.Format("Missing record in table 'ivrmimenu' corresponding to ivr '{0}'.", ivrnameNode.InnerText));
							}
						}
						else if (!ivr.UseMSExchange)
						{
							throw new Exception(String.Format("Missing record in table 'ivrmenuitem' corresponding to ivr '{0}'.", ivrnameNode.InnerText));
						}

						// keep only the file name of the prompt
						ivr.PromptFilename = Path.GetFileName(ivr.PromptFilename);

						ivr.Save();

						IVRs.Add(idivr, ivr);
						DNs.Add(iddn, ivr);
					}
					else if (idivrNode == null)
					{
						throw new Exception("Missing field 'idivr' in table 'ivr'.");
					}
					else if (fkiddnNode == null)
					{
						throw new Exception("Missing field 'fkiddn' in table 'ivr'.");
					}
					else
					{
						throw new Exception("Missing field 'name' in table 'ivr'.");
					}
				}
				catch (Exception ex)
				{
					RecoverIVRError(ex, ivrRow);
				}
			}
		}

		private void RecoverIVRError(Exception e, XmlNode row)
		{
			XmlNode iddnNode = row.SelectSingleNode("field[@name='fkiddn']");
			if (iddnNode != null)
			{
				XmlNode numberNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='dn']/row[field[@name='iddn']/.='{0}']/field[@name='value']", iddnNode.InnerText));
				if (numberNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import digital receptionist with extension number '{0}'.", numberNode.InnerText));
				}
				else
				{
					XmlNode ivridNode = row.SelectSingleNode("field[@name='idivr']");
					if (ivridNode != null)
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import digital receptionist with ID: {0}", ivridNode.InnerText));
					}
					else
					{
						_form.AddMessToDbListView(String.Format("Error: Failed to import digital receptionist."));
					}
				}
			}
			else
			{
				XmlNode ivridNode = row.SelectSingleNode("field[@name='idivr']");
				if (ivridNode != null)
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import digital receptionist with ID: {0}", ivridNode.InnerText));
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Error: Failed to import digital receptionist."));
				}
			}
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			IVRErrors++;
		}

		/// <summary>
		/// Builds each imported extension's forwarding rules from its extensionforward rows. When
		/// the extension row has fwdallcalls true, each row is offered twice: once for the Always
		/// rules and once for the rest. Otherwise each row is offered once, and Always rows are
		/// dropped. The rules replace the list and are saved only when at least one was built.
		/// </summary>
		private void ImportExtensionForwards()
		{
			_form.AddMessToDbListView("Importing extension forwarding rules...");
			foreach (int idextension in Extensions.Keys)
			{
				try
				{
					TCX.Configuration.Extension extension = Extensions[idextension];
					List<TCX.Configuration.ExtensionRule> routingRules = new List<TCX.Configuration.ExtensionRule>();

					bool isFwdToAll = false;
					XmlNode fwdToAll = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='extension']/row[field[@name='idextension']/.='{0}']/field[@name='fwdallcalls']", idextension));

					if (fwdToAll != null && (String.Compare(fwdToAll.InnerText, "true", true) == 0))
						isFwdToAll = true;

					XmlNodeList forwardRows = xmlDoc.SelectNodes(String.Format("doc/data/Db/table[@name='extensionforward']/row[field[@name='fkidextension']/.='{0}']", idextension));
					foreach (XmlNode row in forwardRows)
					{
						ImportExtensionForwards(extension, idextension, row, routingRules, isFwdToAll);
						if (isFwdToAll == true)
						{
							ImportExtensionForwards(extension, idextension, row, routingRules, false);
						}
					}

					if (routingRules.Count > 0)
					{
						extension.ForwardingRules = routingRules.ToArray();
						extension.Save();
					}
				}
				catch (Exception ex)
				{
					RecoverExtensionForwardError(ex, Extensions[idextension]);
				}
			}
		}

		private void RecoverExtensionForwardError(Exception e, TCX.Configuration.Extension extension)
		{
			_form.AddMessToDbListView(String.Format("Error: Failed to import extension forwarding rules for extension '{0}'.", extension.Number));
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			ExtensionForwardErrors++;
		}

		/// <summary>
		/// Each row with forwardtype other than 0 gives at most one rule. forwardtype 1 means busy,
		/// 2 no answer, 3 DND, 4 always, and anything else busy. forwardtypeto 2 is the extension's
		/// own voicemail, 3 to 5 the linked DN by its kind, 6 an outside number, and any other
		/// value None.
		/// </summary>
		private void ImportExtensionForwards(TCX.Configuration.Extension e, int idextension, XmlNode row, List<TCX.Configuration.ExtensionRule> ruleList, bool fwdallcalls)
		{
			XmlNode fwTypeNode = row.SelectSingleNode("field[@name='forwardtype']");
			XmlNode fwtypetoNode = row.SelectSingleNode("field[@name='forwardtypeto']");
			XmlNode fkForwardtodnNode = row.SelectSingleNode("field[@name='fkforwardtodn']");
			XmlNode fwoutnrNode = row.SelectSingleNode("field[@name='fwdtooutsidenumber']");
			if (fwTypeNode != null && fwtypetoNode != null && fkForwardtodnNode != null && fwoutnrNode != null)
			{
				if (fwTypeNode.InnerText != "0")    // forwardNoAnswer not needed
				{
					// The rule is created before the filter below, which returns without adding it
					// in three cases: a type 4 row outside the fwdallcalls pass, a non-type-4 row
					// in that pass, or forwardtypeto 0. Traced with fwdallcalls true, a type 4 row
					// is added on the first call and skipped on the second, and a type 1 row the
					// other way round.
					TCX.Configuration.ExtensionRule rule = e.CreateForwardingRule();
					if (!String.IsNullOrEmpty(fkForwardtodnNode.InnerText) && fkForwardtodnNode.InnerText != "null" && DNs.ContainsKey(int.Parse(fkForwardtodnNode.InnerText)))
					{
						rule.Forward.Internal = DNs[int.Parse(fkForwardtodnNode.InnerText)];
					}

					if (fwoutnrNode.InnerText != null && fwoutnrNode.InnerText != "null")
					{
						rule.Forward.External = fwoutnrNode.InnerText;
					}

					// V 5.5
					if (fwTypeNode.InnerText == "4" && !fwdallcalls || fwTypeNode.InnerText != "4" && fwdallcalls != false || fwtypetoNode.InnerText == "0")
						return;

					if (fwTypeNode.InnerText == "1")
					{
						rule.Conditions.Condition = TCX.Configuration.PhoneSystem.Root.GetRuleConditionByType(TCX.Configuration.RuleConditionType.WhenBusy);
					}
					else if (fwTypeNode.InnerText == "2")
					{
						rule.Conditions.Condition = TCX.Configuration.PhoneSystem.Root.GetRuleConditionByType(TCX.Configuration.RuleConditionType.WhenNoAnswer);
					}
					else if (fwTypeNode.InnerText == "3")
					{
						rule.Conditions.Condition = TCX.Configuration.PhoneSystem.Root.GetRuleConditionByType(TCX.Configuration.RuleConditionType.WhenDND);
					}
					else if (fwTypeNode.InnerText == "4")
					{
						rule.Conditions.Condition = TCX.Configuration.PhoneSystem.Root.GetRuleConditionByType(TCX.Configuration.RuleConditionType.Always);
					}
					else
					{
						rule.Conditions.Condition = TCX.Configuration.PhoneSystem.Root.GetRuleConditionByType(TCX.Configuration.RuleConditionType.WhenBusy);
					}

					rule.Conditions.CallType = TCX.Configuration.PhoneSystem.Root.GetRuleCallTypeByType(TCX.Configuration.RuleCallTypeType.All);
					rule.Conditions.Hours = TCX.Configuration.PhoneSystem.Root.GetRuleHourTypeByType(TCX.Configuration.RuleHoursType.AllHours);

					rule.Forward.To = TCX.Configuration.DestinationType.None;

					if (fwtypetoNode.InnerText == "2")
					{
						rule.Forward.To = TCX.Configuration.DestinationType.VoiceMailOfExtension;
						// Voicemail rules point at the extension itself, whatever fkforwardtodn
						// held.
						rule.Forward.Internal = e;
					}
					else if ((fwtypetoNode.InnerText == "3" || fwtypetoNode.InnerText == "4" || fwtypetoNode.InnerText == "5") && rule.Forward.Internal != null)
					{
						int iddn = int.Parse(fkForwardtodnNode.InnerText);

						if (rule.Forward.Internal is TCX.Configuration.Extension)
						{
							rule.Forward.To = TCX.Configuration.DestinationType.Extension;
						}
						else if (rule.Forward.Internal is TCX.Configuration.IVR)
						{
							rule.Forward.To = TCX.Configuration.DestinationType.IVR;
						}
						else if (rule.Forward.Internal is TCX.Configuration.Queue)
						{
							rule.Forward.To = TCX.Configuration.DestinationType.Queue;
						}
						else if (rule.Forward.Internal is TCX.Configuration.RingGroup)
						{
							rule.Forward.To = TCX.Configuration.DestinationType.RingGroup;
						}
					}
					else if (fwtypetoNode.InnerText == "6")
					{
						rule.Forward.To = TCX.Configuration.DestinationType.OutsideCalls;
					}

					ruleList.Add(rule);
				}
			}
			else if (fwTypeNode == null)
			{
				throw new Exception("Missing field 'forwardtype' in table 'extensionforward'.");
			}
			else if (fwtypetoNode == null)
			{
				throw new Exception("Missing field 'forwardtypeto' in table 'extensionforward'.");
			}
			else if (fkForwardtodnNode == null)
			{
				throw new Exception("Missing field 'fkforwardtodn' in table 'extensionforward'.");
			}
			else
			{
				throw new Exception("Missing field 'fwdtooutsidenumber' in table 'extensionforward'.");
			}
		}

		/// <summary>
		/// Reads the root menu's ivrmimenu row again for each imported IVR. An IVR without one is
		/// left as it is, with no message.
		/// </summary>
		private void ImportIVRsTimeoutAction()
		{
			_form.AddMessToDbListView("Importing digital receptionists timeout actions...");
			foreach (int idivr in IVRs.Keys)
			{
				try
				{
					// find no parent node in table 'ivrmenuitem'
					XmlNode menuitemNode = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='ivrmenuitem']/row[field[@name='fkidivr']/.='{0}' and field[@name='fkidivrmenuitem']/.='null']/field[@name='idivrmenuitem']",
																	idivr));
					if (menuitemNode != null)
					{
						//	there should be e matching row in table ivrmimenu
						XmlNode ivrMenuMenuRow = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='ivrmimenu']/row[field[@name='fkidivrmenuitem']/.='{0}']",
																						menuitemNode.InnerText));
						if (ivrMenuMenuRow != null)
						{
							TCX.Configuration.IVR ivr = IVRs[idivr];
							ImportIVRsTimeoutAction(ivr, ivrMenuMenuRow);
							ivr.Save();
						}
					}
				}
				catch (Exception ex)
				{
					RecoverIVRsTimeoutActionError(ex, IVRs[idivr]);
				}
			}
		}

		private void RecoverIVRsTimeoutActionError(Exception e, TCX.Configuration.IVR ivr)
		{
			_form.AddMessToDbListView(String.Format("Error: Failed to import timeout action for digital receptionist '{0}'.", ivr.Name));
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			IVRsTimeoutActionErrors++;
		}

		/// <summary>
		/// timeoutaction 3 with a known DN forwards by the DN's kind, 5 with an extension goes to
		/// its voicemail, and 6 to call by name; anything else gives None. A DN id that was not
		/// imported leaves TimeoutForwardDN as it was before this call.
		/// </summary>
		private void ImportIVRsTimeoutAction(TCX.Configuration.IVR ivr, XmlNode row)
		{
			XmlNode timeoutAction = row.SelectSingleNode("field[@name='timeoutaction']");
			XmlNode fkiddn = row.SelectSingleNode("field[@name='fkforwardtodn']");
			XmlNode number = row.SelectSingleNode("field[@name='fwdtooutsidenumber']");

			if (timeoutAction != null && fkiddn != null && number != null)
			{
				if (!String.IsNullOrEmpty(fkiddn.InnerText) && fkiddn.InnerText != "null" && DNs.ContainsKey(int.Parse(fkiddn.InnerText)))
				{
					ivr.TimeoutForwardDN = DNs[int.Parse(fkiddn.InnerText)];
				}

				ivr.TimeoutForwardType = TCX.Configuration.IVRForwardType.None;

				if (timeoutAction.InnerText == "3" && ivr.TimeoutForwardDN != null)
				{
					if (ivr.TimeoutForwardDN is TCX.Configuration.Extension)
					{
						ivr.TimeoutForwardType = TCX.Configuration.IVRForwardType.Extension;
					}
					else if (ivr.TimeoutForwardDN is TCX.Configuration.RingGroup)
					{
						ivr.TimeoutForwardType = TCX.Configuration.IVRForwardType.RingGroup;
					}
					else if (ivr.TimeoutForwardDN is TCX.Configuration.Queue)
					{
						ivr.TimeoutForwardType = TCX.Configuration.IVRForwardType.Queue;
					}
					else if (ivr.TimeoutForwardDN is TCX.Configuration.IVR)
					{
						ivr.TimeoutForwardType = TCX.Configuration.IVRForwardType.IVR;
					}
				}
				else if (timeoutAction.InnerText == "5" && ivr.TimeoutForwardDN is TCX.Configuration.Extension)
				{
					ivr.TimeoutForwardType = TCX.Configuration.IVRForwardType.VMOfUser;
				}
				else if (timeoutAction.InnerText == "6")
				{
					ivr.TimeoutForwardType = TCX.Configuration.IVRForwardType.CallByName;
				}
			}
			else if (timeoutAction == null)
			{
				throw new Exception("Missing field 'timeoutaction' in table 'ivrmimenu'.");
			}
			else if (fkiddn == null)
			{
				throw new Exception("Missing field 'fkforwardtodn' in table 'ivrmimenu'.");
			}
			else
			{
				throw new Exception("Missing field 'fwdtooutsidenumber' in table 'ivrmimenu'.");
			}
		}

		/// <summary>
		/// Each non-root menu item of an IVR becomes one forward, keyed by its code. The forward
		/// starts as DND and is resolved by trying, in order, a DN link in ivrmidn, a voicemail
		/// link in ivrmisave, and a call-by-name row in ivrmicbn; the first table with a row for
		/// the item wins. A forward matched by none of them is still added as DND.
		/// </summary>
		private void ImportIVRForwards()
		{
			_form.AddMessToDbListView("Importing digital receptionists forwarding rules...");
			foreach (int idivr in IVRs.Keys)
			{
				try
				{
					TCX.Configuration.IVR ivr = IVRs[idivr];
					List<TCX.Configuration.IVRForward> routingRules = new List<TCX.Configuration.IVRForward>();
					XmlNodeList rows = xmlDoc.SelectNodes(String.Format("doc/data/Db/table[@name='ivrmenuitem']/row[field[@name='fkidivr']/.='{0}' and field[@name='fkidivrmenuitem']/.!='null']",
																			idivr));
					foreach (XmlNode row in rows)
					{
						XmlNode idNode = row.SelectSingleNode("field[@name='idivrmenuitem']");
						XmlNode codeNode = row.SelectSingleNode("field[@name='code']");

						if (idNode != null && codeNode != null)
						{
							TCX.Configuration.IVRForward forward = ivr.CreateIVRForward();
							// The code must parse as a byte, so a non-numeric code or one above
							// 255 throws and fails all forwards of the IVR.
							forward.Number = byte.Parse(codeNode.InnerText);
							forward.ForwardType = TCX.Configuration.IVRForwardType.DND;
							int idivrmenuitem = int.Parse(idNode.InnerText);

							if (!ImportIVRForwardsDN(idivrmenuitem, forward, ivr) &&
								!ImportIVRForwardsVoiceMail(idivrmenuitem, forward, ivr))
							{
								ImportIVRForwardsCallByName(idivrmenuitem, forward);
							}
							routingRules.Add(forward);
						}
						else if (idNode == null)
						{
							throw new Exception("Missing field 'idivrmenuitem' in table 'ivrmenuitem'.");
						}
						else
						{
							throw new Exception("Missing field 'code' in table 'ivrmenuitem'.");
						}
					}

					if (routingRules.Count > 0)
					{
						ivr.Forwards = routingRules.ToArray();
						ivr.Save();
					}
				}
				catch (Exception ex)
				{
					RecoverIVRForwardsError(ex, IVRs[idivr]);
				}
			}
		}

		private void RecoverIVRForwardsError(Exception e, TCX.Configuration.IVR ivr)
		{
			_form.AddMessToDbListView(String.Format("Error: Failed to import forwarding rules for digital receptionist '{0}'.", ivr.Name));
			_form.AddMessToDbListView(String.Format("Reason: {0}", e.Message));
			Errors++;
			IVRForwardsErrors++;
		}

		/// <summary>
		/// Returns true whenever an ivrmidn row exists, even when its DN was not imported. The
		/// later lookups are then skipped, and the forward stays DND.
		/// </summary>
		private bool ImportIVRForwardsDN(int idivrmenuitem, TCX.Configuration.IVRForward forward, TCX.Configuration.IVR ivr)
		{
			XmlNode node = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='ivrmidn']/row[field[@name='fkidivrmenuitem']/.='{0}']/field[@name='fkiddn']",
										idivrmenuitem));
			if (node != null)
			{
				if (DNs.ContainsKey(int.Parse(node.InnerText)))
				{
					forward.ForwardDN = DNs[int.Parse(node.InnerText)];

					if (forward.ForwardDN is TCX.Configuration.Extension)
					{
						forward.ForwardType = TCX.Configuration.IVRForwardType.Extension;
					}
					else if (forward.ForwardDN is TCX.Configuration.RingGroup)
					{
						forward.ForwardType = TCX.Configuration.IVRForwardType.RingGroup;
					}
					else if (forward.ForwardDN is TCX.Configuration.Queue)
					{
						forward.ForwardType = TCX.Configuration.IVRForwardType.Queue;
					}
					else if (forward.ForwardDN is TCX.Configuration.IVR)
					{
						forward.ForwardType = TCX.Configuration.IVRForwardType.IVR;
					}
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Warning: Digital receptionist '{0}' forwarding rule points to inexistent extension with ID: {1}. Forwarding rule will be ignored.", ivr.Name, node.InnerText));
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// Looks the target up in Extensions by backup idextension, not in DNs by iddn. An unknown
		/// id is warned about, and the forward stays DND.
		/// </summary>
		private bool ImportIVRForwardsVoiceMail(int idivrmenuitem, TCX.Configuration.IVRForward forward, TCX.Configuration.IVR ivr)
		{
			XmlNode node = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='ivrmisave']/row[field[@name='fkidivrmenuitem']/.='{0}']/field[@name='fkidextension']",
										idivrmenuitem));
			if (node != null)
			{
				if (Extensions.ContainsKey(int.Parse(node.InnerText)))
				{
					forward.ForwardDN = Extensions[int.Parse(node.InnerText)];
					forward.ForwardType = TCX.Configuration.IVRForwardType.VMOfUser;
				}
				else
				{
					_form.AddMessToDbListView(String.Format("Warning: Digital receptionist '{0}' forwarding rule points to inexistent extension with ID: {1}. Forwarding rule will be ignored.", ivr.Name, node.InnerText));
				}
				return true;
			}
			return false;
		}

		private bool ImportIVRForwardsCallByName(int idivrmenuitem, TCX.Configuration.IVRForward forward)
		{
			XmlNode node = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='ivrmicbn']/row[field[@name='fkidivrmenuitem']/.='{0}']",
										idivrmenuitem));
			if (node != null)
			{
				forward.ForwardType = TCX.Configuration.IVRForwardType.CallByName;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reads doc/header/version as plain text. ImportXmlDocument only checks that it starts
		/// with 6.
		/// </summary>
		private string GetVersion()
		{
			XmlNode versionNode = xmlDoc.SelectSingleNode("doc/header/version");
			if (versionNode != null)
			{
				return versionNode.InnerText;
			}
			throw new Exception("Missing <version> element in input file.");
		}

		/// <summary>
		/// mappings.table has one entry per line; blank lines and lines starting with # are
		/// ignored. A "class:Class,table" line opens a section. Each following
		/// "Property,field[,custom[,ref...]]" line maps a property, with up to three foreign
		/// references of the form table,key,local and an optional \condition\.
		/// </summary>
		private void LoadMappings()
		{
			this._form.AddMessToDbListView("Loading XML->Object Model mappings...");
			// Groups used: 1 is class: when present, 3 and 4 are the first two words, and 6 is the
			// word custom. Each of up to three references uses three words and the text between
			// backslashes: groups 8 to 10 and 12, 14 to 16 and 18, and 20 to 22 and 24. On a
			// property line, group 3 is the property name and group 4 the field name, whatever the
			// variable names below say.
			Regex headerRegex = new Regex(@"^(class:)?((\w+),(\w+))(,(custom)?(,(\w+),(\w+),(\w+)(\\([^\\]*)\\)?(,(\w+),(\w+),(\w+)(\\([^\\]*)\\)?(,(\w+),(\w+),(\w+)(\\([^\\]*)\\)?)?)?)?)?$", RegexOptions.Compiled);
			// Clearing first lets LoadMappings run again on the same instance without duplicate
			// keys.
			this.classes.Clear();
			this.properties.Clear();
			string currClass = null;
			using (StreamReader sr = this.GetResource("mappings.table"))
			{
				int i = 1;
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					line = line.Trim();
					if (!String.IsNullOrEmpty(line) && !line.StartsWith("#"))
					{
						Match m = headerRegex.Match(line);
						if (m.Success)
						{
							string header = m.Groups[1].Value;
							string className = m.Groups[3].Value;
							string tableName = m.Groups[4].Value;
							string propertyName = m.Groups[6].Value;
							List<ForeignReference> refs = new List<ForeignReference>();
							if (!String.IsNullOrEmpty(m.Groups[8].Value))
							{
								refs.Add(new ForeignReference(m.Groups[8].Value, m.Groups[9].Value, m.Groups[10].Value, m.Groups[12].Value));
							}
							if (!String.IsNullOrEmpty(m.Groups[14].Value))
							{
								refs.Add(new ForeignReference(m.Groups[14].Value, m.Groups[15].Value, m.Groups[16].Value, m.Groups[18].Value));
							}
							if (!String.IsNullOrEmpty(m.Groups[20].Value))
							{
								refs.Add(new ForeignReference(m.Groups[20].Value, m.Groups[21].Value, m.Groups[22].Value, m.Groups[24].Value));
							}

							// A class line makes the property lines after it belong to that class.
							// A repeated class line keeps the first table name but still switches
							// the current class.
							if (header == "class:")
							{
								currClass = className;
								if (!this.classes.ContainsKey(className))
								{
									this.classes.Add(className, tableName);
								}
							}
							else
							{
								if (currClass == null)
								{
									throw new Exception(String.Format("mappings.table: 'class' definition must precede property definition on line {0}.", i));
								}
								if (!this.properties.ContainsKey(currClass))
								{
									this.properties.Add(currClass, new Dictionary<string, Mapping>());
								}
								// For example, after class:Queue,queue, the line Name,name,custom
								// adds properties[Queue][Name] with field name and Custom true. A
								// repeated property name within one class makes Add throw, which
								// ImportXmlDocument reports as fatal.
								this.properties[currClass].Add(className, new Mapping(tableName, propertyName == "custom", refs.ToArray()));
							}
						}
						else
						{
							throw new Exception(String.Format("mappings.table: Incorrect format on line {0}.", i));
						}
					}
					// i counts every line read, including blank and comment lines, so error
					// messages give the line's real position in the file.
					i++;
				}
			}
		}

		/// <summary>
		/// Reads a resource embedded in this assembly under BackupAndRestoreDb.v6ConvFiles. A
		/// missing resource gives a null stream, and the StreamReader constructor then throws.
		/// </summary>
		private StreamReader GetResource(string id)
		{
			Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BackupAndRestoreDb.v6ConvFiles." + id);
			return new StreamReader(stream);
		}

		/// <summary>
		/// Sets each public readable and writable property of obj that the mappings list for its
		/// runtime class name, limited to primitive, enum, DateTime and string types. The value
		/// comes from the named field of row, or, when references are given, of the row reached by
		/// following them. Classes without mappings are left untouched, and an absent field or
		/// referenced row leaves that property unchanged.
		/// </summary>
		private void FillObjectProperties(object obj, XmlNode row)
		{
			// The simple runtime type name is the key, so each subclass needs its own class
			// section. VoipProvider, for example, is looked up as VoipProvider and not as Gateway.
			string className = obj.GetType().Name;

			if (!classes.ContainsKey(className) || !properties.ContainsKey(className))
				return;
			Dictionary<string, Mapping> mappings = properties[className];

			PropertyInfo[] propertyInfos = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
			foreach (PropertyInfo info in propertyInfos)
			{
				if (info.CanWrite && info.CanRead && mappings.ContainsKey(info.Name))
				{
					if (info.PropertyType.IsPrimitive ||
						info.PropertyType.IsEnum ||
						info.PropertyType.IsAssignableFrom(typeof(DateTime))
							|| info.PropertyType.IsAssignableFrom(typeof(string)))
					{
						Mapping mapping = mappings[info.Name];
						XmlNode node = row;
						// Each reference moves to another table. The current row's local key value
						// is matched against the foreign table's key field, with any condition
						// text appended inside the same XPath predicate, so that text must
						// continue the predicate. For example, a dn,iddn,fkiddn reference on an
						// extension row with fkiddn 12 moves to the dn row whose iddn is 12, and
						// the mapped field is read there.
						foreach (ForeignReference fref in mapping.References)
						{
							XmlNode localField = node.SelectSingleNode(String.Format("field[@name='{0}']", fref.LocalKey));
							if (localField == null)
							{
								// A missing local key fails the whole object, unlike a missing
								// foreign row, which only skips this property.
								throw new Exception(String.Format("Local key '{0}' not found in table '{1}'.", fref.LocalKey, classes[className]));
							}
							string localId = localField.InnerText;
							node = xmlDoc.SelectSingleNode(String.Format("doc/data/Db/table[@name='{0}']/row[field[@name='{1}']/.='{2}'{3}]", fref.ForeignTable, fref.ForeignKey, localId, fref.Condition));
							if (node == null) break;
						}

						if (node != null)
						{
							XmlNode property = node.SelectSingleNode(String.Format("field[@name='{0}']", mapping.FieldName));
							if (property != null)
							{
								string propertyValue = property.InnerText;
								// Custom fields go through MapCustomData, and a null result leaves
								// the property unchanged; for example, an AuthID of null is not
								// written.
								if (mapping.Custom)
								{
									object value = MapCustomData(className, info.Name, propertyValue, node);
									if (value != null)
									{
										info.SetValue(obj, value, null);
									}
								}
								else if (info.PropertyType.IsEnum)
								{
									// Enum.Parse accepts either a member name or its numeric text.
									info.SetValue(obj, Enum.Parse(info.PropertyType, propertyValue), null);
								}
								else if (info.PropertyType.IsAssignableFrom(typeof(string)))
								{
									// For strings, the text null becomes an empty string instead
									// of being skipped.
									if (propertyValue == "null")
									{
										info.SetValue(obj, String.Empty, null);
									}
									else
									{
										info.SetValue(obj, propertyValue, null);
									}
								}
								else if (propertyValue != "null")
								{
									if (info.PropertyType.IsAssignableFrom(typeof(bool)))
									{
										info.SetValue(obj, bool.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(byte)))
									{
										info.SetValue(obj, byte.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(sbyte)))
									{
										info.SetValue(obj, sbyte.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(short)))
									{
										info.SetValue(obj, short.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(ushort)))
									{
										info.SetValue(obj, ushort.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(int)))
									{
										info.SetValue(obj, int.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(uint)))
									{
										info.SetValue(obj, uint.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(long)))
									{
										info.SetValue(obj, long.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(ulong)))
									{
										info.SetValue(obj, ulong.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(char)))
									{
										info.SetValue(obj, char.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(double)))
									{
										info.SetValue(obj, double.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(float)))
									{
										info.SetValue(obj, float.Parse(propertyValue), null);
									}
									else if (info.PropertyType.IsAssignableFrom(typeof(DateTime)))
									{
										// Dates are parsed with the en-US format whatever the
										// machine's culture, so the month comes before the day.
										info.SetValue(obj, DateTime.Parse(propertyValue, CultureInfo.GetCultureInfo("en-US").DateTimeFormat), null);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Translates backup codes for properties marked custom into object model values. An
		/// unhandled class throws at once. A handled class with an unlisted value or property name
		/// reaches the final throw, so, for example, Extension BusyDetection 3 fails the whole row.
		/// Some gateway properties fall back to a default instead of throwing.
		/// </summary>
		private object MapCustomData(string className, string propertyName, string value, XmlNode row)
		{
			if (className == "Parameter" && propertyName == "Type")
			{
				// Parameter type 0 is String and 1 is File; any other code throws.
				if (value == "0")
				{
					return TCX.Configuration.ParameterType.String;
				}
				if (value == "1")
				{
					return TCX.Configuration.ParameterType.File;
				}
			}
			else if (className == "HoursRange" && propertyName == "DayOfWeek")
			{
				// Days run from 1 for Sunday to 7 for Saturday, so 2 gives Monday, while DayOfWeek
				// itself counts Sunday as 0.
				if (value == "1") return DayOfWeek.Sunday;
				if (value == "2") return DayOfWeek.Monday;
				if (value == "3") return DayOfWeek.Tuesday;
				if (value == "4") return DayOfWeek.Wednesday;
				if (value == "5") return DayOfWeek.Thursday;
				if (value == "6") return DayOfWeek.Friday;
				if (value == "7") return DayOfWeek.Saturday;
			}
			else if (className == "OfficeHoliday" && propertyName == "IsRecurrent")
			{
				// Inverted: a stored 0 marks a recurring holiday, and every other value a one-off
				// holiday.
				return (value == "0");
			}
			else if (className == "Extension")
			{
				if (propertyName == "BusyDetection")
				{
					if (value == "1") return TCX.Configuration.BusyDetectionType.Enabled;
					if (value == "2") return TCX.Configuration.BusyDetectionType.Disabled;
				}
				else if (propertyName == "Enabled")
				{
					// Enabled is true for 0 and 1 and false for 2.
					if (value == "0" || value == "1") return true;
					if (value == "2") return false;
				}
				else if (propertyName == "UserStatus")
				{
					// Both 0 and 2 map to AvailableAndOffWork, and 1 to Available.
					if (value == "0" || value == "2") return TCX.Configuration.UserStatusType.AvailableAndOffWork;
					if (value == "1") return TCX.Configuration.UserStatusType.Available;
				}
				else if (propertyName == "VMEmailOptions")
				{
					if (value == "0") return TCX.Configuration.VMEmailOptionsType.None;
					if (value == "1") return TCX.Configuration.VMEmailOptionsType.Notification;
					if (value == "2") return TCX.Configuration.VMEmailOptionsType.Original;
					if (value == "3") return TCX.Configuration.VMEmailOptionsType.OriginalNotification;
				}
				else if (propertyName == "VMPlayMsgDateTime")
				{
					// true gives 24-hour or 12-hour playback, depending on the use24hours field of
					// the same row. When that field is missing, the code falls through to the
					// final exception. Any other text gives None.
					if (String.Compare(value, "true", true) == 0)
					{
						XmlNode node = row.SelectSingleNode("field[@name='use24hours']");
						if (node != null)
						{
							if (String.Compare(node.InnerText, "true", true) == 0)
							{
								return TCX.Configuration.VMPlayMsgDateTimeType.TwentyFourHour;
							}
							else
							{
								return TCX.Configuration.VMPlayMsgDateTimeType.TwelveHour;
							}
						}
					}
					else
					{
						return TCX.Configuration.VMPlayMsgDateTimeType.None;
					}
				}
			}
			else if (className == "RingGroup" && propertyName == "RingStrategy")
			{
				// Ring strategies 0 to 2 map to RingAll, HuntGroup and RoundRobin; any other code
				// throws.
				if (value == "0") return TCX.Configuration.RingGroup.StrategyType.RingAll;
				if (value == "1") return TCX.Configuration.RingGroup.StrategyType.HuntGroup;
				if (value == "2") return TCX.Configuration.RingGroup.StrategyType.RoundRobin;
			}
			else if ((className == "Gateway" || className == "VoipProvider"))
			{
				if (propertyName == "MatchingStrategy")
				{
					// For unknown codes, this and the next three gateway properties fall back
					// instead of throwing: matching to LastDigits, registration to IncomingCalls,
					// contact to ServerHostname, and type to GenericGSM.
					if (value == "1") return TCX.Configuration.MatchingStrategyType.LastDigits;
					if (value == "2") return TCX.Configuration.MatchingStrategyType.FirstDigits;

					return TCX.Configuration.MatchingStrategyType.LastDigits;
				}
				else if (propertyName == "RequireRegistrationFor")
				{
					if (value == "1") return TCX.Configuration.RequireRegistrationForType.IncomingCalls;
					if (value == "2") return TCX.Configuration.RequireRegistrationForType.OutgoingCalls;
					if (value == "3") return TCX.Configuration.RequireRegistrationForType.IncomingAndOutgoingCalls;
					if (value == "4") return TCX.Configuration.RequireRegistrationForType.NoRegistrationRequired;
					return TCX.Configuration.RequireRegistrationForType.IncomingCalls;
				}
				else if (propertyName == "OutboundCallerID")
				{
					if (value == "null") return String.Empty;

					return value;
				}
				else if (propertyName == "IPInRegistrationContact")
				{
					if (value == "1") return TCX.Configuration.IPInRegistrationContactType.ServerHostname;
					if (value == "2") return TCX.Configuration.IPInRegistrationContactType.LocalIPAddress;
					if (value == "3") return TCX.Configuration.IPInRegistrationContactType.PublicIPAddress;
					if (value == "4") return TCX.Configuration.IPInRegistrationContactType.CustomIPAddress;

					return TCX.Configuration.IPInRegistrationContactType.ServerHostname;
				}
				else if (propertyName == "Type")
				{
					if (value == "1") return TCX.Configuration.GatewayType.ISDN;
					if (value == "2") return TCX.Configuration.GatewayType.VoipProvider;
					if (value == "3") return TCX.Configuration.GatewayType.Analog;
					if (value == "4") return TCX.Configuration.GatewayType.IPPhone;
					if (value == "5") return TCX.Configuration.GatewayType.Dual;
					if (value == "6") return TCX.Configuration.GatewayType.PCM30;
					if (value == "7") return TCX.Configuration.GatewayType.PCM32;
					if (value == "8") return TCX.Configuration.GatewayType.ISDNBRI;

					return TCX.Configuration.GatewayType.GenericGSM;
				}
				else if (propertyName == "AuthPassword" || propertyName == "AuthID")
				{
					// Returning null here makes FillObjectProperties leave the credential unset
					// instead of storing the text null.
					if (value == "null") return null;

					return value;
				}
			}
			else if (className == "ExternalLine")
			{
				if (propertyName == "Direction")
				{
					// Direction codes 0 to 3 map to NotDefined, InboundOnly, OutboundOnly and
					// Bidirectional; any other code throws.
					if (value == "0") return TCX.Configuration.DirectionType.NotDefined;
					if (value == "1") return TCX.Configuration.DirectionType.InboundOnly;
					if (value == "2") return TCX.Configuration.DirectionType.OutboundOnly;
					if (value == "3") return TCX.Configuration.DirectionType.Bidirectional;
				}
				else if (propertyName == "ExternalNumber")
				{
					if (value == "null") return null;
					return value;
				}
				else if (propertyName == "OutboundCallerID")
				{
					if (value == "null") return null;
					return value;
				}
			}
			else
			{
				throw new Exception(String.Format("Unhandled custom property '{0}' for class '{1}'.", propertyName, className));
			}
			throw new Exception(String.Format("Unknown value for custom property '{0}' in class '{1}'.", propertyName, className));
		}

		/// <summary>
		/// Deletes the stored configuration before the import: prompt sets except the one in the
		/// fixed folder, phone models, gateways, black list entries, and every tenant with its
		/// content. Codecs are kept and indexed by name for ImportCodecs. The first tenant's
		/// properties are copied into _tenantPropDict before the tenants are deleted, so
		/// SaveTenantProperties can recreate them.
		/// </summary>
		private void ClearData()
		{
			_form.AddMessToDbListView("Clearing old data...");

			TCX.Configuration.PromptSet[] promptSet = TCX.Configuration.PhoneSystem.Root.GetPromptSets();

			foreach (TCX.Configuration.PromptSet pToDel in promptSet)
			{
				// This is the same literal that ImportParameters writes into acprmset when
				// _ignoreCurrPrompt is set.
				if (!pToDel.Folder.Equals("8210986B-9412-497f-AD77-3A554F4A9BDB"))
				{
					pToDel.Delete();
				}
			}

			TCX.Configuration.PhoneModel[] models = TCX.Configuration.PhoneSystem.Root.GetPhoneModels();
			foreach (TCX.Configuration.PhoneModel model in models)
			{
				model.Delete();
			}

			TCX.Configuration.Codec[] currCodecs = TCX.Configuration.PhoneSystem.Root.GetCodecs();
			foreach (TCX.Configuration.Codec codec in currCodecs)
			{
				// Indexing by name means that if two stored codecs share a name, the later one in
				// the list wins.
				_codecNameToCodec[codec.Name] = codec;
			}

			TCX.Configuration.Gateway[] gateways = TCX.Configuration.PhoneSystem.Root.GetGateways();
			foreach (TCX.Configuration.Gateway gateway in gateways)
			{
				gateway.Delete();
			}

			TCX.Configuration.BlackListEntry[] blacklists = TCX.Configuration.PhoneSystem.Root.GetBlackListEntries();
			foreach (TCX.Configuration.BlackListEntry blacklist in blacklists)
			{
				blacklist.Delete();
			}

			TCX.Configuration.Tenant[] tTenants = TCX.Configuration.PhoneSystem.Root.GetTenants();

			if (tTenants.Length > 0)
			{
				// Only the first tenant's properties are kept, and when a name repeats, its first
				// occurrence is kept.
				TCX.Configuration.TenantProperty[] tprops = tTenants[0].GetProperties();
				foreach (TCX.Configuration.TenantProperty prop in tprops)
				{
					if (!_tenantPropDict.ContainsKey(prop.Name))
						_tenantPropDict.Add(prop.Name, prop);
				}
			}

			foreach (TCX.Configuration.Tenant tenant in tTenants)
			{
				// Provisioning files are removed before the tenant's records are deleted.
				Utilities.DeleteProvFiles(tenant);
				ClearTenantData(tenant);
			}

			TCX.Configuration.PhoneSystem.Root.CleanUpVoiceMailBoxInformation();
		}

		/// <summary>
		/// Deletes the DNs, outbound rules, extension groups, phone book entries and properties
		/// before the tenant record itself.
		/// </summary>
		private void ClearTenantData(TCX.Configuration.Tenant tenant)
		{
			TCX.Configuration.DN[] dns = tenant.GetDN();
			foreach (TCX.Configuration.DN dn in dns)
			{
				dn.Delete();
			}

			TCX.Configuration.OutboundRule[] orules = tenant.GetOutboundRules();
			foreach (TCX.Configuration.OutboundRule orule in orules)
			{
				orule.Delete();
			}

			TCX.Configuration.Group[] groups = tenant.GetExtensionGroups();
			foreach (TCX.Configuration.Group group in groups)
			{
				group.Delete();
			}

			TCX.Configuration.PhoneBookEntry[] entries = tenant.GetPhoneBookEntries();
			foreach (TCX.Configuration.PhoneBookEntry entry in entries)
			{
				entry.Delete();
			}

			TCX.Configuration.TenantProperty[] props = tenant.GetProperties();
			foreach (TCX.Configuration.TenantProperty prop in props)
			{
				prop.Delete();
			}

			tenant.Delete();
		}

		private string GetInstallationPath()
		{
			// Falls back to the folder of the running assembly when no application path is set.
			string activeDir = GenericUtilsNet.GlobalProperties.AppPath;
			if (activeDir == null)
			{
				return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}

			return activeDir;
		}

		/// <summary>
		/// Reads the Version value under HKLM at GlobalProperties.RegPath. A missing key gives an
		/// empty string, and a missing value gives null.
		/// </summary>
		private string GetVersionFromRegistry()
		{
			string version = string.Empty;
			Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GenericUtilsNet.GlobalProperties.RegPath);
			if (regKey != null)
				version = (String)regKey.GetValue("Version");
			return version;
		}

		/// <summary>
		/// Same pattern as GetVersionFromRegistry, reading the Build value.
		/// </summary>
		private string GetBuildFromRegistry()
		{
			string build = string.Empty;
			Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GenericUtilsNet.GlobalProperties.RegPath);
			if (regKey != null)
				build = (String)regKey.GetValue("Build");
			return build;
		}

		/// <summary>
		/// Recreates each property that ClearData kept by copying its name, description, type and
		/// value onto a new property of the tenant. Any failure is rethrown with a billing message.
		/// ImportXmlDocument does not catch it, so it propagates out of Save.
		/// </summary>
		private void SaveTenantProperties(TCX.Configuration.Tenant firstTenant)
		{
			try
			{
				if (firstTenant != null)
				{
					foreach (KeyValuePair<string, TCX.Configuration.TenantProperty> tuple in _tenantPropDict)
					{
						TCX.Configuration.TenantProperty newProp = firstTenant.CreateProperty();
						newProp.Name = tuple.Value.Name;
						newProp.Description = tuple.Value.Description;
						newProp.Type = tuple.Value.Type;
						newProp.Value = tuple.Value.Value;
						newProp.Save();
					}
				}
			}
			catch (Exception exc)
			{
				throw new Exception("An Exception occured while restoring the billing informations: " + exc.Message);
			}
		}

		/// <summary>
		/// Makes sure the PARK and UNPARK parameters exist, using *0 and *1 when they are created
		/// here, and that the tenant has park extensions with those numbers. It also adds a group
		/// named __MANAGEMENT__ with an AssistantRights property when the tenant has no group of
		/// that name.
		/// </summary>
		private void ApplyParkExtPatch(TCX.Configuration.Tenant tenant)
		{
			TCX.Configuration.Parameter parkExt = TCX.Configuration.PhoneSystem.Root.GetParameterByName("PARK");
			TCX.Configuration.Parameter unParkExt = TCX.Configuration.PhoneSystem.Root.GetParameterByName("UNPARK");

			if (parkExt == null)
			{
				parkExt = TCX.Configuration.PhoneSystem.Root.CreateParameter();
				parkExt.Name = "PARK";
				parkExt.Description = "The parking parameter";
				parkExt.Type = TCX.Configuration.ParameterType.String;
				parkExt.Value = "*0";
				parkExt.Save();
			}
			if (unParkExt == null)
			{
				unParkExt = TCX.Configuration.PhoneSystem.Root.CreateParameter();
				unParkExt.Name = "UNPARK";
				unParkExt.Description = "The un-parking parameter";
				unParkExt.Type = TCX.Configuration.ParameterType.String;
				unParkExt.Value = "*1";
				unParkExt.Save();
			}

			TCX.Configuration.ParkExtension[] pExts = tenant.GetParkExtensions();

			bool parkExtExist = false;
			bool unParkExtExists = false;
			foreach (TCX.Configuration.ParkExtension ext in pExts)
			{
				// The parameter value is trimmed before it is compared with each park extension
				// number.
				if (parkExt != null && ext.Number.Equals(parkExt.Value.Trim()))
				{
					parkExtExist = true;
				}
				if (unParkExt != null && ext.Number.Equals(unParkExt.Value.Trim()))
				{
					unParkExtExists = true;
				}
			}
			TCX.Configuration.DN newDN = null;
			if (!parkExtExist)
			{
				if (parkExt != null)
				{
					newDN = tenant.CreateParkExtension();
					newDN.Number = parkExt.Value;
					newDN.Save();
				}
			}
			if (!unParkExtExists)
			{
				if (unParkExt != null)
				{
					newDN = tenant.CreateParkExtension();
					newDN.Number = unParkExt.Value;
					newDN.Save();
				}
			}

			TCX.Configuration.Group[] groups = tenant.GetExtensionGroups();
			bool res = false;
			foreach (TCX.Configuration.Group grp in groups)
			{
				if (grp.Name.Equals("__MANAGEMENT__"))
				{
					res = true;
					break;
				}
			}
			if (!res)
			{
				TCX.Configuration.Group newGrp = tenant.CreateGroup();
				newGrp.Name = "__MANAGEMENT__";
				newGrp.Save();
				TCX.Configuration.GroupProperty groupProp = newGrp.CreateProperty();
				groupProp.Name = "AssistantRights";
				groupProp.Description = "";
				groupProp.Type = TCX.Configuration.PropertyType.String;
				// The property value is stored exactly as this literal text.
				groupProp.Value = "<r><exd e=\"1\"/><ops e=\"1\"/><rec e=\"0\"/><inc e=\"1\"/></r>";
				groupProp.Save();
			}
		}

		/// <summary>
		/// Tenant properties copied by ClearData from the first tenant, keyed by name, and written
		/// back to the import tenant by SaveTenantProperties.
		/// </summary>
		private Dictionary<string, TCX.Configuration.TenantProperty> _tenantPropDict;
		/// <summary>
		/// Codecs left in the database by ClearData, keyed by name, so ImportCodecs updates them
		/// instead of adding duplicates.
		/// </summary>
		private Dictionary<string, TCX.Configuration.Codec> _codecNameToCodec;
		string _appDataPath;
		/// <summary>
		/// Set by ImportParameters when the backup has MUSICONHOLDFILE, and handed unsaved to the
		/// caller of Save.
		/// </summary>
		private TCX.Configuration.Parameter _musicOnHoldPrm;
	}
}
