/*
 * Receives JSON messages from the page hosted in a CoreWebView2 and posts JSON back, gating all of
 * it on a per-navigation generation counter and an accept flag. BeginNavigation raises the
 * generation, stops accepting and clears state. CompleteNavigation, for the matching navigation
 * id, turns acceptance on only for a successful, uncancelled, runtime-ready load, then posts the
 * bridge-ready message. HandleMessage parses the JSON, reads its type and dispatches to the
 * notification, detail-flyout or linked-dashboards handler. Each handler checks acceptance and
 * origin, and the notification and detail handlers also check the generation captured on receipt.
 * A valid snapshot replaces Snapshot, while a malformed one resets it to empty.
 */
using AgentDashboard.Authentication;
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.DetailFlyout;

namespace AgentDashboard.LinkedDashboards;

/// <summary>
/// Owns the native host message contracts exposed to the trusted Agent Dashboard web
/// runtime: desktop notifications, detail flyout messages and the linked-dashboard snapshot.
/// It validates the web message, trusted origin, document generation, and the runtime
/// readiness classification. An invalid or superseded snapshot clears/ignores the menu
/// state rather than navigating.
/// </summary>
public sealed class AgentDashboardWebMessageHandler : IDisposable
{
    public const string LinkedDashboardsMessageType = "agentDashboardLinkedDashboards";

    public const int LinkedDashboardsMessageVersion = 1;

    public const string DesktopBridgeReadyMessageType = "agentDashboardDesktopBridgeReady";

    public const int DesktopBridgeReadyMessageVersion = 1;

    /// <summary>
    /// An array longer than this makes TryParseSnapshot reject the whole snapshot instead of
    /// truncating it, so 26 entries fail.
    /// </summary>
    public const int MaxDashboardCount = 25;

    /// <summary>
    /// Applies to the display name after trimming, so 101 characters left after the trim reject the
    /// whole snapshot.
    /// </summary>
    public const int MaxDisplayNameLength = 100;

    public const string DetailShowMessageType = "agentDashboardDetailShow";

    public const string DetailHideMessageType = "agentDashboardDetailHide";

    public const string DetailPinStateMessageType = "agentDashboardDetailPinState";

    private readonly DashboardNavigationValidator _navigationValidator;
    private readonly IAuthenticationRuntimeReadinessClassifier _readinessClassifier;
    private readonly IAgentDashboardNotificationSink _notificationSink;
    private readonly IDashboardLifecycleDiagnostics _diagnostics;
    private readonly AgentDashboardDesktopBridgeReadyMessageFactory _readyMessageFactory;

    /// <summary>
    /// Null until a sender is attached and again after Dispose; outbound posts are skipped while it
    /// is null.
    /// </summary>
    private IAgentDashboardHostMessageSender? _hostMessageSender;
    private IAgentDashboardDetailSink? _detailSink;
    /// <summary>
    /// Incremented by each BeginNavigation. Inbound messages capture it on receipt, and the
    /// handlers compare that captured value with the current one before acting.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Only a CompleteNavigation call that carries this id may turn acceptance on.
    /// </summary>
    private ulong _currentNavigationId;
    /// <summary>
    /// False until CompleteNavigation finds the page ready. Every inbound handler and
    /// PublishDetailPinState checks it first.
    /// </summary>
    private bool _acceptLinkedDashboardMessages;
    private AgentDashboardLinkedDashboardSnapshot _snapshot =
        AgentDashboardLinkedDashboardSnapshot.Empty;
    private bool _disposed;

    public AgentDashboardWebMessageHandler(
        DashboardNavigationValidator navigationValidator,
        IAuthenticationRuntimeReadinessClassifier readinessClassifier,
        IAgentDashboardNotificationSink notificationSink,
        IDashboardLifecycleDiagnostics diagnostics,
        AgentDashboardDesktopBridgeReadyMessageFactory? readyMessageFactory = null)
    {
        _navigationValidator = navigationValidator;
        _readinessClassifier = readinessClassifier;
        _notificationSink = notificationSink;
        _diagnostics = diagnostics;
        _readyMessageFactory = readyMessageFactory ?? new AgentDashboardDesktopBridgeReadyMessageFactory();
    }

    public AgentDashboardLinkedDashboardSnapshot Snapshot => _snapshot;

    /// <summary>
    /// Attaches the single reusable native-to-web sender for an active, hooked CoreWebView2.
    /// </summary>
    public void AttachHostMessageSender(IAgentDashboardHostMessageSender hostMessageSender)
    {
        _hostMessageSender = hostMessageSender;
    }

