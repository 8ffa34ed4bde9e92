/*
 * The stand-in service's pages (part of the stand-in, not of the product), written for the
 * desktop's WebView2 bridge: the overview posts open-dashboard and desktop-settings requests and
 * shows what comes back, an agent dashboard posts its linked dashboards, notifications and the
 * detail flyout once the desktop bridge is ready, and a regular dashboard offers its figures as a
 * CSV download.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElribexService;

public static class Pages
{
    public static IResult Overview(string tenant, IReadOnlyList<Dashboard> dashboards) => Page(
        "Agent dashboards",
        $"""
        <h1>Dashboards of {Encode(tenant)}</h1>
        <p id="bridge">Waiting for the desktop bridge.</p>
        <table>{string.Concat(dashboards.Select(OverviewRow))}</table>
        <p><button id="settings" disabled>Desktop settings</button> <span id="settings-state">Waiting for the settings bridge.</span></p>
        """,
        null,
        """
        const pending = new Map();
        const settings = document.getElementById('settings');
        function request(message, label) {
          pending.set(message.requestId, label);
          post(message);
          log(label + ': requested');
        }
        for (const button of document.querySelectorAll('button[data-kind]')) {
          button.onclick = () => request({ type: 'dashboardOverviewOpenDashboard', version: 1, requestId: uuid(),
            dashboardKind: button.dataset.kind, dashboardId: Number(button.dataset.id) }, button.dataset.name);
        }
        settings.onclick = () => request({ type: 'desktopSettingsOpenRequest', version: 1, requestId: uuid() }, 'Desktop settings');
        bridge?.addEventListener('message', event => {
          const message = event.data;
          switch (message.type) {
            case 'dashboardOverviewDesktopBridgeReady':
              document.getElementById('bridge').textContent = 'Desktop bridge ready.';
              document.querySelectorAll('button[data-kind]').forEach(button => button.disabled = false);
              break;
            case 'desktopSettingsBridgeReady':
              settings.disabled = false;
              document.getElementById('settings-state').textContent = 'Settings bridge ready.';
              break;
            case 'dashboardOverviewOpenDashboardResult':
            case 'desktopSettingsOpenResult':
              log((pending.get(message.requestId) ?? message.requestId) + ': ' + message.outcome);
              pending.delete(message.requestId);
              break;
            case 'dashboardOverviewOpenWindowsSnapshot':
              document.querySelectorAll('td[id^="open-"]').forEach(cell => cell.textContent = '');
              for (const open of message.windows) {
                const cell = document.getElementById('open-' + open.dashboardKind + '-' + open.dashboardId);
                if (cell) cell.textContent = 'open';
              }
              break;
          }
        });
        """);

    public static IResult Agent(string tenant, Dashboard dashboard, IReadOnlyList<Dashboard> linked) => Page(
        dashboard.Name,
        $"""
        <h1>{Encode(dashboard.Name)}</h1>
        {Table(dashboard.Rows)}
        <p><button id="notify" disabled>Notify</button> <button id="show" disabled>Show detail</button> <button id="hide" disabled>Hide detail</button></p>
        <p id="pin"></p>
        <p>Linked: {string.Join(", ", linked.Select(other => $"<a href=\"/dashboards/{other.Id}?tenant={Uri.EscapeDataString(tenant)}\" target=\"_blank\">{Encode(other.Name)}</a>"))}</p>
        """,
        new { name = dashboard.Name, rows = dashboard.Rows, linked = linked.Select(other => new { id = other.Id, displayName = other.Name }) },
        """
        const statusColors = { Available: '#1E7F3C', Busy: '#B3261E', Away: '#8A6100' };
        let detailId;
        bridge?.addEventListener('message', event => {
          const message = event.data;
          if (message.type === 'agentDashboardDesktopBridgeReady') {
            post({ type: 'agentDashboardLinkedDashboards', version: 1, dashboards: page.linked });
            document.querySelectorAll('button').forEach(button => button.disabled = false);
            log('Desktop bridge ready; linked dashboards sent.');
          } else if (message.type === 'agentDashboardDetailPinState') {
            document.getElementById('pin').textContent = message.isPinned ? 'Detail pinned.' : 'Detail not pinned.';
          }
        });
        document.getElementById('notify').onclick = () => {
          const available = page.rows.filter(row => row[1] === 'Available').length;
          post({ type: 'notification', title: page.name, body: available + ' of ' + page.rows.length + ' agents available' });
        };
        document.getElementById('show').onclick = event => {
          const anchor = event.target.getBoundingClientRect();
          const dark = matchMedia('(prefers-color-scheme: dark)').matches;
          detailId = uuid();
          post({ type: 'agentDashboardDetailShow', version: 1, requestId: detailId,
            anchor: { x: anchor.x, y: anchor.y, width: anchor.width, height: anchor.height },
            title: page.name, theme: dark ? 'dark' : 'light',
            columns: [{ id: 'agent', name: 'Agent' }, { id: 'status', name: 'Status' }],
            rows: page.rows.map((row, index) => ({ id: String(index + 1), cells: [
              { text: row[0], backgroundColor: dark ? '#202020' : '#FFFFFF', textColor: dark ? '#FFFFFF' : '#000000' },
              { text: row[1], backgroundColor: statusColors[row[1]], textColor: '#FFFFFF' }] })) });
        };
        document.getElementById('hide').onclick = () => post({ type: 'agentDashboardDetailHide', version: 1, requestId: detailId });
        """);

    public static IResult Regular(Dashboard dashboard) => Page(
        dashboard.Name,
        $"""
        <h1>{Encode(dashboard.Name)}</h1>
        {Table(dashboard.Rows)}
        <p><a id="download" download="{Encode(dashboard.Name.ToLowerInvariant().Replace(' ', '-'))}.csv">Download CSV</a></p>
        """,
        new { rows = dashboard.Rows },
        """
        const csv = [['Figure', 'Value'], ...page.rows].map(row => row.map(cell => '"' + cell.replaceAll('"', '""') + '"').join(',')).join('\r\n');
        document.getElementById('download').href = URL.createObjectURL(new Blob([csv], { type: 'text/csv' }));
        """);

    private static string OverviewRow(Dashboard dashboard) =>
        $"<tr><td>{Encode(dashboard.Name)}</td><td>{dashboard.Kind}</td><td id=\"open-{dashboard.Kind}-{dashboard.Id}\"></td>" +
        $"<td><button data-kind=\"{dashboard.Kind}\" data-id=\"{dashboard.Id}\" data-name=\"{Encode(dashboard.Name)}\" disabled>Open</button></td></tr>";

    private static string Table(string[][] rows) =>
        "<table>" + string.Concat(rows.Select(row => "<tr>" + string.Concat(row.Select(cell => $"<td>{Encode(cell)}</td>")) + "</tr>")) + "</table>";

    private static string Encode(string text) => HtmlEncoder.Default.Encode(text);

    // The JSON serializer escapes <, > and &, so the data cannot end the script element.
    private static IResult Page(string title, string body, object? data, string script) => Results.Content(
        $$"""
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        <title>{{Encode(title)}}</title>
        <style>
        :root { color-scheme: light dark; font-family: "Segoe UI", sans-serif; font-size: 14px; }
        td { padding: 2px 8px; }
        </style>
        </head>
        <body>
        {{body}}
        <ul id="log"></ul>
        <script>
        const page = {{JsonSerializer.Serialize(data)}};
        const bridge = window.chrome && window.chrome.webview;
        const post = message => bridge.postMessage(message);
        const uuid = () => '10000000-1000-4000-8000-100000000000'.replace(/[018]/g,
          digit => (digit ^ crypto.getRandomValues(new Uint8Array(1))[0] & 15 >> digit / 4).toString(16));
        function log(text) {
          const item = document.createElement('li');
          item.textContent = text;
          document.getElementById('log').prepend(item);
        }
        if (!bridge) log('The desktop bridge is missing: this page is meant for Agent Dashboard.');
        {{script}}
        </script>
        </body>
        </html>
        """,
        "text/html; charset=utf-8");
}
