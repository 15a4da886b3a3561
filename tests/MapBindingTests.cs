/*
 * xUnit tests that drive the Yandex map binders through MapSetup and FrameBinder. Each test builds
 * a MapFrame or PinFrame, binds it to a Map or Pin, then changes the frame or simulates touches
 * and reads back the map and frame state. MapSetup's static constructor registers the module's
 * controllers into the shared static FrameBinder.Controllers on first use, so a Pin bound directly
 * through FrameBinder is only bound after MapSetup has run. Camera tests call MapSetup.Size (a 400
 * by 800 layout) and Show (a window that loads the map) in the order under test, because the
 * initial camera waits for both. Camera numbers follow NativeMap's scale of 360 degrees over 512
 * px at zoom 0.
 */
using System.Globalization;
using SolmeTix.Maps.Core;
using SolmeTix.Maps.Maui.Yandex;
using SolmeTix.Maps.Maui.Yandex.Presentation.Bindings;
using SolmeTix.MAUI.Presentation;
using Stubs;
using YandexMapKit.Maui.CoreMaps.Primitives;
using YandexMapKit.Maui.Views;
using Location = SolmeTix.Location;
using SensorLocation = Microsoft.Maui.Devices.Sensors.Location;

public class MapBindingTests
{
    /// <summary>
    /// Turns a sensor location into a (latitude, longitude) tuple so Assert.Equal compares plain
    /// values; a null argument throws NullReferenceException because of the null-forgiving
    /// dereference.
    /// </summary>
    static (double, double) LatLon(SensorLocation? location) => (location!.Latitude, location.Longitude);

    [Fact]
    public void RegisterAndBind()
    {
        var frame = new MapFrame { UserTrackingMode = UserTrackingMode.Follow, IsClusteringEnabled = true };
        // This first MapSetup call runs its static constructor, which registers the module's
        // controllers; binding the bare pin below only works after that.
        var map = MapSetup.Bind(frame);
        var pinFrame = new PinFrame { Title = "A" };
        var pin = new Pin();
        FrameBinder.SetFrame(pin, pinFrame);

        // Each factory call gives a fresh controller, so this checks which kinds are registered
        // and in what order: the map binder, the user-location binder, then the pin binder.
        Assert.Equal([typeof(MapFrameWithMapBinder), typeof(MapFrameUserLocationBinder), typeof(MapPinFrameBinder)],
            FrameBinder.Controllers.Select(factory => factory().GetType()));
        Assert.True(map.IsShowingUser && map.IsClusteringEnabled);
        Assert.Equal("A", pin.Label);

        // Rebinding the map and clearing the pin's frame must release the old controllers.
        // Afterwards, edits to the old frames and the tap no longer reach them, and the map keeps
        // what the new frame set: the user is shown and clustering is off. The pin keeps its last
        // label "A" and is not reset.
        FrameBinder.SetFrame(map, new MapFrame { UserTrackingMode = UserTrackingMode.Follow });
        FrameBinder.SetFrame(pin, null);
        frame.UserTrackingMode = UserTrackingMode.Off;
        frame.IsClusteringEnabled = true;
        pinFrame.Title = "B";
        map.Tap(new SensorLocation(1, 2));
        Assert.True(map.IsShowingUser);
        Assert.False(map.IsClusteringEnabled);
        Assert.Equal("A", pin.Label);
        Assert.Empty(frame.Clicks);
    }

    [Fact]
    public void InitialCameraWaitsForSizeAndLoadThenCentresAtClampedZoomWithoutPadding()
    {
        // ZoomLevel 25 is expected to clamp to 20, and the 50 px of left and right padding leave
        // 400 - 100 = 300 px of usable width.
        var frame = new MapFrame { Center = new(55.75, 37.62), ZoomLevel = 25, ViewportPadding = new(50, 0, 50, 0) };
        var map = MapSetup.Bind(frame).Size();
        // The map is laid out but not yet loaded into a window, so no camera has been applied.
        Assert.Null(map.VisibleRegion);

        map.Show();
        Assert.Equal((55.75, 37.62), LatLon(map.VisibleRegion!.Center));
        // At zoom 20 on the 512 px scale, 300 px span 360 * 300 / (512 * 2^20) = 300 * 180 / 2^28
        // degrees, and 268435456 is 2^28.
        Assert.Equal(300 * 180 / 268435456.0, map.VisibleRegion.LongitudeDegrees, 12);
        // The clamped zoom is written back to the frame; NativeMap reads the same 20 from this
        // region, since log2(360 * 300 / (512 * span)) = 20.
        Assert.Equal(20, frame.ZoomLevel);
    }

