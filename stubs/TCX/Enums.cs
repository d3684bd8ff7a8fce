// Stand-in for the phone system's configuration service: its enumerations.
// Not the real library: written from this program's calls. Each enum holds the values the
// program names; where it uses two spellings of one value, both names stand for the same number.
namespace TCX.Configuration
{
    public enum ParameterType
    {
        String,
        NUMBER,
        File,
        ptPTT_STRING
    }

    public enum PropertyType
    {
        String,
        Int,
        NUMBER
    }

    public enum GatewayType
    {
        SIP,
        H323,
        VoipProvider,
        TunnelBridge,
        RightFax,
        Analog,
        Dual,
        GenericGSM,
        IPPhone,
        ISDN,
        ISDNBRI,
        PCM30,
        PCM32,
        GW_FXO,
        GW_BRI,
        GW_PBX,
        GW_6_PBX
    }

    public enum RuleConditionType
    {
        Always,
        AlwaysForwardDid,
        Auto,
        WhenBusy,
        WhenDND,
        WhenNoAnswer,
        BUSY,
        NO_ANSWER,
        SCHEDULED,
        UNAVAIL,
        UNCOND
    }

    public enum RuleHoursType
    {
        AllHours,
        Open,
        Closed,
        LocalOfficeHours,
        LocalNonOfficeHours,
        Specific_HoursExlHoliday,
        ALL,
        OUTOFHOURS,
        WEEKDAYS
    }

    public enum RuleCallTypeType
    {
        ALL,
        All = ALL,
        INTERNAL,
        EXTERNAL,
        Inbound
    }

    public enum DestinationType
    {
        None,
        Extension,
        VoiceMailOfExtension,
        Queue,
        RingGroup,
        IVR,
        ExternalLine,
        OutsideCalls,
        IncomingCallRoute,
        Conference,
        ParkExtension,
        Redirect,
        Reject,
        BusyTone,
        VOICEMAIL,
        CELL,
        HOME
    }

    public enum RequireRegistrationForType
    {
        IncomingCalls,
        OutgoingCalls,
        IncomingAndOutgoingCalls,
        NoRegistrationRequired
    }

    public enum MatchingStrategyType
    {
        LastDigits,
        FirstDigits
    }

    public enum IVRForwardType
    {
        None,
        Extension,
        RingGroup,
        Queue,
        IVR,
        VMOfUser,
        CallByName,
        DND
    }

    public enum IPInRegistrationContactType
    {
        ServerHostname,
        LocalIPAddress,
        PublicIPAddress,
        CustomIPAddress
    }

    public enum DirectionType
    {
        NotDefined,
        InboundOnly,
        OutboundOnly,
        Bidirectional
    }

    public enum BusyDetectionType
    {
        Enabled,
        Disabled,
        VOICEMAIL_ONLY
    }

    public enum VMPlayMsgDateTimeType
    {
        None,
        TwelveHour,
        TwentyFourHour
    }

    public enum VMEmailOptionsType
    {
        None,
        Notification,
        Original,
        OriginalNotification
    }

    public enum UserStatusType
    {
        Available,
        AvailableAndOffWork
    }

    public enum PromptSetType
    {
        PS_Cust,
        PS_Sys
    }
}
