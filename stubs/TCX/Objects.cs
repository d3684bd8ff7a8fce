// Stand-in for the phone system's configuration service: the configuration objects.
// Not the real library: written from this program's calls. Data members are plain public
// read/write properties, because the backup writes and the restore reads every public settable
// property by reflection. The few get-only ones are noted: restore fills them in place.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TCX.Configuration
{
    #region Tenant and its objects

    [Serializable]
    public class Tenant : ConfigObject
    {
        internal Tenant() { }

        public string Name { get; set; } = "";
        public HoursRange[] OfficeHoursRanges { get; set; } = new HoursRange[0];

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }
        public void Refresh() { RefreshSelf(); }

        public ConferencePlaceExtension CreateConferencePlaceExtension() { return Own(new ConferencePlaceExtension()); }
        public Extension CreateExtension() { return Own(new Extension()); }

        public Extension CreateExtension(string number)
        {
            Extension e = Own(new Extension());
            e.Number = number;
            return e;
        }

        public ExternalLine CreateExternalLine(Gateway gateway)
        {
            ExternalLine l = Own(new ExternalLine());
            l.Gateway = gateway;
            return l;
        }

        public FaxExtension CreateFaxExtension() { return Own(new FaxExtension()); }
        public Group CreateGroup() { return Own(new Group()); }
        public HoursRange CreateHoursRange() { return Own(new HoursRange()); }
        public IVR CreateIVR() { return Own(new IVR()); }
        public OfficeHoliday CreateOfficeHoliday() { return Own(new OfficeHoliday()); }
        public OutboundRule CreateOutboundRule() { return Own(new OutboundRule()); }
        public ParkExtension CreateParkExtension() { return Own(new ParkExtension()); }
        public PhoneBookEntry CreatePhoneBookEntry() { return Own(new PhoneBookEntry()); }
        public TenantProperty CreateProperty() { return Own(new TenantProperty()); }
        public Queue CreateQueue() { return Own(new Queue()); }
        public RingGroup CreateRingGroup() { return Own(new RingGroup()); }
        public SpecialMenu CreateSpecialMenu() { return Own(new SpecialMenu()); }

        public DN[] GetDN() { return Items<DN>(); }
        public Group[] GetExtensionGroups() { return Items<Group>(); }
        public Extension[] GetExtensions() { return Items<Extension>(); }
        public FaxExtension[] GetFaxExtensions() { return Items<FaxExtension>(); }
        public OfficeHoliday[] GetOfficeHolidays() { return Items<OfficeHoliday>(); }
        public OutboundRule[] GetOutboundRules() { return Items<OutboundRule>(); }
        public ParkExtension[] GetParkExtensions() { return Items<ParkExtension>(); }
        public PhoneBookEntry[] GetPhoneBookEntries() { return Items<PhoneBookEntry>(); }
        public TenantProperty[] GetProperties() { return Items<TenantProperty>(); }

        public TenantProperty GetPropertyByName(string name)
        {
            return GetProperties().FirstOrDefault(p => p.Name == name);
        }
    }

    [Serializable]
    public class TenantProperty : ConfigObject
    {
        internal TenantProperty() { }

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Value { get; set; } = "";
        public PropertyType Type { get; set; }

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }
    }

    [Serializable]
    public class PhoneBookEntry : ConfigObject
    {
        internal PhoneBookEntry() { }

        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string PhoneNumber { get; set; } = "";

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }
    }

    [Serializable]
    public class OfficeHoliday : ConfigObject
    {
        internal OfficeHoliday() { }

        public string Name { get; set; } = "";
        public bool IsRecurrent { get; set; }

        public void Save() { StoreSelf(); }
    }

    [Serializable]
    public class HoursRange : ConfigObject
    {
        internal HoursRange() { }

        internal override bool Listed { get { return false; } }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
    }

    [Serializable]
    public class Group : ConfigObject
    {
        internal Group() { }

        public string Name { get; set; } = "";
        public DN[] Members { get; set; } = new DN[0];

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }

        public GroupProperty CreateProperty() { return Own(new GroupProperty()); }
        public GroupProperty[] GetProperties() { return Items<GroupProperty>(); }

        /// <summary>
        /// Names match whatever their case: the program stores the management group's rights as
        /// "AssistantRights" and the group-rights conversion looks them up as "ASSISTANTRIGHTS".
        /// </summary>
        public GroupProperty GetPropertyByName(string name)
        {
            return GetProperties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    [Serializable]
    public class GroupProperty : ConfigObject
    {
        internal GroupProperty() { }

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Value { get; set; } = "";
        public PropertyType Type { get; set; }

        public void Save() { StoreSelf(); }
    }

    [Serializable]
    public class OutboundRule : ConfigObject
    {
        /// <summary>An outbound rule has three route slots, filled in order (route 1 to 3).</summary>
        internal OutboundRule()
        {
            OutboundRoutes = new[] { new OutboundRoute(), new OutboundRoute(), new OutboundRoute() };
        }

        public string Name { get; set; } = "";
        public int Priority { get; set; }
        public Group[] DNGroups { get; set; } = new Group[0];
        public DNRange[] DNRanges { get; set; } = new DNRange[0];
        public ExternalLine[] ExternalLines { get; set; } = new ExternalLine[0];

        /// <summary>Fixed slots: restore fills the existing routes by index.</summary>
        public OutboundRoute[] OutboundRoutes { get; }

        public DNRange CreateDNRange() { return Own(new DNRange()); }

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }
    }

    [Serializable]
    public class OutboundRoute : ConfigObject
    {
        internal OutboundRoute() { }

        internal override bool Listed { get { return false; } }

        public Gateway Gateway { get; set; }
        public byte StripDigits { get; set; }
        public string Prepend { get; set; } = "";
    }

    [Serializable]
    public class DNRange : ConfigObject
    {
        internal DNRange() { }

        internal override bool Listed { get { return false; } }

        public string From { get; set; } = "";
        public string To { get; set; } = "";
    }

    #endregion

    #region DNs

    /// <summary>A number of a tenant: extensions, queues, lines and the rest.</summary>
    [Serializable]
    public abstract class DN : ConfigObject
    {
        internal DN() { }

        public string Number { get; set; } = "";

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }

        public Tenant GetTenant() { return owner as Tenant; }

        public DNProperty[] GetProperties() { return Items<DNProperty>(); }
        public DNProperty CreateProperty() { return Own(new DNProperty()); }
        public PhoneBookEntry[] GetPhoneBookEntries() { return Items<PhoneBookEntry>(); }
        public PhoneBookEntry CreatePhoneBookEntry() { return Own(new PhoneBookEntry()); }

        /// <summary>Creates or updates the named property and saves it (saving the DN first if new).</summary>
        public void SetProperty(string name, string value, PropertyType type, string description)
        {
            DNProperty p = FindProperty(name) ?? CreateProperty();
            p.Name = name;
            p.Value = value;
            p.Type = type;
            p.Description = description;
            p.Save();
        }

        internal DNProperty FindProperty(string name)
        {
            return GetProperties().FirstOrDefault(p => p.Name == name);
        }

        /// <summary>A number is used once in a tenant.</summary>
        internal override void Validate()
        {
            if (string.IsNullOrEmpty(Number))
                return;
            foreach (DN d in system.Items<DN>(owner))
            {
                if (d != this && d.Number == Number)
                    throw new InvalidOperationException(string.Format("The number {0} is already in use.", Number));
            }
        }
    }

    [Serializable]
    public class DNProperty : ConfigObject
    {
        internal DNProperty() { }

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Value { get; set; } = "";
        public PropertyType Type { get; set; }

        public void Save() { StoreSelf(); }
    }

    [Serializable]
    public class Extension : DN
    {
        internal Extension() { }

        public string AuthID { get; set; } = "";
        public string AuthPassword { get; set; } = "";
        public string SIPID { get; set; } = "";
        public string VMPIN { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string EmailAddress { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public BusyDetectionType BusyDetection { get; set; }
        public int NoAnswerTimeout { get; set; }
        public UserStatusType UserStatus { get; set; }
        public VMEmailOptionsType VMEmailOptions { get; set; }
        public VMPlayMsgDateTimeType VMPlayMsgDateTime { get; set; }
        public FwdProfile CurrentProfile { get; set; }
        public FwdProfile FallbackProfile { get; set; }
        public FwdProfile OverrideProfile { get; set; }
        public ExtensionRule[] ForwardingRules { get; set; } = new ExtensionRule[0];
        public PhoneDevice[] PhoneDevices { get; set; } = new PhoneDevice[0];

        /// <summary>The saved profiles of this extension (a profile joins on its own Save).</summary>
        public FwdProfile[] FwdProfiles
        {
            get { return Items<FwdProfile>(); }
        }

        public FwdProfile CreateFwdProfile(string name)
        {
            FwdProfile p = Own(new FwdProfile());
            p.Name = name;
            return p;
        }

        public ExtensionRule CreateForwardingRule() { return Own(new ExtensionRule()); }
        public PhoneDevice CreatePhoneDevice() { return Own(new PhoneDevice()); }
        public DNProperty GetPropertyByName(string name) { return FindProperty(name); }
        public void Refresh() { RefreshSelf(); }
    }

    [Serializable]
    public class FwdProfile : ConfigObject
    {
        internal FwdProfile() { }

        public string Name { get; set; } = "";
        public ExtensionRule[] ForwardingRules { get; set; } = new ExtensionRule[0];

        public void Save() { StoreSelf(); }
    }

    [Serializable]
    public class ExtensionRule : ConfigObject
    {
        internal ExtensionRule()
        {
            Conditions = new RuleConditionGroup();
            Forward = new Destination();
        }

        internal override bool Listed { get { return false; } }

        /// <summary>Get-only: restore fills the group in place.</summary>
        public RuleConditionGroup Conditions { get; }

        /// <summary>Get-only: restore fills the destination in place.</summary>
        public Destination Forward { get; }

        public string Data { get; set; } = "";
        public HoursRange[] HoursRanges { get; set; } = new HoursRange[0];

        public HoursRange CreateHoursRange() { return Own(new HoursRange()); }
    }

    [Serializable]
    public class PhoneDevice : ConfigObject
    {
        internal PhoneDevice() { }

        internal override bool Listed { get { return false; } }

        public string MAC { get; set; } = "";
        public string Interface { get; set; } = "";
        public string TemplateFilename { get; set; } = "";
        public string ProvisioningFilename { get; set; } = "";
        public string ProvisioningFilename2 { get; set; } = "";
        public BusyLampField[] BusyLampFields { get; set; } = new BusyLampField[0];

        public BusyLampField CreateBusyLampField() { return Own(new BusyLampField()); }
    }

    [Serializable]
    public class BusyLampField : ConfigObject
    {
        internal BusyLampField() { }

        internal override bool Listed { get { return false; } }

        public DN Extension { get; set; }
        public int Number { get; set; }
    }

    [Serializable]
    public class Queue : DN
    {
        internal Queue()
        {
            ForwardNoAnswer = new Destination();
        }

        public string Name { get; set; } = "";
        public string IntroFile { get; set; } = "";
        public string OnHoldFile { get; set; } = "";
        public DN[] Members { get; set; } = new DN[0];

        /// <summary>Get-only: restore fills the destination in place.</summary>
        public Destination ForwardNoAnswer { get; }
    }

    [Serializable]
    public class RingGroup : DN
    {
        public enum StrategyType
        {
            RingAll,
            HuntGroup,
            RoundRobin
        }

        internal RingGroup()
        {
            ForwardNoAnswer = new Destination();
        }

        public string Name { get; set; } = "";
        public StrategyType RingStrategy { get; set; }
        public DN[] Members { get; set; } = new DN[0];

        /// <summary>Get-only: restore fills the destination in place.</summary>
        public Destination ForwardNoAnswer { get; }
    }

    [Serializable]
    public class IVR : DN
    {
        internal IVR() { }

        public string Name { get; set; } = "";
        public string PromptFilename { get; set; } = "";
        public ushort Timeout { get; set; }
        public bool UseMSExchange { get; set; }
        public DN TimeoutForwardDN { get; set; }
        public IVRForwardType TimeoutForwardType { get; set; }
        public IVRForward[] Forwards { get; set; } = new IVRForward[0];

        public IVRForward CreateIVRForward() { return Own(new IVRForward()); }
    }

    [Serializable]
    public class IVRForward : ConfigObject
    {
        internal IVRForward() { }

        internal override bool Listed { get { return false; } }

        public byte Number { get; set; }
        public DN ForwardDN { get; set; }
        public IVRForwardType ForwardType { get; set; }
    }

    [Serializable]
    public class ParkExtension : DN
    {
        internal ParkExtension() { }
    }

    [Serializable]
    public class FaxExtension : DN
    {
        internal FaxExtension() { }
    }

    [Serializable]
    public class ConferencePlaceExtension : DN
    {
        internal ConferencePlaceExtension() { }
    }

    [Serializable]
    public class SpecialMenu : DN
    {
        internal SpecialMenu() { }
    }

    [Serializable]
    public class ExternalLine : DN
    {
        internal ExternalLine() { }

        public Gateway Gateway { get; set; }
        public int AnswerAfter { get; set; }
        public string DIDNumbers { get; set; } = "";
        public string ExternalNumber { get; set; } = "";
        public string OutboundCallerID { get; set; } = "";
        public int SimultaneousCalls { get; set; }
        public DirectionType Direction { get; set; }
        public ExternalLineRule[] RoutingRules { get; set; } = new ExternalLineRule[0];

        public ExternalLineRule CreateRoutingRule() { return Own(new ExternalLineRule()); }

        /// <summary>The outbound rules of the tenant that use this line.</summary>
        public OutboundRule[] GetOutboundRules()
        {
            Tenant t = GetTenant();
            return t == null ? new OutboundRule[0] : t.GetOutboundRules().Where(r => r.ExternalLines.Contains(this)).ToArray();
        }

        /// <summary>A line goes with its gateway.</summary>
        internal override bool DependsOn(ICollection<ConfigObject> gone)
        {
            return base.DependsOn(gone) || (Gateway != null && gone.Contains(Gateway));
        }
    }

    [Serializable]
    public class ExternalLineRule : ConfigObject
    {
        internal ExternalLineRule()
        {
            Conditions = new RuleConditionGroup();
            Forward = new Destination();
        }

        internal override bool Listed { get { return false; } }

        /// <summary>Get-only: restore fills the group in place.</summary>
        public RuleConditionGroup Conditions { get; }

        /// <summary>Get-only: restore fills the destination in place.</summary>
        public Destination Forward { get; }

        public string Data { get; set; } = "";
        public HoursRange[] HoursRanges { get; set; } = new HoursRange[0];
    }

    #endregion

    #region Rules and destinations

    [Serializable]
    public class RuleConditionGroup : ConfigObject
    {
        internal RuleConditionGroup() { }

        internal override bool Listed { get { return false; } }

        public RuleCondition Condition { get; set; }
        public RuleHourType Hours { get; set; }
        public RuleCallType CallType { get; set; }
    }

    /// <summary>One per condition type (PhoneSystem.GetRuleConditionByType).</summary>
    [Serializable]
    public class RuleCondition : ConfigObject
    {
        internal RuleCondition() { }

        public RuleConditionType Type { get; set; }
    }

    /// <summary>One per hours type (PhoneSystem.GetRuleHourTypeByType).</summary>
    [Serializable]
    public class RuleHourType : ConfigObject
    {
        internal RuleHourType() { }

        public RuleHoursType Type { get; set; }
    }

    /// <summary>One per call type (PhoneSystem.GetRuleCallTypeByType).</summary>
    [Serializable]
    public class RuleCallType : ConfigObject
    {
        internal RuleCallType() { }

        public RuleCallTypeType Type { get; set; }
    }

    [Serializable]
    public class Destination : ConfigObject
    {
        internal Destination() { }

        internal override bool Listed { get { return false; } }

        public DestinationType To { get; set; }
        public DN Internal { get; set; }
        public string External { get; set; } = "";
    }

    #endregion

    #region Gateways and codecs

    [Serializable]
    public class Gateway : ConfigObject
    {
        internal Gateway() { }

        public string Name { get; set; } = "";
        public GatewayType Type { get; set; }
        public string Host { get; set; } = "";
        public string TemplateFilename { get; set; } = "";
        public string AuthID { get; set; } = "";
        public string AuthPassword { get; set; } = "";
        public string OutboundCallerID { get; set; } = "";
        public MatchingStrategyType MatchingStrategy { get; set; }
        public RequireRegistrationForType RequireRegistrationFor { get; set; }
        public IPInRegistrationContactType IPInRegistrationContact { get; set; }
        public Codec[] Codecs { get; set; } = new Codec[0];
        public GatewayParameterBinding[] InboundParams { get; set; } = new GatewayParameterBinding[0];
        public GatewayParameterBinding[] OutboundParams { get; set; } = new GatewayParameterBinding[0];
        public GatewayParameterBinding[] SourceIdentification { get; set; } = new GatewayParameterBinding[0];
        public Dictionary<string, string> VariableChoices { get; set; } = new Dictionary<string, string>();

        public GatewayParameterBinding CreateGatewayParameterBinding() { return Own(new GatewayParameterBinding()); }

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }

        /// <summary>A binding is stored only with both its parameter and its value.</summary>
        internal void DropIncompleteBindings()
        {
            InboundParams = InboundParams.Where(b => b.Param != null && b.Value != null).ToArray();
            OutboundParams = OutboundParams.Where(b => b.Param != null && b.Value != null).ToArray();
            SourceIdentification = SourceIdentification.Where(b => b.Param != null && b.Value != null).ToArray();
        }
    }

    [Serializable]
    public class VoipProvider : Gateway
    {
        internal VoipProvider() { }

        public GatewayParameter SIPFieldWithDID { get; set; }
        public string StunServerHost { get; set; } = "";
    }

    [Serializable]
    public class GatewayParameterBinding : ConfigObject
    {
        internal GatewayParameterBinding() { }

        internal override bool Listed { get { return false; } }

        public GatewayParameter Param { get; set; }
        public GatewayParameterValue Value { get; set; }
        public string Custom { get; set; } = "";
    }

    /// <summary>An entry of the system's gateway parameter catalogue.</summary>
    [Serializable]
    public class GatewayParameter : ConfigObject
    {
        internal GatewayParameter() { }

        public string Name { get; set; } = "";
    }

    /// <summary>An entry of the system's gateway parameter value catalogue.</summary>
    [Serializable]
    public class GatewayParameterValue : ConfigObject
    {
        internal GatewayParameterValue() { }

        public string Name { get; set; } = "";
    }

    [Serializable]
    public class Codec : ConfigObject
    {
        internal Codec() { }

        public string Name { get; set; } = "";
        public string RFCName { get; set; } = "";
        public int SamplingRate { get; set; }
        public bool Visibility { get; set; }
        public Gateway[] Gateways { get; set; } = new Gateway[0];

        public void Save() { StoreSelf(); }
    }

    [Serializable]
    public class BlackListEntry : ConfigObject
    {
        internal BlackListEntry() { }

        public string IPAddr { get; set; } = "";
        public string IPMask { get; set; } = "";

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }
    }

    [Serializable]
    public class PhoneModel : ConfigObject
    {
        internal PhoneModel() { }

        public string ModelName { get; set; } = "";

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }
    }

    #endregion

    #region Parameters and prompts

    [Serializable]
    public class Parameter : ConfigObject
    {
        internal Parameter() { }

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Value { get; set; } = "";
        public ParameterType Type { get; set; }

        public void Save() { StoreSelf(); }
    }

    [Serializable]
    public class PromptSet : ConfigObject
    {
        internal PromptSet() { }

        public string PromptSetName { get; set; } = "";
        public string Folder { get; set; } = "";
        public string Description { get; set; } = "";
        public string CultureCode { get; set; } = "";
        public string LanguageCode { get; set; } = "";
        public string Version { get; set; } = "";
        public PromptSetType PromptSetType { get; set; }
        public bool UseAlternateNumberPronunciation { get; set; }
        public Prompt[] Prompts { get; set; } = new Prompt[0];

        public Prompt CreatePrompt() { return Own(new Prompt()); }

        public void Save() { StoreSelf(); }
        public void Delete() { DeleteSelf(); }
    }

    [Serializable]
    public class Prompt : ConfigObject
    {
        internal Prompt() { }

        internal override bool Listed { get { return false; } }

        public string ID { get; set; } = "";
        public string Filename { get; set; } = "";
        public string Transcription { get; set; } = "";
    }

    #endregion
}