    [Fact]
    public void InitialCameraRetriesOnSizeChanged()
    {
        // Here the map is loaded first and sized afterwards. No region exists after loading, and
        // the later size change is what applies the camera.
        var map = MapSetup.Bind(new MapFrame { Center = new(10, 20), ZoomLevel = 5 }).Show();
        Assert.Null(map.VisibleRegion);

        map.Size();
        Assert.Equal((10, 20), LatLon(map.VisibleRegion!.Center));
    }

    [Fact]
    public void InitialCameraTakesViewPortWhenCenterIsUndefinedElseCopiesTheRegion()
    {
        // Center is left undefined, so the camera comes from ViewPort. Corners (56, 37) and (55,
        // 38) give centre (55.5, 37.5) and spans of 1 degree each way.
        var frame = new MapFrame { ViewPort = new(new(56, 37), new(55, 38)) };
        var map = MapSetup.Bind(frame).Size().Show();
        Assert.Equal(new MapSpan(new SensorLocation(55.5, 37.5), 1, 1), map.VisibleRegion);

        // Both Center and ViewPort are undefined, and the map already shows a region. The frame is
        // expected to take that region's centre instead of moving the map.
        var empty = new MapFrame();
        var moved = new Map { Handler = new YandexMapKit.Maui.MapHandler() };
        moved.MoveToRegion(new MapSpan(new SensorLocation(40, 50), 2, 2));
        MapSetup.Bind(empty, moved).Size().Show();
        Assert.Equal(new Location(40, 50), empty.Center);
    }

    [Fact]
    public void CameraFollowsTheFrameAndIgnoresUndefinedPlaces()
    {
        var frame = new MapFrame { Center = new(55.75, 37.62), ZoomLevel = 10 };
        var map = MapSetup.Bind(frame).Size().Show();
        var span = map.VisibleRegion!.LongitudeDegrees;

        frame.Center = new(50, 30);
        Assert.Equal((50, 30), LatLon(map.VisibleRegion!.Center));
        Assert.Equal(span, map.VisibleRegion.LongitudeDegrees);

        // Two zoom steps up halve the span twice: 2^(12 - 10) = 4.
        frame.ZoomLevel = 12;
        Assert.Equal(span / 4, map.VisibleRegion!.LongitudeDegrees, 12);

        // A ViewPort set after load replaces the region outright: (51, 29) to (49, 31) becomes
        // centre (50, 30) with 2 by 2 degrees.
        frame.ViewPort = new(new(51, 29), new(49, 31));
        var region = new MapSpan(new SensorLocation(50, 30), 2, 2);
        Assert.Equal(region, map.VisibleRegion);

        // A Center or ViewPort with any NaN coordinate is ignored, so the region set just above
        // survives all three assignments.
        frame.Center = Location.Unknown;
        frame.ViewPort = new(Location.Unknown, new(0, 0));
        frame.ViewPort = new(new(0, 0), Location.Unknown);
        Assert.Equal(region, map.VisibleRegion);
    }

    [Fact]
    public void RegionWritesCameraBackToTheFrameWithoutMovingTheMap()
    {
        var frame = new MapFrame { Center = new(55.75, 37.62), ZoomLevel = 10 };
        var map = MapSetup.Bind(frame).Size().Show();
        var region = new MapSpan(new SensorLocation(50, 30), 2, 4);

        // Moving the map writes the camera back to the frame. A width of 400 with no padding gives
        // log2(360 * 400 / (512 * 4)) ≈ 6.14, expected as zoom 6. The aspect is 800 / 400 = 2. The
        // view port is the centre plus and minus half of each span: 1 degree of latitude and 2 of
        // longitude.
        map.MoveToRegion(region);
        Assert.Equal(new Location(50, 30), frame.Center);
        Assert.Equal(6, frame.ZoomLevel);
        Assert.Equal(2, frame.HeightToWidthAspect);
        Assert.Equal(new LocationRect(new(51, 28), new(49, 32)), frame.ViewPort);
        // The write-back must not start a new camera move, so the map still holds this exact
        // MapSpan instance.
        Assert.Same(region, map.VisibleRegion);
    }

    [Fact]
    public void RegionWithoutNativeCameraWritesRegionCentreAndEstimatedZoom()
    {
        // A Map built here has no handler, so there is no native camera and the zoom has to be
        // estimated from the region itself.
        var frame = new MapFrame();
        MapSetup.Bind(frame, new Map()).Size();

        frame.ViewPort = new(new(10, 0), new(0, 35.15625));
        Assert.Equal(new Location(5, 17.578125), frame.Center);
        // The estimate agrees with the 512 px scale: 35.15625 degrees across the 400 px width give
        // 360 * 400 / (512 * 35.15625) = 8 = 2^3.
        Assert.Equal(3, frame.ZoomLevel);
    }

