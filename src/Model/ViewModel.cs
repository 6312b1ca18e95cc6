/*
 * A listing of meetings between two dates, each with its participants and settings, plus a count.
 */
using GalbeLor.MEET.Model.ViewModel;

namespace GalbeLor.EmailServiceProviders.Model.ViewModel
{
    public class GetEventsBetweenDatesResponseModel
    {
        public List<VmCreateMeetAndParticipantsAndSettings> Events { get; set; } = new();
        public int Count { get; set; }
    }
}
