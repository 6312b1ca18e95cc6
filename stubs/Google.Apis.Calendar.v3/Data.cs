// Replacement for the Google Calendar v3 client's data classes (Google.Apis.Calendar.v3.Data),
// which NuGet doesn't serve here: only the members the services use.
using System.Globalization;
using System.Text.Json.Serialization;

namespace Google.Apis.Calendar.v3.Data
{
    public class Events
    {
        public IList<Event> Items { get; set; } = new List<Event>();
    }

    public class Event
    {
        public string? Id { get; set; }
        public string? HtmlLink { get; set; }
        public string? Summary { get; set; }
        public string? Description { get; set; }
        public string? Location { get; set; }
        public EventDateTime? Start { get; set; }
        public EventDateTime? End { get; set; }
        public IList<EventAttendee>? Attendees { get; set; }
        public RemindersData? Reminders { get; set; }

        public class RemindersData
        {
            public bool? UseDefault { get; set; }
        }
    }

    public class EventAttendee
    {
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
        public bool? Organizer { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>yyyy-MM-dd, for an all-day event.</summary>
        public string? Date { get; set; }

        /// <summary>RFC 3339; without an offset it is wall-clock time in TimeZone.</summary>
        public string? DateTimeRaw { get; set; }

        public string? TimeZone { get; set; }

        /// <summary>Reads the raw value as the machine's local time; setting it writes the raw value with a trailing Z.</summary>
        [JsonIgnore]
        public DateTime? DateTime
        {
            get => DateTimeRaw is null ? null : DateTimeOffset.Parse(DateTimeRaw, CultureInfo.InvariantCulture).LocalDateTime;
            set => DateTimeRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
