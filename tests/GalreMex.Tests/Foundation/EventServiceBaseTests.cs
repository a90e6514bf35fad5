/*
 * Drives EventServiceBase with a fake event source and a minimal subclass. The tests check that
 * incoming JV-Link notifications are reduced to race or meeting ids, that a builder exception on
 * one notification does not stop later ones, and that events after StopAsync are ignored.
 */
using JvLinkWrapper.Protocol;
using JvLinkWrapper.Protocol.Messages;
using Nordatra.WpfFoundation.Events;

namespace GalreMex.Tests.Foundation;

public class EventServiceBaseTests
{
    private sealed class Source : IJvLinkEventSource
    {
        public event EventHandler<JvLinkEventArgs>? EventReceived;
        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
        /// <summary>
        /// Invokes the handlers directly on the calling thread, letting the test feed keys one at a
        /// time.
        /// </summary>
        public void Raise(EventType type, string key) => EventReceived?.Invoke(this, new JvLinkEventArgs(type, key));
    }

    private sealed class Service(IJvLinkEventSource source) : EventServiceBase(source)
    {
        /// <summary>
        /// Ids beginning with 2099 make the builder throw. Otherwise a meeting-level event is
        /// checked as a meeting id and any other as a race id, and an invalid id returns null, so
        /// no display info is raised.
        /// </summary>
        protected override EventDisplayInfo? BuildEventDisplayInfo(EventNotification notification, string targetId)
        {
            if (targetId.StartsWith("2099")) throw new InvalidOperationException("broken notification");
            var valid = notification.IsMeetingEvent ? IsValidMeetingId(targetId) : IsValidRaceId(targetId);
            return valid
                ? new EventDisplayInfo { RaceId = targetId, RaceInfo = BuildBasicRaceInfo(targetId, notification.EventType) }
                : null;
        }
    }

    [Fact]
    public async Task Notifications_are_cut_to_their_race_or_meeting_id_and_a_failing_one_does_not_stop_the_rest()
    {
        var source = new Source();
        var service = new Service(source);
        var received = new List<EventDisplayInfo>();
        service.EventReceived += (_, e) => received.Add(e);
        await service.StartWithoutFilterAsync();

        // Only the second and third keys reach the handler. The longer keys are cut to their id,
        // and the course announcement yields meeting-level text with no race number; the throwing
        // and malformed keys produce nothing.
        source.Raise(EventType.WeightAnnounced, "2099051905021111");      // builder throws
        source.Raise(EventType.WeightAnnounced, "20240519050211110519"); // race key with announcement time
        source.Raise(EventType.CourseAnnounced, "2024051905021105191030");
        source.Raise(EventType.WeightAnnounced, "2024x519");             // malformed: dropped
        await service.StopAsync();
        source.Raise(EventType.WeightAnnounced, "20240519050211110519"); // after stop: ignored

        Assert.Equal(["2024/05/19 東京11R", "2024/05/19 東京"], received.Select(e => e.RaceInfo));
        Assert.False(service.IsSubscribed);
    }
}
