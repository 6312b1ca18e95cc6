// Replacement for the Google Calendar v3 client (Google.Apis.Calendar.v3), which NuGet doesn't
// serve here. It takes the real BaseClientService.Initializer and keeps one in-memory calendar
// per calendar id for the process, in place of Google's servers.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        /// <summary>
        /// This stub ignores the initializer, so no credentials are used; Google's client
        /// authenticates each request with the initializer's credentials.
        /// </summary>
        public CalendarService(BaseClientService.Initializer initializer) { }

        public EventsResource Events { get; } = new EventsResource();
    }

    public class EventsResource
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Event>> Calendars = new();

        private static ConcurrentDictionary<string, Event> Calendar(string calendarId) => Calendars.GetOrAdd(calendarId, _ => new());

        private static Event Copy(Event item) => JsonSerializer.Deserialize<Event>(JsonSerializer.Serialize(item))!;

        private static Event Find(string calendarId, string eventId) =>
            Calendar(calendarId).TryGetValue(eventId ?? "", out var item) ? item
                : throw new GoogleApiException("calendar", $"Not Found: {eventId}") { HttpStatusCode = HttpStatusCode.NotFound };

        // Stored times carry the offset of their TimeZone; a raw time without one is wall-clock time there.
        private static EventDateTime? Store(EventDateTime? time)
        {
            if (time?.DateTimeRaw is null) return time;
            var zone = time.TimeZone is null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone);
            var parsed = DateTime.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            var instant = parsed.Kind == DateTimeKind.Unspecified
                ? new DateTimeOffset(parsed, zone.GetUtcOffset(parsed))
                : TimeZoneInfo.ConvertTime(DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture), zone);
            time.DateTimeRaw = instant.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            return time;
        }

        private static DateTimeOffset Instant(EventDateTime time) => time.DateTimeRaw is not null
            ? DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture)
            : new DateTimeOffset(DateTime.ParseExact(time.Date!, "yyyy-MM-dd", CultureInfo.InvariantCulture));

        public ListRequest List(string calendarId) => new ListRequest(calendarId);

        public GetRequest Get(string calendarId, string eventId) => new GetRequest { Run = () => Copy(Find(calendarId, eventId)) };

        public InsertRequest Insert(Event body, string calendarId) => new InsertRequest
        {
            Run = () =>
            {
                var item = Copy(body);
                item.Id = Guid.NewGuid().ToString("N");
                item.HtmlLink = "https://www.google.com/calendar/event?eid=" + item.Id;
                item.Start = Store(item.Start);
                item.End = Store(item.End);
                Calendar(calendarId)[item.Id] = item;
                return Copy(item);
            }
        };

        /// <summary>Changes the fields that the body sets.</summary>
        public PatchRequest Patch(Event body, string calendarId, string eventId) => new PatchRequest
        {
            Run = () =>
            {
                var item = Find(calendarId, eventId);
                var changes = Copy(body);
                lock (item)
                {
                    item.Summary = changes.Summary ?? item.Summary;
                    item.Description = changes.Description ?? item.Description;
                    item.Location = changes.Location ?? item.Location;
                    item.Start = Store(changes.Start) ?? item.Start;
                    item.End = Store(changes.End) ?? item.End;
                    item.Attendees = changes.Attendees ?? item.Attendees;
                    item.Reminders = changes.Reminders ?? item.Reminders;
                    return Copy(item);
                }
            }
        };

        public DeleteRequest Delete(string calendarId, string eventId) => new DeleteRequest
        {
            Run = () => Calendar(calendarId).TryRemove(eventId ?? "", out _) ? ""
                : throw new GoogleApiException("calendar", $"Not Found: {eventId}") { HttpStatusCode = HttpStatusCode.NotFound }
        };

        public abstract class Request<T>
        {
            internal Func<T> Run { get; init; } = null!;

            /// <summary>
            /// Runs the work at once and ignores the cancellation token, whereas Google's client
            /// sends an HTTP request that the token can cancel.
            /// </summary>
            public Task<T> ExecuteAsync(CancellationToken cancellationToken = default) => Task.FromResult(Run());
        }

        public class GetRequest : Request<Event> { }

        public class DeleteRequest : Request<string> { }

        public class InsertRequest : Request<Event>
        {
            public enum SendUpdatesEnum { All, ExternalOnly, None }

            /// <summary>
            /// SendUpdates and SendNotifications are ignored here, so no guest is notified, unlike
            /// Google, which emails attendees when asked.
            /// </summary>
            public SendUpdatesEnum? SendUpdates { get; set; }
            public bool? SendNotifications { get; set; }
        }

        public class PatchRequest : Request<Event>
        {
            public enum SendUpdatesEnum { All, ExternalOnly, None }

            public SendUpdatesEnum? SendUpdates { get; set; }
            public bool? SendNotifications { get; set; }
        }

        /// <summary>Keeps the events that overlap TimeMin..TimeMax, at most MaxResults (Google's cap 2500).</summary>
        public class ListRequest : Request<Events>
        {
            public ListRequest(string calendarId)
            {
                Run = () =>
                {
                    var items = Calendar(calendarId).Values
                        .Where(x => (TimeMinDateTimeOffset is null || Instant(x.End!) > TimeMinDateTimeOffset)
                            && (TimeMaxDateTimeOffset is null || Instant(x.Start!) < TimeMaxDateTimeOffset));
                    if (OrderBy == OrderByEnum.StartTime) items = items.OrderBy(x => Instant(x.Start!));
                    return new Events { Items = items.Take(Math.Min(MaxResults ?? 250, 2500)).Select(Copy).ToList() };
                };
            }

            public enum OrderByEnum { StartTime, Updated }

            public DateTimeOffset? TimeMinDateTimeOffset { get; set; }
            public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }
            /// <summary>
            /// This stub ignores ShowDeleted and SingleEvents, and it orders by start time even
            /// without SingleEvents, which Google rejects. OrderBy Updated applies no order here.
            /// </summary>
            public bool? ShowDeleted { get; set; }
            public bool? SingleEvents { get; set; }
            public int? MaxResults { get; set; }
            public OrderByEnum? OrderBy { get; set; }
        }
    }
}