    public void AttachDetailSink(IAgentDashboardDetailSink detailSink)
    {
        _detailSink = detailSink;
    }

    public void PublishDetailPinState(string? requestId, bool isPinned)
    {
        // Pin state is only posted while messages are accepted and a sender is attached; otherwise
        // the call does nothing and leaves no trace.
        if (_disposed || !_acceptLinkedDashboardMessages || _hostMessageSender is null)
        {
            return;
        }

        try
        {
            // Serialized with the property names as written, so a null requestId appears as a JSON
            // null.
            var message = new
            {
                type = DetailPinStateMessageType,
                version = 1,
                requestId,
                isPinned
            };
            _hostMessageSender.PostJson(System.Text.Json.JsonSerializer.Serialize(message));
        }
        catch (Exception exception)
        {
            // Serialization or posting failures are traced and swallowed, so the caller is never
            // interrupted.
            _diagnostics.Trace("DetailFlyoutPinStateFailed", exception: exception);
        }
    }

    /// <summary>
    /// Advances a trusted-content navigation generation and synchronously clears old-page state.
    /// </summary>
    public int BeginNavigation(ulong navigationId)
    {
        // After disposal the generation is frozen, and the current value is returned unchanged.
        if (_disposed)
        {
            return _generation;
        }

        _generation++;
        _currentNavigationId = navigationId;
        // Acceptance stays off until CompleteNavigation confirms readiness for this navigation id.
        _acceptLinkedDashboardMessages = false;
        _detailSink?.Dismiss();
        // Cleared unconditionally, with no generation argument, so the old page's snapshot can
        // never survive into the new one.
        ClearSnapshot("LinkedDashboardSnapshotCleared");
        _diagnostics.Trace("LinkedDashboardNavigationStarted");
        return _generation;
    }

    /// <summary>
    /// Accepts trusted-page messages only after runtime readiness of the current navigation,
    /// and then announces the desktop bridge to the page.
    /// </summary>
    public void CompleteNavigation(ulong navigationId, string? uriString, bool isSuccess, bool isCancelled)
    {
        if (_disposed)
        {
            return;
        }

        // A completion for an earlier navigation id changes nothing, and the accept flag stays as
        // BeginNavigation left it.
        if (navigationId != _currentNavigationId)
        {
            _diagnostics.Trace("DesktopBridgeReadyIgnored:SupersededNavigation");
            return;
        }

        // All conditions must hold. For example, a successful load whose URI classifies as
        // anything other than runtime-ready still leaves messages refused.
        _acceptLinkedDashboardMessages =
            isSuccess &&
            !isCancelled &&
            _readinessClassifier.Classify(uriString) ==
                AuthenticationNavigationOutcome.AgentDashboardRuntimeReady;

        if (!_acceptLinkedDashboardMessages)
        {
            // A failed, cancelled or not-ready load also empties the snapshot.
            ClearSnapshot("LinkedDashboardSnapshotCleared");
            return;
        }

        // Acceptance stays on without a sender; only the ready announcement is skipped.
        if (_hostMessageSender is null)
        {
            _diagnostics.Trace("DesktopBridgeReadySkipped:NoHostSender");
            return;
        }

        try
        {
            _hostMessageSender.PostJson(_readyMessageFactory.CreateJson());
            _diagnostics.Trace("DesktopBridgeReadySent");
        }
        catch (Exception exception)
        {
            // A failed post is traced, but acceptance remains enabled.
            _diagnostics.Trace("DesktopBridgeReadyFailed", exception: exception);
        }
    }

    /// <summary>
    /// Handles an incoming message from the trusted web runtime. <paramref name="source"/> is
    /// CoreWebView2.Source at delivery time and <paramref name="messageJson"/> is
    /// CoreWebView2WebMessageReceivedEventArgs.WebMessageAsJson. Unrecognized messages are
    /// ignored.
    /// </summary>
    public void HandleMessage(string? source, string? messageJson)
    {
        // A null, empty or whitespace-only payload is dropped before parsing and leaves no trace.
        if (_disposed || string.IsNullOrWhiteSpace(messageJson))
        {
            return;
        }

        // Captured before any parsing, so each handler compares against the generation that was
        // current when the message arrived.
        var receivedGeneration = _generation;

        System.Text.Json.JsonDocument document;
        try
        {
            document = System.Text.Json.JsonDocument.Parse(messageJson);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is dropped without a trace entry.
            return;
        }

        // The document owns pooled buffers, so the root and its elements are only used inside this
        // block, before it is disposed.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return;
            }

