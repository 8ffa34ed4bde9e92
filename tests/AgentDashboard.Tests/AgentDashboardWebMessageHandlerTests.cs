/*
 * Tests of the agent dashboard page's messages through the real handler, navigation validator and
 * readiness classifier: gating by ready navigation and trusted origin, notifications, the
 * linked-dashboard snapshot, detail show/hide, the bridge-ready and pin-state messages, and the
 * linked-dashboard menu shapes.
 */
using System.Text.Json;
using AgentDashboard.Authentication;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.DetailFlyout;
using AgentDashboard.LinkedDashboards;

namespace AgentDashboard.Tests;

/// <summary>
/// The handler is built once per test, so every test starts with no completed navigation. It is
/// wired to the real validator and classifier on one service origin, and recording fakes stand in
/// for the notification, host-message and detail sinks.
/// </summary>
public class AgentDashboardWebMessageHandlerTests
{
    /// <summary>
    /// This is an agent dashboard route on the same origin as the service URL given to the
    /// constructor. Completing a navigation to it is what the tests treat as a ready navigation,
    /// and only such a navigation lets page messages through.
    /// </summary>
    private const string ReadyUri = "https://connect.example/agent-dashboards/app/id/7";
    private const string Notification = """{"type":"notification","title":"T","body":"B"}""";
    private const string Cell = """{"text":"Busy","backgroundColor":"#FF0000","textColor":"#FFFFFF"}""";
    /// <summary>
    /// A row of two cells, matching the two columns of DetailShow. Dropping Cell from it leaves one
    /// cell for two columns, which the invalid-show cases expect to be rejected.
    /// </summary>
    private const string Row = """{"id":"a","cells":[{"text":"Ann","backgroundColor":"#ffffff","textColor":"#000000"},""" + Cell + "]}";
    /// <summary>
    /// One valid detail-show message with version 1, request id "r1", a fractional anchor y of
    /// 20.5, dark theme, two columns and one row. The invalid cases each change one part of this
    /// string.
    /// </summary>
    private const string DetailShow =
        """{"type":"agentDashboardDetailShow","version":1,"requestId":"r1","anchor":{"x":10,"y":20.5,"width":30,"height":40},"title":"Queue","theme":"dark","columns":[{"id":"c1","name":"Agent"},{"id":"c2","name":"State"}],"rows":[""" + Row + "]}";
    /// <summary>
    /// This hide has no request id, yet the hide test expects it to count.
    /// </summary>
    private const string DetailHide = """{"type":"agentDashboardDetailHide","version":1}""";

    private readonly RecordingNotificationSink _notifications = new();
    private readonly RecordingHostMessageSender _sender = new();
    private readonly RecordingDetailSink _detail = new();
    private readonly AgentDashboardWebMessageHandler _handler;

    public AgentDashboardWebMessageHandlerTests()
    {
        var serviceUrl = new Uri("https://connect.example");
        // The tenant function always gives "t1".
        _handler = new AgentDashboardWebMessageHandler(
            new DashboardNavigationValidator(serviceUrl, () => "t1"),
            new AuthenticationRuntimeReadinessClassifier(serviceUrl),
            _notifications,
            new RecordingDiagnostics());
        // The sender and the detail sink are attached before any navigation, so every
        // bridge-ready, pin-state and detail call in the tests is recorded.
        _handler.AttachHostMessageSender(_sender);
        _handler.AttachDetailSink(_detail);
    }