    [Fact]
    public void CameraRequestsMoveTheMapAndOnlyTheLatestWaitsForLoad()
    {
        var frame = new MapFrame { Center = new(55.75, 37.62), ZoomLevel = 10 };
        var map = MapSetup.Bind(frame).Size();
        // Both requests arrive before the map is loaded. Only the latest is kept, so the FocusOn
        // on (1, 2) is dropped.
        frame.RequestCamera(new(MapCameraRequestKind.FocusOn, new(1, 2), 0));
        frame.RequestCamera(new(MapCameraRequestKind.ZoomBy, Location.Unknown, 1));
        Assert.Null(map.VisibleRegion);

        map.Show();
        // After load the map is centred on the frame's own Center, and the pending ZoomBy of 1
        // lifts zoom 10 to 11.
        Assert.Equal((55.75, 37.62), LatLon(map.VisibleRegion!.Center));
        Assert.Equal(11, frame.ZoomLevel);

        // Once the map is loaded, a request moves it at once.
        frame.RequestCamera(new(MapCameraRequestKind.FocusOn, new(1, 2), 0));
        Assert.Equal((1, 2), LatLon(map.VisibleRegion!.Center));
    }

    [Fact]
    public void InteractionSettingsReachTheMap()
    {
        // MapPadding and Thickness both take left, top, right, bottom, so (1, 2, 3, 4) must arrive
        // unchanged.
        var frame = new MapFrame { IsClusteringEnabled = true, ClusterRadius = 40, ClusterMinZoom = 5, ViewportPadding = new(1, 2, 3, 4) };
        var map = MapSetup.Bind(frame);
        Assert.Equal((true, 40, 5, new Thickness(1, 2, 3, 4)), (map.IsClusteringEnabled, map.ClusterRadius, map.ClusterMinZoom, map.ViewportPadding));

        frame.IsClusteringEnabled = false;
        Assert.False(map.IsClusteringEnabled);
        frame.ClusterRadius = 60;
        Assert.Equal(60, map.ClusterRadius);
        frame.ClusterMinZoom = 7;
        Assert.Equal(7, map.ClusterMinZoom);
        frame.ViewportPadding = new(5, 6, 7, 8);
        Assert.Equal(new Thickness(5, 6, 7, 8), map.ViewportPadding);
    }

    [Fact]
    public void TapsReachTheFrame()
    {
        PinFrame first = new(), second = new();
        var frame = new MapFrame { DataSource = new[] { first, second } };
        var map = MapSetup.Bind(frame);

        map.Tap(new SensorLocation(1, 2));
        map.LongTap(new SensorLocation(3, 4));
        // Pins are made in DataSource order, so Pins[1] is bound to second, and its tap reports
        // that frame.
        map.TapPin(map.Pins[1]);
        // A cluster of bound pins becomes a MapClusterClick, and that method's true return comes
        // back as Handled.
        Assert.True(map.TapCluster(map.Pins[0], map.Pins[1]));
        // A cluster that includes a pin with no frame goes unhandled and adds no click, which is
        // why four clicks are counted rather than five.
        Assert.False(map.TapCluster(map.Pins[0], new Pin()));

        Assert.Equal(4, frame.Clicks.Count);
        Assert.Equal(("MapClick", (object?)new Location(1, 2)), frame.Clicks[0]);
        Assert.Equal(("MapLongClick", (object?)new Location(3, 4)), frame.Clicks[1]);
        Assert.Equal(("MapPinClick", (object?)second), frame.Clicks[2]);
        Assert.Equal([first, second], (IEnumerable<IMapPinFrame>)frame.Clicks[3].Argument!);
    }

    [Fact]
    public void DataSourceMakesBoundPins()
    {
        PinFrame first = new() { Title = "A" }, second = new() { Title = "B" };
        var map = MapSetup.Bind(new MapFrame { DataSource = new[] { first, second } });
        Assert.Equal(["A", "B"], map.Pins.Select(pin => pin.Label));

        // A title change reaches the existing pin without rebuilding the pin list.
        second.Title = "C";
        Assert.Equal("C", map.Pins[1].Label);

        // Changing the template rebuilds every pin, and the new pins are bound to the same frames,
        // so they keep the current title "C".
        map.ItemTemplate = new DataTemplate(() => new Pin { StyleId = "new" });
        Assert.Equal(("new", "C"), (map.Pins[1].StyleId, map.Pins[1].Label));
    }