            // The type must be a JSON string. Matching below is ordinal and case-sensitive, so
            // "Notification" matches nothing and is ignored.
            if (!root.TryGetProperty("type", out var typeElement) ||
                typeElement.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                return;
            }

            var type = typeElement.GetString();
            if (string.Equals(type, "notification", StringComparison.Ordinal))
            {
                HandleNotification(source, root, receivedGeneration);
                return;
            }

            if (string.Equals(type, DetailShowMessageType, StringComparison.Ordinal) ||
                string.Equals(type, DetailHideMessageType, StringComparison.Ordinal))
            {
                HandleDetailMessage(source, type!, root, receivedGeneration);
                return;
            }

            if (!string.Equals(type, LinkedDashboardsMessageType, StringComparison.Ordinal))
            {
                return;
            }

            HandleLinkedDashboardsSnapshot(source, root, receivedGeneration);
        }
    }

    private void HandleNotification(
        string? source,
        System.Text.Json.JsonElement root,
        int generation)
    {
        // All three gate failures share one trace entry.
        if (!_acceptLinkedDashboardMessages ||
            generation != _generation ||
            !_navigationValidator.HasTrustedOrigin(source))
        {
            _diagnostics.Trace("NotificationMessageRejected");
            return;
        }

        // Title and body must both be JSON strings; a message missing either is ignored silently.
        if (!root.TryGetProperty("title", out var titleElement) ||
            titleElement.ValueKind != System.Text.Json.JsonValueKind.String ||
            !root.TryGetProperty("body", out var bodyElement) ||
            bodyElement.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return;
        }

        var title = titleElement.GetString();
        var body = bodyElement.GetString();
        if (title is null || body is null)
        {
            return;
        }

        _notificationSink.ShowNotification(title, body);
    }

    private void HandleLinkedDashboardsSnapshot(
        string? source,
        System.Text.Json.JsonElement root,
        int generation)
    {
        // Inactive or wrong-origin messages leave the existing snapshot untouched, whereas the
        // version and schema failures below clear it.
        if (!_acceptLinkedDashboardMessages)
        {
            _diagnostics.Trace("LinkedDashboardSnapshotRejected:InactiveDocument");
            return;
        }

        if (!_navigationValidator.HasTrustedOrigin(source))
        {
            _diagnostics.Trace("LinkedDashboardSnapshotRejected:UntrustedSource");
            return;
        }

        // The version must be an integer number equal to 1. For example, 1.5, the string "1" or 2
        // all clear the snapshot.
        if (!root.TryGetProperty("version", out var versionElement) ||
            versionElement.ValueKind != System.Text.Json.JsonValueKind.Number ||
            !versionElement.TryGetInt32(out var version) ||
            version != LinkedDashboardsMessageVersion)
        {
            // The receipt generation is passed so that a clear from a stale message is skipped
            // rather than wiping the newer page's snapshot.
            ClearSnapshot(
                "LinkedDashboardSnapshotRejected:UnsupportedVersion",
                generation);
            return;
        }

        if (!root.TryGetProperty("dashboards", out var dashboardsElement) ||
            dashboardsElement.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            ClearSnapshot("LinkedDashboardSnapshotRejected:InvalidSchema", generation);
            return;
        }

        if (!TryParseSnapshot(dashboardsElement, out var parsed))
        {
            ClearSnapshot("LinkedDashboardSnapshotRejected:InvalidSchema", generation);
            return;
        }

        // Acceptance and generation are checked again before storing, so a snapshot received for
        // an earlier generation is traced as superseded rather than installed.
        if (_acceptLinkedDashboardMessages && generation == _generation)
        {
            _snapshot = parsed;
            _diagnostics.Trace(
                parsed.IsEmpty
                    ? "LinkedDashboardSnapshotAccepted:Empty"
                    : $"LinkedDashboardSnapshotAccepted:Count={parsed.Dashboards.Count}");
        }
        else
        {
            _diagnostics.Trace("LinkedDashboardSnapshotIgnored:Superseded");
        }
    }

    private void HandleDetailMessage(
        string? source,
        string type,
        System.Text.Json.JsonElement root,
        int generation)
    {
        if (!_acceptLinkedDashboardMessages ||
            generation != _generation ||
            !_navigationValidator.HasTrustedOrigin(source) ||
            _detailSink is null)
        {
            _diagnostics.Trace("DetailFlyoutMessageRejected");
            return;
        }

        if (type == DetailHideMessageType)
        {
            // An invalid hide message is dropped with no trace, unlike an invalid show message.
            if (AgentDashboardDetailMessageParser.IsValidHide(root))
            {
                _detailSink.Hide();
            }

            return;
        }

        if (!AgentDashboardDetailMessageParser.TryParseShow(root, out var request))
        {
            _diagnostics.Trace("DetailFlyoutMessageRejected:InvalidSchema");
            return;
        }

        _detailSink.Show(request!);
    }

    private bool TryParseSnapshot(
        System.Text.Json.JsonElement dashboardsElement,
        out AgentDashboardLinkedDashboardSnapshot snapshot)
    {
        snapshot = AgentDashboardLinkedDashboardSnapshot.Empty;

        // The count is checked before any entry is read or the list is allocated.
        if (dashboardsElement.GetArrayLength() > MaxDashboardCount)
        {
            return false;
        }

        var dashboards = new List<AgentDashboardLinkedDashboardItem>(
            dashboardsElement.GetArrayLength());
        var seenDashboardIds = new HashSet<int>();

        foreach (var dashboardElement in dashboardsElement.EnumerateArray())
        {
            // Any single bad entry fails the whole snapshot. Each entry must be an object with an
            // id that fits in Int64 and is accepted by DashboardNavigationRequest.TryCreate, plus
            // a string displayName.
            if (dashboardElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !dashboardElement.TryGetProperty("id", out var idElement) ||
                idElement.ValueKind != System.Text.Json.JsonValueKind.Number ||
                !idElement.TryGetInt64(out var rawDashboardId) ||
                !DashboardNavigationRequest.TryCreate(rawDashboardId, out var navigationRequest) ||
                !dashboardElement.TryGetProperty("displayName", out var displayNameElement) ||
                displayNameElement.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                return false;
            }

            var displayName = displayNameElement.GetString();
            if (displayName is null)
            {
                return false;
            }

            // Trimmed before validation, so "  Sales " is stored as "Sales" and a whitespace-only
            // name fails.
            displayName = displayName.Trim();
            if (string.IsNullOrWhiteSpace(displayName) ||
                displayName.Length > MaxDisplayNameLength ||
                displayName.Any(char.IsControl))
            {
                return false;
            }

            // Duplicates do not fail the snapshot: the first occurrence wins and later ones are
            // skipped. For example, ids [7, 3, 7] yield two items, 7 then 3.
            if (seenDashboardIds.Add(navigationRequest!.DashboardId))
            {
                dashboards.Add(new AgentDashboardLinkedDashboardItem(
                    navigationRequest.DashboardId,
                    displayName));
            }
        }

        snapshot = AgentDashboardLinkedDashboardSnapshot.From(dashboards);
        return true;
    }

    private void ClearSnapshot(string stage, int? requiredGeneration = null)
    {
        // With no required generation the clear is unconditional. With one that no longer matches
        // the current generation, the clear is skipped.
        if (requiredGeneration is { } expectedGeneration && expectedGeneration != _generation)
        {
            _diagnostics.Trace("LinkedDashboardSnapshotIgnored:Superseded");
            return;
        }

        _snapshot = AgentDashboardLinkedDashboardSnapshot.Empty;
        _diagnostics.Trace(stage);
    }

    /// <summary>
    /// Stops accepting trusted-page messages, dismisses the detail flyout and clears the
    /// current snapshot without advancing the navigation generation.
    /// </summary>
    public void InvalidateTrustedContext()
    {
        if (_disposed)
        {
            return;
        }

        // The generation is left unchanged, so a later CompleteNavigation carrying the current
        // navigation id can turn acceptance back on.
        _acceptLinkedDashboardMessages = false;
        _detailSink?.Dismiss();
        ClearSnapshot("LinkedDashboardSnapshotCleared");
    }

    /// <summary>Final handler retirement; synchronous and safe during WebView teardown.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so every public method called during or after teardown returns early.
        _disposed = true;
        _hostMessageSender = null;
        _detailSink?.Dismiss();
        _detailSink = null;
        _acceptLinkedDashboardMessages = false;
        // Snapshot stays readable after disposal and reports Empty.
        ClearSnapshot("LinkedDashboardSnapshotCleared");
    }
}