    [Fact]
    public void MessagesAreIgnoredBeforeAReadyNavigationAndFromAnUntrustedOrigin()
    {
        void SendAll(string source)
        {
            _handler.HandleMessage(source, Notification);
            _handler.HandleMessage(source, Snapshot("""{"id":3,"displayName":"A"}"""));
            _handler.HandleMessage(source, DetailShow);
        }

        SendAll(ReadyUri);
        Navigate(1, "https://connect.example/identity/login");
        SendAll(ReadyUri);
        Navigate(2, ReadyUri);
        SendAll("https://evil.example/agent-dashboards/app/id/7");
        // Navigation 3 is never completed. The test expects a merely started navigation to close
        // the gate again, even though navigation 2 was ready and the source is the ready URI.
        _handler.BeginNavigation(3);
        SendAll(ReadyUri);

        Assert.Empty(_notifications.Shown);
        Assert.True(_handler.Snapshot.IsEmpty);
        Assert.Empty(_detail.Shown);
        // The one post is the bridge-ready message from navigation 2. The login-page navigation
        // posted nothing.
        Assert.Single(_sender.Posted);
    }

    [Fact]
    public void ReadyNavigationPostsTheBridgeReadyMessage()
    {
        // A single ready navigation must post exactly one message, the factory's bridge-ready
        // JSON, with its type and version 1.
        Navigate(1, ReadyUri);

        var posted = Assert.Single(_sender.Posted);
        Assert.Equal(new AgentDashboardDesktopBridgeReadyMessageFactory().CreateJson(), posted);
        using var document = JsonDocument.Parse(posted);
        Assert.Equal(AgentDashboardWebMessageHandler.DesktopBridgeReadyMessageType, document.RootElement.GetProperty("type").GetString());
        Assert.Equal(1, document.RootElement.GetProperty("version").GetInt32());
    }

    [Fact]
    public void NotificationReachesTheSink()
    {
        Navigate(1, ReadyUri);

        _handler.HandleMessage(ReadyUri, Notification);

        Assert.Equal(("T", "B"), Assert.Single(_notifications.Shown));
    }

    [Fact]
    public void LinkedDashboardsSnapshotIsAcceptedWithDuplicatesFolded()
    {
        Navigate(1, ReadyUri);

        // Id 3 appears twice. The first entry is kept with its name trimmed from " A " to "A", and
        // the later "C" is dropped, so the expected result is 3/A then 5/B, in arrival order.
        _handler.HandleMessage(ReadyUri, Snapshot("""{"id":3,"displayName":" A "},{"id":5,"displayName":"B"},{"id":3,"displayName":"C"}"""));

        Assert.Equal(
            new[] { new AgentDashboardLinkedDashboardItem(3, "A"), new AgentDashboardLinkedDashboardItem(5, "B") },
            _handler.Snapshot.Dashboards);
    }

    [Fact]
    public void InvalidLinkedDashboardsSnapshotClearsTheMenu()
    {
        Navigate(1, ReadyUri);
        // 26 entries, numbered 1 to 26.
        var tooMany = string.Join(",", Enumerable.Range(1, 26).Select(id => $$"""{"id":{{id}},"displayName":"D"}"""));
        // Each case breaks one rule. The cases are too many entries, id 0, an id sent as a string,
        // the id 4294967297 (2^32 + 1, past the unsigned 32-bit range), a control character in the
        // name, a whitespace-only name, and message version 2.
        string[] invalid =
        [
            Snapshot(tooMany),
            Snapshot("""{"id":0,"displayName":"A"}"""),
            Snapshot("""{"id":"3","displayName":"A"}"""),
            Snapshot("""{"id":4294967297,"displayName":"A"}"""),
            Snapshot("""{"id":3,"displayName":"A\u0007"}"""),
            Snapshot("""{"id":3,"displayName":"  "}"""),
            """{"type":"agentDashboardLinkedDashboards","version":2,"dashboards":[]}"""
        ];

        foreach (var message in invalid)
        {
            // The snapshot is filled again before each case. This proves that an invalid message
            // empties the menu rather than leaving the last valid snapshot in place.
            _handler.HandleMessage(ReadyUri, Snapshot("""{"id":3,"displayName":"A"}"""));
            Assert.False(_handler.Snapshot.IsEmpty);

            _handler.HandleMessage(ReadyUri, message);

            // The message is passed as the failure text, so a failing case names itself.
            Assert.True(_handler.Snapshot.IsEmpty, message);
        }
    }

