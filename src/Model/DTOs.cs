/*
 * Request naming the calendar link whose events are listed, plus First and Rows values.
 */
using GalbeLor.EmailServiceProviders.Model.Entities;

namespace GalbeLor.EmailServiceProviders.Model.DTOs
{
    public class EspGetEventByDateRequestDto
    {
        public EspUserInformation EspUserInformation { get; set; } = new();
        public int First { get; set; }
        public int Rows { get; set; }
    }
}
