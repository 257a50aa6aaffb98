/*
 * Hosts an online web page in an embedded WebView2 control that is confined to one HTTPS host,
 * port and path prefix, and shows a fallback panel with a retry button when loading fails. The
 * constructor only builds the layout. WebView2 setup waits for the first Loaded event, then
 * applies settings, navigation filters and permission denial before navigating. A closed flag, set
 * by the Closed handler and checked after each await, stops setup and UI updates once the window
 * is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using BrasaRix.Runtime;

namespace BrasaRix.Desktop;

/// <summary>WebView2 host for the online Transit Manager.</summary>
internal sealed class TransitManagerOnlineWindow : LabWindow {
	internal readonly Microsoft.Web.WebView2.Wpf.WebView2 Browser = new();
	internal static readonly Uri Address = new("https://studio-portal.example/transit-manager/");
	private readonly CoreWebView2Environment? environment;
	private readonly StackPanel unavailable = new() { Margin = new Thickness(24), Visibility = Visibility.Collapsed };
	private bool closed;

	internal TransitManagerOnlineWindow(string? modulePath = null, CoreWebView2Environment? environment = null) {
		this.environment = environment;
		StudioTheme.Apply(this);
		Title = "Transit Manager";
		Width = 1440;
		Height = 920;
		MinWidth = 1000;
		MinHeight = 680;
		if (modulePath == null) WindowState = WindowState.Maximized;

		var host = new Grid();
		host.Children.Add(Browser);
		host.Children.Add(unavailable);
		Content = host;

		unavailable.Children.Add(new TextBlock { Text = "Transit Manager online non è raggiungibile. Controlla la connessione e riprova.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
		var retry = new Button { Content = "Riprova", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 8, 16, 8) };
		retry.Click += (_, _) => {
			unavailable.Visibility = Visibility.Collapsed;
			Browser.Visibility = Visibility.Visible;
			// If setup failed before a core existed, retry reruns the whole setup instead of
			// navigating.
			if (Browser.CoreWebView2 == null) { Initialize(null, new RoutedEventArgs()); return; }
			Browser.CoreWebView2?.Navigate(Address.AbsoluteUri);
		};
		unavailable.Children.Add(retry);
		ModuleHeader.Attach(this, "observatory");

		Loaded += Initialize;
		Closed += (_, _) => {
			closed = true;
			Browser.Dispose();
		};
	}

	internal static bool Allowed(Uri uri) =>
		uri.Scheme == Uri.UriSchemeHttps &&
		uri.Host == Address.Host &&
		uri.Port == Address.Port &&
		string.IsNullOrEmpty(uri.UserInfo) &&
		uri.AbsolutePath.StartsWith(Address.AbsolutePath, StringComparison.Ordinal);

	private async void Initialize(object? sender, RoutedEventArgs e) {
		// Unsubscribing means only the first Loaded event runs setup; the retry button calls this
		// method directly.
		Loaded -= Initialize;
		try {
			var preview = environment ?? await CoreWebView2Environment.CreateAsync(
				userDataFolder: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"Sample Vendor", "BrasaRix", "TransitManagerOnlineWebView2"));
			// The window may close during the await, and Browser is disposed then, so the method
			// stops here.
			if (closed) return;
			await Browser.EnsureCoreWebView2Async(preview);
			if (closed) return;

			var core = Browser.CoreWebView2;
			core.Settings.IsStatusBarEnabled = false;
			core.Settings.AreHostObjectsAllowed = false;
			core.Settings.IsWebMessageEnabled = false;
			core.Settings.IsBuiltInErrorPageEnabled = false;
			core.NavigationStarting += (_, args) => {
				// Blocked navigations are cancelled. Only user-initiated HTTPS ones go to the
				// system browser. If parsing failed, uri is null and the check is false.
				if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && Allowed(uri)) return;
				args.Cancel = true;
				if (args.IsUserInitiated && uri?.Scheme == Uri.UriSchemeHttps) OpenBrowser(uri);
			};
			core.NewWindowRequested += (_, args) => {
				// Marking the request handled keeps any popup out of the control.
				args.Handled = true;
				if (args.IsUserInitiated && Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps) OpenBrowser(uri);
			};
			core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
			core.NavigationCompleted += (_, args) => {
				if (closed) return;
				// Cancelled navigations, including those cancelled by the filter above, leave the
				// current view unchanged.
				if (!args.IsSuccess && args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
				unavailable.Visibility = args.IsSuccess ? Visibility.Collapsed : Visibility.Visible;
				Browser.Visibility = args.IsSuccess ? Visibility.Visible : Visibility.Collapsed;
			};
			// The script is added before the first navigation so it runs in every document loaded
			// afterwards.
			await core.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('DOMContentLoaded',()=>{document.documentElement.dataset.managerLocal='true';},{once:true});");
			await ApplicationZoomSettings.AttachBrowserAsync(Browser);
			Browser.Source = Address;
		} catch (Exception ex) {
			Trace.TraceWarning("Transit Manager online opening failed: {0}", ex.Message);
			if (closed) return;
			Browser.Visibility = Visibility.Collapsed;
			unavailable.Visibility = Visibility.Visible;
		}
	}

	private static void OpenBrowser(Uri uri) {
		try {
			Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
		} catch (Exception ex) {
			Trace.TraceWarning("Transit Manager browser opening failed: {0}", ex.Message);
		}
	}

	internal static int RunStandalone() {
		using var _ = StandaloneDesktopSession.Register();
		var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
		// Run blocks until the main window closes, then the session registration is disposed.
		app.Run(new TransitManagerOnlineWindow());
		return 0;
	}
}