    [Fact]
    public void DetailShowReachesTheSinkAndHideHides()
    {
        Navigate(1, ReadyUri);

        _handler.HandleMessage(ReadyUri, DetailShow);
        // A hide with version 2 and a hide with a numeric request id are both ignored. The
        // assertion below checks that neither reached the sink.
        _handler.HandleMessage(ReadyUri, """{"type":"agentDashboardDetailHide","version":2}""");
        _handler.HandleMessage(ReadyUri, """{"type":"agentDashboardDetailHide","version":1,"requestId":5}""");
        Assert.Equal(0, _detail.Hides);
        // A hide without a request id and a hide with the string id "r1" both count, which gives
        // the 2 hides asserted at the end.
        _handler.HandleMessage(ReadyUri, DetailHide);
        _handler.HandleMessage(ReadyUri, """{"type":"agentDashboardDetailHide","version":1,"requestId":"r1"}""");

        var request = Assert.Single(_detail.Shown);
        Assert.Equal("r1", request.RequestId);
        Assert.Equal(new AgentDashboardDetailAnchor(10, 20.5, 30, 40), request.Anchor);
        Assert.Equal(("Queue", "dark"), (request.Title, request.Theme));
        Assert.Equal(new[] { new AgentDashboardDetailColumn("c1", "Agent"), new AgentDashboardDetailColumn("c2", "State") }, request.Columns);
        var row = Assert.Single(request.Rows);
        Assert.Equal("a", row.Id);
        Assert.Equal(
            new[] { new AgentDashboardDetailCell("Ann", "#ffffff", "#000000"), new AgentDashboardDetailCell("Busy", "#FF0000", "#FFFFFF") },
            row.Cells);
        Assert.Equal(2, _detail.Hides);
    }

    /// <summary>
    /// Each case changes one part of DetailShow. The changes are version 2, a numeric or missing
    /// request id, a negative width, an x of 1e400 (beyond the range of a double), an unknown
    /// theme, and a control character in the title. Further cases give a 101-character title, a
    /// four-digit color, a non-hex color, one cell for two columns, and 101 rows.
    /// </summary>
    public static TheoryData<string> InvalidDetailShows() => new()
    {
        DetailShow.Replace("\"version\":1", "\"version\":2"),
        DetailShow.Replace("\"requestId\":\"r1\"", "\"requestId\":1"),
        DetailShow.Replace("\"requestId\":\"r1\",", ""),
        DetailShow.Replace("\"width\":30", "\"width\":-1"),
        DetailShow.Replace("\"x\":10", "\"x\":1e400"),
        DetailShow.Replace("\"theme\":\"dark\"", "\"theme\":\"blue\""),
        DetailShow.Replace("\"Queue\"", "\"Qu\\u0007eue\""),
        DetailShow.Replace("\"Queue\"", $"\"{new string('q', 101)}\""),
        DetailShow.Replace("#FF0000", "#FF00"),
        DetailShow.Replace("#FF0000", "#GG0000"),
        DetailShow.Replace("," + Cell, ""),
        DetailShow.Replace(Row, string.Join(",", Enumerable.Repeat(Row, 101))),
        DetailShow.Replace(Row, "").Replace(
            "\"columns\":[",
            "\"columns\":[" + string.Concat(Enumerable.Range(3, 24).Select(id => $$"""{"id":"c{{id}}","name":"N"},""")))
    };

    [Theory]
    [MemberData(nameof(InvalidDetailShows))]
    public void InvalidDetailShowIsRejected(string message)
    {
        Navigate(1, ReadyUri);

        _handler.HandleMessage(ReadyUri, message);

        Assert.Empty(_detail.Shown);
    }

