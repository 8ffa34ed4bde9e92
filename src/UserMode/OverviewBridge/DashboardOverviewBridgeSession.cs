/*
 * The state of the bridge between MainWindow and its overview page. A navigation that begins ends
 * readiness and opens a new generation; the page becomes ready only when that same navigation
 * completes successfully on the trusted overview route. Invalidate ends readiness and opens a new
 * generation, so results of earlier requests are dropped; Dispose does so for good. Page messages
 * count only when both their source and the document are the trusted overview route: a message that
 * does not parse is ignored, and a well-formed request that cannot be served now is answered
 * Rejected at once.
 */
using System.Text.Json;
using AgentDashboard.UserMode.SettingsBridge;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewBridgeSession : IDisposable
{
    private readonly IDashboardOverviewBridgeHandler _handler;
    private readonly DashboardOverviewReadinessPolicy _readinessPolicy;
    private readonly DesktopSettingsOpenRequestParser _settingsParser = new();
    // The lifecycle manager invalidates from authentication events, which may come off the UI thread.
    private readonly object _sync = new();
    private ulong? _navigationId;
    private long _generation;
    private bool _isReady;
    private bool _disposed;

    public DashboardOverviewBridgeSession(IDashboardOverviewBridgeHandler handler, DashboardOverviewReadinessPolicy readinessPolicy)
    {
        _handler = handler;
        _readinessPolicy = readinessPolicy;
    }

    public bool IsReady
    {
        get
        {
            lock (_sync)
            {
                return _isReady;
            }
        }
    }

    public long Generation
    {
        get
        {
            lock (_sync)
            {
                return _generation;
            }
        }
    }

    public bool IsCurrentGeneration(long generation)
    {
        lock (_sync)
        {
            return _isReady && _generation == generation;
        }
    }

    public void BeginNavigation(ulong navigationId)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _navigationId = navigationId;
            _isReady = false;
            _generation++;
        }
    }

    public bool CompleteNavigation(ulong navigationId, string? uriString, bool isSuccess, bool isCancelled)
    {
        lock (_sync)
        {
            if (_disposed || _navigationId != navigationId || !isSuccess || isCancelled ||
                !_readinessPolicy.IsTrustedOverviewRoute(uriString))
            {
                return false;
            }

            _isReady = true;
            return true;
        }
    }

    public void Invalidate()
    {
        lock (_sync)
        {
            // Forgetting the navigation keeps one begun before the invalidation from making the
            // session ready again.
            _navigationId = null;
            _isReady = false;
            _generation++;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
        }

        Invalidate();
    }

    public string CreateReadyMessage()
    {
        return JsonSerializer.Serialize(new
        {
            type = DashboardOverviewBridgeContract.DesktopReadyType,
            version = DashboardOverviewBridgeContract.Version
        });
    }

    public string CreateSettingsReadyMessage() => DesktopSettingsBridgeMessages.Ready();

    public bool TryPrepareOpen(string? source, string? documentUri, string? messageJson, bool userModeActive, IDashboardRouteFactory routeFactory,
        out DashboardOverviewOpenRequest? request, out Uri? routeUri, out string? immediateResponse)
    {
        request = null;
        routeUri = null;
        immediateResponse = null;
        if (messageJson is null ||
            !IsTrustedSender(source, documentUri) ||
            !_handler.TryParseOpenRequest(messageJson, out var parsed))
        {
            return false;
        }

        if (!IsReady || !userModeActive)
        {
            immediateResponse = _handler.CreateOpenResult(parsed, DashboardOverviewOpenOutcome.Rejected);
            return true;
        }

        request = parsed;
        routeUri = routeFactory.Build(parsed.WindowKey);
        return true;
    }

    public string Complete(DashboardOverviewOpenRequest request, DashboardOverviewOpenOutcome outcome, long generation) =>
        _handler.CreateOpenResult(request, outcome);

    public bool TryPrepareSettingsOpen(string? source, string? documentUri, string? messageJson, bool userModeActive,
        out DesktopSettingsOpenRequest? request, out string? immediateResponse)
    {
        request = null;
        immediateResponse = null;
        if (messageJson is null ||
            !IsTrustedSender(source, documentUri) ||
            !_settingsParser.TryParse(messageJson, out var parsed))
        {
            return false;
        }

        if (!IsReady || !userModeActive)
        {
            immediateResponse = DesktopSettingsBridgeMessages.Result(parsed!, DesktopSettingsOpenOutcome.Rejected);
            return true;
        }

        request = parsed;
        return true;
    }

    public string CompleteSettings(DesktopSettingsOpenRequest request, DesktopSettingsOpenOutcome outcome, long generation) =>
        DesktopSettingsBridgeMessages.Result(request, outcome);

    private bool IsTrustedSender(string? source, string? documentUri) =>
        _readinessPolicy.IsTrustedOverviewRoute(source) &&
        _readinessPolicy.IsTrustedOverviewRoute(documentUri);
}
