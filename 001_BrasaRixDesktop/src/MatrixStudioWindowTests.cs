/*
 * Builds a throwaway project on disk with 40 zones and a two-layer matrix run, opens the native
 * matrix window on it, and drives that window through paging, search, layer switching and map
 * selection, asserting what the grid shows at each step. The asynchronous window work runs on the
 * current dispatcher: Complete and ClickAndWait pump nested dispatcher frames until each request
 * settles. Any failed Check throws, so Run returns 0 only when every assertion holds. It also
 * renders both module windows to PNG files in the run folder.
 */
namespace BrasaRix.Desktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// <summary>Native WPF checks for the integrated matrix editor and viewer.</summary>
internal static class MatrixStudioWindowTests
{
	/// <summary>Runs an isolated WPF-hosted matrix UI check.</summary>
	internal static int Run(string parentDirectory)
	{
		// WPF windows and controls can only be created on a single-threaded apartment thread, so
		// this fails fast instead of failing inside a constructor.
		if(Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
			throw new InvalidOperationException("Matrix UI checks require the STA application entry point.");
		parentDirectory = Path.GetFullPath(parentDirectory);
		// The "N" GUID format gives 32 hex digits with no hyphens, so each run gets its own
		// folder; the folder and its renders are left in place.
		var root = Path.Combine(parentDirectory, "matrix-ui-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(root);
		var file = Path.Combine(root, "project");
		// Forty zones with ids z00 to z39 are more than one page of origins (36) and destinations
		// (20), so both paging directions have something to advance to.
		var zones = JsonSerializer.SerializeToElement(new {
			zones = Enumerable.Range(0, 40).Select(index => new {
				zone = new {
					id = "z" + index.ToString("00"),
					name = "Zone " + index.ToString("00")
				}
			}).ToArray()
		});
		var project = BrasaRixProjectStore.CreateAsync(file, "matrix-ui-test",
			"Matrix UI acceptance", zones).GetAwaiter().GetResult();
		var layers = JsonSerializer.SerializeToElement(new[]{
			new { id = "demand", name = "Daily demand", kind = "demand", unit = "people/day", missing = "zero" },
			new { id = "time", name = "Travel time", kind = "skim", unit = "minutes", missing = "missing" }
		});
		var runId = MatrixStore.BeginAsync(file, project.Revision, zones.GetProperty("zones"), layers).GetAwaiter().GetResult();
		// Row z00 mixes a value of 3, an unavailable cell, an explicit missing cell and a value of
		// 7 at z39, which sits outside the first destination page. The skim layer gets only z00 to
		// z00.
		List<object> cells = new() {
			new { layerId = "demand", i = 0, j = 1, value = 3d }, new { layerId = "demand", i = 0, j = 2, value = "unavailable" },
			new { layerId = "demand", i = 0, j = 3, value = "missing" }, new { layerId = "demand", i = 0, j = 39, value = 7d },
			new { layerId = "demand", i = 39, j = 0, value = 13d }, new { layerId = "time", i = 0, j = 0, value = 2d }
		};
		// Adds one entry for each of the 40 origins in both layers, 80 in all, each with j of -1
		// and the value "complete".
		foreach(var layer in new[]{ "demand", "time" })
			for(var index = 0; index < 40; index++)
				cells.Add(new { layerId = layer, i = index, j = -1, value = "complete" });
		MatrixStore.AppendAsync(file, runId, JsonSerializer.SerializeToElement(cells)).GetAwaiter().GetResult();
		MatrixStore.CompleteAsync(file, runId).GetAwaiter().GetResult();
		// The window's awaits must resume on this thread's dispatcher, which PumpUntil pumps. The
		// previous context is restored in the finally block.
		var synchronization = SynchronizationContext.Current;
		SynchronizationContext.SetSynchronizationContext(
			new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
		MatrixStudioWindow? window = null;
		try
		{
			string? selectedOrigin = null, selectedDestination = null;
			// The callback records the ids that the "show on map" action passes, so the test can
			// check their order.
			window = new MatrixStudioWindow(file, (origin, destination) => {
				selectedOrigin = origin;
				selectedDestination = destination;
			});
			Check(Descendants((DependencyObject)window.Content).OfType<TextBlock>().Any(text => text.Text == "Matrices"), "Matrix uses the shared module identity.");
			Check(ResultsResources.Read("module-theme.css")
				.Contains("--module-bg:var(--studio-caption,"),
				"The shared web theme consumes the application caption palette.");
			Check(((SolidColorBrush)ModuleHeader.Get(window).Caption.Background).Color ==
				(Color)ColorConverter.ConvertFromString(LabThemeSettings.Colour("matrix"))!,
				"Native Matrix uses the shared application caption palette.");
			Check(window.MatrixPage == "matrices", "Matrices starts at the demand inventory.");
			window.SelectMatrixPage("editor");
			Complete(window.RefreshCatalogAsync());
			Check(window.CurrentRunId == runId && window.CurrentSourceRevision == project.Revision,
				"Map selection provenance must identify the displayed run and its source revision.");
			var grid = Field<DataGrid>(window, "_grid");
			// 22 columns are 20 destinations plus the two frozen label and margin columns.
			Check(grid.Items.Count == 36 && grid.Columns.Count == 22,
				"The native surface must contain only 36 origins and 20 destinations plus frozen labels/margins.");
			Check(grid.FrozenColumnCount == 2 && grid.EnableRowVirtualization && grid.EnableColumnVirtualization,
				"Demand labels and margins are frozen, with both virtualization modes enabled.");
			// CellText indexes the row's cell list, not the grid columns. Cell 0 is z00 to z00
			// (never written; demand treats missing as zero), cell 2 is the unavailable cell and
			// cell 3 is the missing cell.
			Check(CellText(grid, 0, 0) == "0" && CellText(grid, 0, 2) == "N/A" && CellText(grid, 0, 3) == "—",
				"Known zero, unavailable and missing must remain distinguishable on screen.");
			// 3 to z01 plus 7 to z39 gives 10. The check only holds if the margin counts the
			// off-screen z39 cell and adds nothing for the unavailable and missing cells.
			Check(Property<string>(grid.Items[0], "MarginText").StartsWith("10"),
				"Origin margin must include destination 39 outside this window.");
			// Grid column 3 is the second destination, z01, because columns 0 and 1 are the frozen
			// label and margin.
			grid.SelectedCells.Add(new DataGridCellInfo(grid.Items[0], grid.Columns[3]));
			Field<Button>(window, "_showOnMap").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
			Check(selectedOrigin == "z00" && selectedDestination == "z01",
				"Cell selection must use stable origin and destination IDs, in the correct order.");
			// After the first 36 origins only z36 to z39 remain, giving 4 rows.
			ClickAndWait(window, Field<Button>(window, "_nextRows"));
			Check(grid.Items.Count == 4 && Property<MatrixStoreAxis>(grid.Items[0], "Axis").Id == "z36",
				"Origin paging must advance the bounded window.");
			ClickAndWait(window, Field<Button>(window, "_nextColumns"));
			Check(Field<MatrixStoreWindow>(window, "_window").Columns[0].Id == "z20",
				"Destination paging must be independent of origin paging.");
			Field<TextBox>(window, "_search").Text = "Zone 39";
			// Two search matches are possible in principle, but "Zone 39" matches one zone,
			// leaving 1 row and 1 destination plus the 2 frozen columns.
			ClickAndWait(window, Descendants((DependencyObject)window.Content).OfType<Button>()
				.Single(button => Equals(button.Content, "Find zones")));
			Check(grid.Items.Count == 1 && grid.Columns.Count == 3 &&
				Property<MatrixStoreAxis>(grid.Items[0], "Axis").Id == "z39",
				"Search must reset paging and retain stable IDs.");
			ClickAndWait(window, Descendants((DependencyObject)window.Content).OfType<Button>()
				.Single(button => Equals(button.Content, "Clear")));
			// Both requests start before either is pumped, so the check confirms that the later
			// request for the time layer determines the final state.
			var demand = window.SelectLayerAsync(runId, "demand");
			var skim = window.SelectLayerAsync(runId, "time");
			Complete(Task.WhenAll(demand, skim));
			// The skim drops the margin column, leaving 1 frozen label plus 20 destinations.
			Check(window.CurrentLayerId == "time" && grid.FrozenColumnCount == 1 && grid.Columns.Count == 21,
				"The latest layer request must win and nonadditive skims must hide totals.");
			// Cell 1 (z00 to z01) was never written for the time layer, whose missing policy is
			// "missing".
			Check(CellText(grid, 0, 1) == "—",
				"Implicit missing skim values must never display zero.");
			// Switches back to demand so the rendered image and template checks use the demand
			// layout.
			Complete(window.SelectLayerAsync(runId, "demand"));
			var content = (FrameworkElement)window.Content;
			// The window is never shown, so an explicit measure, arrange and layout pass is what
			// applies templates and builds the visual tree for FindName and rendering.
			content.Measure(new Size(1320, 850));
			content.Arrange(new Rect(0, 0, 1320, 850));
			content.UpdateLayout();
			var layerSelect = Field<ComboBox>(window, "_layers");
			Check(layerSelect.Template.FindName("PART_Popup", layerSelect) is System.Windows.Controls.Primitives.Popup,
				"The shared select template retains the native dropdown contract.");
			var primaryAction = Field<Button>(window, "_nextColumns");
			var actionSurface = primaryAction.Template.FindName("Surface", primaryAction) as System.Windows.Controls.Border;
			Check(actionSurface is not null && actionSurface.CornerRadius.TopLeft == 5,
				"Native actions use the same five-pixel control corners as the web Studios.");
			// Renders at 96 DPI, so one pixel equals one device-independent unit and the bitmap
			// matches the 1320 by 850 layout size.
			var bitmap = new RenderTargetBitmap(1320, 850, 96, 96, PixelFormats.Pbgra32);
			bitmap.Render(content);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bitmap));
			var render = Path.Combine(root, "matrix-studio-native.png");
			using(var output = File.Create(render))
				encoder.Save(output);
			Check(VisualTreeHelper.GetChildrenCount(grid) > 0, "The real native grid must have generated its visual tree.");
			var activity = new ActivityDemandWindow(file, () => { }, null);
			try
			{
				Check(Descendants((DependencyObject)activity.Content).OfType<TextBlock>().Any(text => text.Text == "Activity"),
					"ABM uses the shared module identity.");
				var activityContent = (FrameworkElement)activity.Content;
				activityContent.Measure(new Size(960, 850));
				activityContent.Arrange(new Rect(0, 0, 960, 850));
				activityContent.UpdateLayout();
				var activityBitmap = new RenderTargetBitmap(960, 850, 96, 96, PixelFormats.Pbgra32);
				activityBitmap.Render(activityContent);
				var activityEncoder = new PngBitmapEncoder();
				activityEncoder.Frames.Add(BitmapFrame.Create(activityBitmap));
				using(var output = File.Create(Path.Combine(root, "abm-module-native.png")))
					activityEncoder.Save(output);
			}
			finally
			{
				activity.Close();
			}
			Console.WriteLine("Matrix Studio native UI checks passed. Render: " + render);
			return 0;
		}
		finally
		{
			// Runs even after a failed check, so the window is closed and the caller's
			// synchronization context is put back.
			window?.Close();
			SynchronizationContext.SetSynchronizationContext(synchronization);
		}
	}

	/// <summary>
	/// Waits for the progress bar to leave the Visible state, then treats a status starting with
	/// "Could not" as a failed request.
	/// </summary>
	private static void ClickAndWait(MatrixStudioWindow window, Button button)
	{
		Check(button.IsEnabled, $"The '{button.Content}' action must be enabled.");
		button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		PumpUntil(() => Field<ProgressBar>(window, "_progress").Visibility != Visibility.Visible);
		Check(!Field<TextBlock>(window, "_status").Text.StartsWith("Could not", StringComparison.Ordinal),
			"The UI action failed.");
	}

	/// <summary>
	/// GetResult rethrows the task's own exception, not an AggregateException, once the pump has
	/// seen the task finish.
	/// </summary>
	private static void Complete(Task task)
	{
		PumpUntil(() => task.IsCompleted);
		task.GetAwaiter().GetResult();
	}

	/// <summary>
	/// Runs a nested dispatcher loop so queued continuations and UI updates keep executing while
	/// this call waits.
	/// </summary>
	private static void PumpUntil(Func<bool> completed)
	{
		if(completed())
			return;
		var frame = new DispatcherFrame();
		var deadline = DateTime.UtcNow.AddSeconds(20);
		var timedOut = false;
		// Background priority lets input, layout and render work run before each 10 ms poll.
		var timer = new DispatcherTimer(DispatcherPriority.Background)
			{ Interval = TimeSpan.FromMilliseconds(10) };
		timer.Tick += (_, _) => {
			if(completed() || DateTime.UtcNow >= deadline)
			{
				// The condition is evaluated again, so a request that finishes exactly at the
				// deadline is not reported as a timeout.
				timedOut = !completed();
				frame.Continue = false;
			}
		};
		timer.Start();
		try { Dispatcher.PushFrame(frame); }
		finally { timer.Stop(); }
		if(timedOut)
			throw new TimeoutException("The native matrix UI did not finish its bounded request.");
	}

	private static string CellText(DataGrid grid, int row, int column) =>
		Property<string>(((System.Collections.IList)grid.Items[row].GetType().GetProperty("Cells")!
			.GetValue(grid.Items[row])!)[column]!, "Text");

	/// <summary>
	/// GetField returns null for an unknown or renamed field, so the null-forgiving call then
	/// throws NullReferenceException instead of returning a default value.
	/// </summary>
	private static T Field<T>(object target, string name) =>
		(T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

	private static T Property<T>(object target, string name) =>
		(T)target.GetType().GetProperty(name)!.GetValue(target)!;

	/// <summary>
	/// Walks the logical tree depth-first, parent before children. LogicalTreeHelper also yields
	/// plain strings, which the OfType filter drops, and template parts are not reached.
	/// </summary>
	private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
	{
		foreach(var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
		{
			yield return child;
			foreach(var descendant in Descendants(child)) yield return descendant;
		}
	}

	private static void Check(bool condition, string message)
	{
		if(!condition) throw new InvalidOperationException(message);
	}
}