    [Fact]
    public void PublishDetailPinStatePostsThePinStateMessage()
    {
        // Before any navigation the pin state must not be posted at all.
        _handler.PublishDetailPinState("r1", true);
        Assert.Empty(_sender.Posted);
        Navigate(1, ReadyUri);

        _handler.PublishDetailPinState("r1", true);

        // The last post is read because the ready navigation posted the bridge-ready message
        // first.
        using var document = JsonDocument.Parse(_sender.Posted[^1]);
        var root = document.RootElement;
        Assert.Equal(AgentDashboardWebMessageHandler.DetailPinStateMessageType, root.GetProperty("type").GetString());
        Assert.Equal(1, root.GetProperty("version").GetInt32());
        Assert.Equal("r1", root.GetProperty("requestId").GetString());
        Assert.True(root.GetProperty("isPinned").GetBoolean());
    }

    [Fact]
    public void MenuBuilderGivesNothingADirectActionOrASubmenu()
    {
        // The expected shapes are these: an empty snapshot gives the shared Empty model instance,
        // one dashboard gives a direct action with that single item, and two dashboards give a
        // submenu with a non-blank header and the items in snapshot order.
        var builder = new AgentDashboardLinkedDashboardMenuBuilder();
        var one = AgentDashboardLinkedDashboardSnapshot.From([new AgentDashboardLinkedDashboardItem(3, "A")]);
        var several = AgentDashboardLinkedDashboardSnapshot.From(
            [new AgentDashboardLinkedDashboardItem(3, "A"), new AgentDashboardLinkedDashboardItem(5, "B")]);

        Assert.Same(AgentDashboardLinkedDashboardMenuModel.Empty, builder.Build(AgentDashboardLinkedDashboardSnapshot.Empty));

        var direct = builder.Build(one);
        Assert.True(direct.IsDirectAction);
        Assert.Equal(new AgentDashboardLinkedDashboardMenuItem(3, "A"), Assert.Single(direct.Items));

        var submenu = builder.Build(several);
        Assert.False(submenu.IsDirectAction);
        Assert.False(string.IsNullOrWhiteSpace(submenu.RootHeaderText));
        Assert.Equal(
            new[] { new AgentDashboardLinkedDashboardMenuItem(3, "A"), new AgentDashboardLinkedDashboardMenuItem(5, "B") },
            submenu.Items);
    }

    /// <summary>
    /// Wraps the given entries in a version-1 linked-dashboards message.
    /// </summary>
    private static string Snapshot(string dashboards) =>
        """{"type":"agentDashboardLinkedDashboards","version":1,"dashboards":[""" + dashboards + "]}";

    /// <summary>
    /// The same id goes to both calls, and the navigation completes successfully and uncancelled.
    /// This is the sequence the tests use to reach a completed navigation.
    /// </summary>
    private void Navigate(ulong navigationId, string uri)
    {
        _handler.BeginNavigation(navigationId);
        _handler.CompleteNavigation(navigationId, uri, isSuccess: true, isCancelled: false);
    }

    /// <summary>
    /// Records each title and body pair in call order.
    /// </summary>
    private sealed class RecordingNotificationSink : IAgentDashboardNotificationSink
    {
        public List<(string Title, string Body)> Shown { get; } = new();

        public void ShowNotification(string title, string body) => Shown.Add((title, body));
    }

    /// <summary>
    /// Records each posted JSON string in order, so tests can count posts and read the last one.
    /// </summary>
    private sealed class RecordingHostMessageSender : IAgentDashboardHostMessageSender
    {
        public List<string> Posted { get; } = new();

        public void PostJson(string messageJson) => Posted.Add(messageJson);
    }

    /// <summary>
    /// Keeps each shown request and counts hides.
    /// </summary>
    private sealed class RecordingDetailSink : IAgentDashboardDetailSink
    {
        public List<AgentDashboardDetailRequest> Shown { get; } = new();
        public int Hides { get; private set; }

        public void Show(AgentDashboardDetailRequest request) => Shown.Add(request);

        public void Hide() => Hides++;

        public void Dismiss()
        {
        }
    }
}
