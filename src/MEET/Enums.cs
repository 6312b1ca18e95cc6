namespace GalbeLor.MEET.Model.Enums
{
    public enum ConferanceUrlType
    {
        FullUrl = 1
    }

    public enum MeetKindEnum
    {
        ClosedConference = 2
    }

    /// <summary>A participant's role (MeetParticipant.RoleId); Participant equals MeetParticipantTypes.Member.</summary>
    public enum ConferenceRolEnum
    {
        Prensenter = 1,
        Participant = 2
    }

    /// <summary>The provider of a meeting's event (MeetMaster.IntegratedProviderType).</summary>
    public enum IntegratedProviderEnumType
    {
        Google = 1
    }

    public enum SyncStatus
    {
        SyncedBothWay = 1
    }
}
