/*
 * Hosts the agent dashboard page in a WebView2 control inside a bar window docked to a screen
 * edge. The constructor restores the dock edge and monitor from saved settings and attaches the
 * WebView2 event handlers that run once the core is ready. OnContentRendered creates that core and
 * loads url, which ActivateAsync sets beforehand or navigates to directly once the window is
 * loaded. Context-menu choices go through SetDockMode, SetMonitor and SetColorScheme; each applies
 * its change and at once saves the one shared Settings object. Leaving the dashboard path, or a
 * failed navigation, hands control back to MainWindow through the navigation service.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Toolkit.Uwp.Notifications;
using AgentDashboard.Preferences;

namespace AgentDashboard
{
    public partial class BarWindow : AppBarWindow, IActivatable
    {
        private readonly IConfiguration _configuration;
        private readonly NavigationService _navigationService;
        private readonly SettingsManager _settingsManager;
        /// <summary>
        /// Read once at construction and changed in place by every setter, which then writes the
        /// whole object back, so this instance is the source of the saved preferences.
        /// </summary>
        private readonly Settings _settings;

        /// <summary>
        /// Bar thickness in pixels: this height is used when docked top or bottom, and the width
        /// below when docked left or right (see SetDockMode).
        /// </summary>
        int appHeight = 60;
        int appWidth = 120;

        /// <summary>
        /// Set by ActivateAsync and read by OnContentRendered, so it must hold an absolute URI
        /// before content is rendered, or the Uri constructor there throws.
        /// </summary>
        public string url;

        public BarWindow(IConfiguration configuration, NavigationService navigationService, SettingsManager settingsManager)
        {
            _configuration = configuration;
            _navigationService = navigationService;
            _settingsManager = settingsManager;
            _settings = _settingsManager.GetSettings();

            InitializeComponent();

            // Applies the saved edge (Top when nothing was saved) and also saves settings, so the
            // settings file exists after the first window is built.
            SetDockMode(_settings.AgentDashboard.DockMode);

            Loaded += BarWindow_Loaded;

            // Sorted left to right, then top to bottom, so the fallback is the leftmost display;
            // the Display menu uses the same order.
            var monitors = MonitorInfo.GetAllMonitors().OrderBy(o => o.ViewportBounds.Left).ThenBy(o => o.ViewportBounds.Top).ToArray();
            var defaultMonitor = monitors.FirstOrDefault();
            // A saved monitor ID that matches no connected display is ignored, and the fallback
            // stays.
            if (_settings.AgentDashboard.PreferredMonitor != null)
            {
                var preferredMonitor = monitors.FirstOrDefault(x => x.DeviceId == _settings.AgentDashboard.PreferredMonitor);
                if (preferredMonitor != null)
                {
                    defaultMonitor = preferredMonitor;
                }
            }
            Monitor = defaultMonitor;

            // Together with the body restyle on DOMContentLoaded, this lets the window background
            // show through the page.
            webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;

            // Runs when EnsureCoreWebView2Async in OnContentRendered completes; CoreWebView2 is
            // null before then, so all core event wiring has to live here.
            webView.CoreWebView2InitializationCompleted += (sender, args) =>
            {
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                // With the built-in error page off, a failed load shows nothing itself; the
                // NavigationCompleted handler below returns to MainWindow instead.
                webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;

                webView.CoreWebView2.WebMessageReceived += (_, e) =>
                {
                    if (e.WebMessageAsJson == null)
                    {
                        return;
                    }

                    // The page must post a flat JSON object of string values, for example type
                    // "notification" with title and body keys; a message without a type key is
                    // dropped.
                    var data = JsonSerializer.Deserialize<Dictionary<string, string>>(e.WebMessageAsJson);
                    if (data == null || !data.TryGetValue("type", out string? type))
                    {
                        return;
                    }

                    if (type == "notification")
                    {
                        var title = data["title"];
                        var body = data["body"];

                        // Shows the page's title and body as the two text lines of a Windows
                        // toast.
                        new ToastContentBuilder()
                            .AddText(title)
                            .AddText(body)
                            .Show();
                    }
                };

                webView.CoreWebView2.ContextMenuRequested += (_, e) =>
                {
                    var menuItems = e.MenuItems;
                    // The deferral keeps WebView2 waiting until the WPF menu closes, and Handled
                    // stops the browser's own menu, so only the WPF one appears.
                    var deferral = e.GetDeferral();

                    e.Handled = true;

                    var cm = new ContextMenu();

                    // Completing on Closed releases WebView2 whether an item was clicked or the
                    // menu was dismissed.
                    cm.Closed += (_, _) => deferral.Complete();

                    PopulateContextMenu(cm);

                    cm.IsOpen = true;
                };

                webView.CoreWebView2.DOMContentLoaded += async (_, _) =>
                {
                    // Makes the body transparent and scrollable while an injected style hides
                    // WebKit scrollbars, so content can scroll inside the thin bar without visible
                    // bars.
                    await webView.ExecuteScriptAsync(@"document.querySelector('body').style.backgroundColor='transparent';");
                    await webView.ExecuteScriptAsync(@"document.querySelector('body').style.overflow='scroll';" +
                        @"var style=document.createElement('style');" +
                        @"style.type='text/css';" +
                        @"style.innerHTML='::-webkit-scrollbar{display:none}';" +
                        @"document.getElementsByTagName('body')[0].appendChild(style)");
                };

                webView.CoreWebView2.SourceChanged += async (_, _) =>
                {
                    string url = webView.Source.ToString();
                    // Any page whose URL lacks the /agent-dashboards/ segment returns to
                    // MainWindow; dashboard URLs, such as base/agent-dashboards/app/a1?tenant=t1,
                    // are saved as the last opened page.
                    if (!url.Contains("/agent-dashboards/"))
                    {
                        await _navigationService.ShowAsync<MainWindow>();
                        return;
                    }
                    SetLastOpenedUri(url);
                };

                webView.CoreWebView2.NavigationCompleted += async (_, e) =>
                {
                    // Any unsuccessful navigation falls back to MainWindow.
                    if (!e.IsSuccess)
                    {
                        await _navigationService.ShowAsync<MainWindow>();
                    }
                };
            };
        }

        /// <summary>
        /// Each call rewrites the whole settings file.
        /// </summary>
        private void SetLastOpenedUri(string uri)
        {
            _settings.LastOpenedUri = uri;
            _settingsManager.SaveSettings(_settings);
        }

        /// <summary>
        /// Left and right docks set the bar width to appWidth (120); top and bottom set its height
        /// to appHeight (60). The new edge is saved at once.
        /// </summary>
        private void SetDockMode(AppBarDockMode dockMode)
        {
            if (dockMode == AppBarDockMode.Left || dockMode == AppBarDockMode.Right)
            {
                DockedWidthOrHeight = appWidth;
            }
            else
            {
                DockedWidthOrHeight = appHeight;
            }

            DockMode = dockMode;

            _settings.AgentDashboard.DockMode = dockMode;
            _settingsManager.SaveSettings(_settings);
        }

        /// <summary>
        /// Saves the monitor's DeviceId, the key the constructor matches on the next start.
        /// </summary>
        private void SetMonitor(MonitorInfo monitor)
        {
            Monitor = monitor;

            _settings.AgentDashboard.PreferredMonitor = monitor.DeviceId;
            _settingsManager.SaveSettings(_settings);
        }

        private void SetColorScheme(ColorScheme colorScheme)
        {
            Styling.ApplyApplicationTheme(colorScheme);
            // The cast maps by numeric value onto WebView2's Auto, Light and Dark, so ColorScheme
            // must keep that member order.
            webView.CoreWebView2.Profile.PreferredColorScheme = (CoreWebView2PreferredColorScheme)colorScheme;

            _settings.AgentDashboard.ColorScheme = colorScheme;
            _settingsManager.SaveSettings(_settings);
        }

        protected override async void OnContentRendered(EventArgs e)
        {
            // The WebView2 user data folder goes under the app's own local application data
            // folder, so cookies and saved passwords persist across runs.
            var userLocalAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elribex", "AgentDashboard", "WebView2");

            var env = await CoreWebView2Environment.CreateAsync(null, userLocalAppDataPath);
            await webView.EnsureCoreWebView2Async(env);

            // The initialization handlers were attached in the constructor, so they are already in
            // place when this first navigation starts.
            webView.Source = new Uri(url);
        }

        /// <summary>
        /// Builds the menu fresh on every right-click, so the check marks match the current
        /// DockMode, Monitor and ColorScheme; the inner braces only scope each section's locals.
        /// </summary>
        private void PopulateContextMenu(ItemsControl cm)
        {
            {
                var positionTopMenu = new MenuItem()
                {
                    Header = AgentDashboard.Resources.Strings.position_top,
                    IsCheckable = true,
                    IsChecked = DockMode == AppBarDockMode.Top
                };
                positionTopMenu.Click += (_, _) => SetDockMode(AppBarDockMode.Top);

                var positionBottomMenu = new MenuItem() { Header = AgentDashboard.Resources.Strings.position_bottom, IsCheckable = true, IsChecked = DockMode == AppBarDockMode.Bottom };
                positionBottomMenu.Click += (_, _) => SetDockMode(AppBarDockMode.Bottom);

                var positionLeftMenu = new MenuItem() { Header = AgentDashboard.Resources.Strings.position_left, IsCheckable = true, IsChecked = DockMode == AppBarDockMode.Left };
                positionLeftMenu.Click += (_, _) => SetDockMode(AppBarDockMode.Left);

                var positionRightMenu = new MenuItem() { Header = AgentDashboard.Resources.Strings.position_right, IsCheckable = true, IsChecked = DockMode == AppBarDockMode.Right };
                positionRightMenu.Click += (_, _) => SetDockMode(AppBarDockMode.Right);

                var positionsMenu = new MenuItem()
                {
                    Header = AgentDashboard.Resources.Strings.position
                };

                positionsMenu.Items.Add(positionTopMenu);
                positionsMenu.Items.Add(positionBottomMenu);
                positionsMenu.Items.Add(positionLeftMenu);
                positionsMenu.Items.Add(positionRightMenu);

                cm.Items.Add(positionsMenu);
            }
            
            {
                var displayMenu = new MenuItem() { Header = AgentDashboard.Resources.Strings.display };

                // Enumerated again on each open, so newly attached displays appear; each item is
                // labelled with its raw DeviceId.
                var monitors = MonitorInfo.GetAllMonitors().OrderBy(o => o.ViewportBounds.Left).ThenBy(o => o.ViewportBounds.Top).ToArray();
                for (int i = 0; i < monitors.Length; i++)
                {
                    var monitor = monitors[i];
                    var displayItem = new MenuItem() { Header = monitor.DeviceId, IsCheckable = true, IsChecked = Monitor.DeviceId == monitor.DeviceId };
                    // monitor is declared inside the loop, so each handler captures its own
                    // display.
                    displayItem.Click += (_, _) => SetMonitor(monitor);
                    displayMenu.Items.Add(displayItem);
                }
                cm.Items.Add(displayMenu);
            }

            {
                var themeAuto = new MenuItem()
                {
                    Header = AgentDashboard.Resources.Strings.app_theme_auto, 
                    IsCheckable = true, 
                    IsChecked = _settings.AgentDashboard.ColorScheme == ColorScheme.Auto
                };
                themeAuto.Click += (_, _) => SetColorScheme(ColorScheme.Auto);

                var themeLight = new MenuItem() { Header = AgentDashboard.Resources.Strings.app_theme_light, IsCheckable = true, IsChecked = _settings.AgentDashboard.ColorScheme == ColorScheme.Light };
                themeLight.Click += (_, _) => SetColorScheme(ColorScheme.Light);

                var themeDark = new MenuItem() { Header = AgentDashboard.Resources.Strings.app_theme_dark, IsCheckable = true, IsChecked = _settings.AgentDashboard.ColorScheme == ColorScheme.Dark };
                themeDark.Click += (_, _) => SetColorScheme(ColorScheme.Dark);

                var colorSchemesMenu = new MenuItem()
                {
                    Header = AgentDashboard.Resources.Strings.app_theme
                };

                colorSchemesMenu.Items.Add(themeAuto);
                colorSchemesMenu.Items.Add(themeLight);
                colorSchemesMenu.Items.Add(themeDark);

                cm.Items.Add(colorSchemesMenu);
            }

            {
                var mainMenuItem = new MenuItem() { Header = AgentDashboard.Resources.Strings.main_menu } ;
                // Hands control back to MainWindow, while the exit item below only closes this
                // window.
                mainMenuItem.Click += async (_, _) => await _navigationService.ShowAsync<MainWindow>();
                cm.Items.Add(mainMenuItem);
            }

            {
                var exitMenuItem = new MenuItem() { Header = AgentDashboard.Resources.Strings.exit };
                exitMenuItem.Click += (_, _) => Close();
                cm.Items.Add(exitMenuItem);
            }
        }

        private void BarWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The window handle exists only once the window is loaded, so the WndProc message hook
            // is attached here rather than in the constructor.
            var handle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(handle)!.AddHook(WndProc);
        }

        private void btClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btMinimize_Click(object sender, RoutedEventArgs e)
        {
            // Shows the window in the taskbar on minimize so it can be restored from there.
            ShowInTaskbar = true;
            WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// One string argument is used as the full URL; two strings are read as tenant, then app,
        /// giving configured-base/agent-dashboards/app/{app}?tenant={tenant}, so t1 and a1 give
        /// base/agent-dashboards/app/a1?tenant=t1. Any other shape keeps the previous url.
        /// </summary>
        public Task ActivateAsync(params object[] args)
        {
            if (args.Length == 1)
            {
                if (args[0] is string targetUrl)
                {
                    url = targetUrl;
                }
            }
            
            if(args.Length == 2)
            {
                if (args[0] is string tenant)
                {
                    if (args[1] is string app)
                    {
                        url = $"{_configuration["ElribexConnectUrl"]}/agent-dashboards/app/{app}?tenant={tenant}";
                    }
                }
            }

            // Before load, the URL waits for OnContentRendered; once loaded, the page navigates at
            // once.
            if (IsLoaded)
            {
                webView.CoreWebView2.Navigate(url);
            }

            return Task.CompletedTask;
        }
    }
}