    [Fact]
    public void SelectorAssignedAfterBindingIsWrappedAgainAndWinsOverTheTemplate()
    {
        var map = MapSetup.Bind(new MapFrame { DataSource = new[] { new PinFrame { Title = "A" } } });
        var selector = new Selector(new DataTemplate(() => new Pin { StyleId = "selected" }));

        // The map's selector is replaced by a wrapper, yet the assigned selector's template still
        // decides, ahead of ItemTemplate.
        map.ItemTemplateSelector = selector;
        Assert.NotSame(selector, map.ItemTemplateSelector);
        Assert.Equal(("selected", "A"), (map.Pins[0].StyleId, map.Pins[0].Label));
    }

    [Fact]
    public void PinWithoutTemplateFails()
    {
        // With neither ItemTemplate nor a selector, binding fails while the first pin is being
        // made.
        var frame = new MapFrame { DataSource = new[] { new PinFrame() } };
        var error = Record.Exception(() => MapSetup.Bind(frame, new Map()));
        Assert.Contains("Cannot select data template", error?.Message);
    }

    [Fact]
    public void PinFrameDrivesItsPin()
    {
        var parent = new MapFrame();
        // WeakParent is how a pin click finds the map frame to report to.
        var frame = new PinFrame { WeakParent = parent, Location = new(1, 2), Title = "T", Subtitle = "S", IsClusteringEnabled = true };
        var pin = new Pin();
        FrameBinder.SetFrame(pin, frame);
        // Location maps to Location, Title to Label and Subtitle to Address.
        Assert.Equal(((1.0, 2.0), "T", "S", true), (LatLon(pin.Location), pin.Label, pin.Address, pin.IsClusteringEnabled));

        frame.Location = new(3, 4);
        Assert.Equal((3, 4), LatLon(pin.Location));
        frame.Title = "T2";
        Assert.Equal("T2", pin.Label);
        frame.Subtitle = "S2";
        Assert.Equal("S2", pin.Address);
        frame.IsClusteringEnabled = false;
        Assert.False(pin.IsClusteringEnabled);

        pin.ClickMarker();
        // The marker click reaches the parent frame once and carries the pin's own frame.
        Assert.Equal(("MapPinClick", (object?)frame), Assert.Single(parent.Clicks));
    }

    [Fact]
    public void PlainPinFrameLeavesClusteringAlone()
    {
        // PlainPinFrame is not an IClusterableMapPinFrame, so there is no clustering flag to apply
        // and the pin keeps its own true.
        var pin = new Pin { IsClusteringEnabled = true };
        FrameBinder.SetFrame(pin, new PlainPinFrame());
        Assert.True(pin.IsClusteringEnabled);
    }

    [Fact]
    public void TrackingShowsTheUserAndOffClearsTheLocation()
    {
        var frame = new MapFrame { UserTrackingMode = UserTrackingMode.Follow, UserLocation = new(1, 2) };
        var map = MapSetup.Bind(frame);
        Assert.True(map.IsShowingUser);
        Assert.Equal(new Location(1, 2), frame.UserLocation);

        // Switching tracking off hides the user and resets UserLocation to an undefined value.
        frame.UserTrackingMode = UserTrackingMode.Off;
        Assert.False(map.IsShowingUser);
        Assert.True(frame.UserLocation.Undefined);
    }

    [Fact]
    public void ConverterGivesSensorLocationOnlyOneWay()
    {
        var converter = new LocationConverter();
        var culture = CultureInfo.InvariantCulture;
        var converted = converter.Convert(new Location(1, 2), typeof(object), null!, culture) as SensorLocation;

        Assert.Equal((1, 2), LatLon(converted));
        // Input that is not a SolmeTix Location gives null and is not parsed; ConvertBack gives
        // null as well.
        Assert.Null(converter.Convert("1, 2", typeof(object), null!, culture));
        Assert.Null(converter.ConvertBack(converted!, typeof(object), null!, culture));
    }

    /// <summary>
    /// Returns the same template for every item and container.
    /// </summary>
    class Selector(DataTemplate template) : DataTemplateSelector
    {
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container) => template;
    }

    /// <summary>
    /// Read-only properties with fixed values, so nothing ever raises PropertyChanged, and there is
    /// no IsClusteringEnabled.
    /// </summary>
    class PlainPinFrame : ObservableFrame, IMapPinFrame
    {
        public object? WeakParent => null;
        public Location Location => new(0, 0);
        public string? Title => null;
        public string? Subtitle => null;
    }
}
