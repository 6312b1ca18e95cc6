/*
 * Bundles a meeting, its participants and its settings; each part starts as a fresh empty
 * instance.
 */
using GalbeLor.MEET.Model.Entities;

namespace GalbeLor.MEET.Model.ViewModel
{
    public class VmCreateMeetAndParticipantsAndSettings
    {
        public MeetMaster MeetMaster { get; set; } = new();
        public List<MeetParticipant> MeetParticipants { get; set; } = new();
        public MeetMasterSettings MeetMasterSettings { get; set; } = new();
    }
}
