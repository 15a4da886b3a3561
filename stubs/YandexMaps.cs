// Stand-in for the Yandex map package for MAUI and its native Android map view. No map is drawn: the
// view keeps its region, items and pins, and its public touch methods raise the events a user's touch
// would.
using System.Collections;
using Microsoft.Maui.Handlers;
using YandexMapKit.Maui.CoreMaps.Primitives;
using YandexMapKit.Maui.Views;
using SensorLocation = Microsoft.Maui.Devices.Sensors.Location;

namespace YandexMapKit.Maui.CoreMaps.Primitives
{
    public record MapSpan(SensorLocation Center, double LatitudeDegrees, double LongitudeDegrees);
}

namespace YandexMapKit.Maui.Views
{
    public class Map : View
    {
        public static readonly BindableProperty ItemsSourceProperty = CreateItemsProperty(nameof(ItemsSource), typeof(IEnumerable));
        public static readonly BindableProperty ItemTemplateProperty = CreateItemsProperty(nameof(ItemTemplate), typeof(DataTemplate));
        public static readonly BindableProperty ItemTemplateSelectorProperty = CreateItemsProperty(nameof(ItemTemplateSelector), typeof(DataTemplateSelector));

        public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate? ItemTemplate { get => (DataTemplate?)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public DataTemplateSelector? ItemTemplateSelector { get => (DataTemplateSelector?)GetValue(ItemTemplateSelectorProperty); set => SetValue(ItemTemplateSelectorProperty, value); }

        public List<Pin> Pins { get; } = new();
        public MapSpan? VisibleRegion { get; private set { field = value; OnPropertyChanged(); } }
        public bool IsShowingUser { get; set; }
        public bool IsClusteringEnabled { get; set; }
        public double ClusterRadius { get; set; }
        public int ClusterMinZoom { get; set; }
        public Thickness ViewportPadding { get; set; }

        public event EventHandler<MapClickedEventArgs>? MapTapped;
        public event EventHandler<MapClickedEventArgs>? MapLongTapped;
        public event EventHandler<PinClickedEventArgs>? PinTapped;
        public event EventHandler<ClusterTappedEventArgs>? ClusterTapped;

        public void MoveToRegion(MapSpan region) => VisibleRegion = region;

        public void FocusOn(SensorLocation center)
        {
            if (VisibleRegion is { } region)
                MoveToRegion(region with { Center = center });
        }

        public void ZoomBy(double delta)
        {
            var scale = Math.Pow(2, delta);
            if (VisibleRegion is { } region)
                MoveToRegion(region with { LatitudeDegrees = region.LatitudeDegrees / scale, LongitudeDegrees = region.LongitudeDegrees / scale });
        }

        public void Tap(SensorLocation location) => MapTapped?.Invoke(this, new MapClickedEventArgs(location));
        public void LongTap(SensorLocation location) => MapLongTapped?.Invoke(this, new MapClickedEventArgs(location));
        public void TapPin(Pin pin) => PinTapped?.Invoke(this, new PinClickedEventArgs(pin));

        public bool TapCluster(params Pin[] pins)
        {
            var e = new ClusterTappedEventArgs(pins);
            ClusterTapped?.Invoke(this, e);
            return e.Handled;
        }

        private static BindableProperty CreateItemsProperty(string name, Type type) =>
            BindableProperty.Create(name, type, typeof(Map), null, propertyChanged: (map, _, _) => ((Map)map).MakePins());

        private void MakePins()
        {
            Pins.Clear();
            foreach (var item in ItemsSource ?? Array.Empty<object>())
            {
                var template = ItemTemplateSelector?.SelectTemplate(item, this) ?? ItemTemplate;
                var pin = (Pin)template!.CreateContent();
                pin.BindingContext = item;
                Pins.Add(pin);
            }
        }
    }

    public class Pin : Element
    {
        public SensorLocation? Location { get; set; }
        public string? Label { get; set; }
        public string? Address { get; set; }
        public bool IsClusteringEnabled { get; set; }

        public event EventHandler<PinClickedEventArgs>? MarkerClicked;

        public void ClickMarker() => MarkerClicked?.Invoke(this, new PinClickedEventArgs(this));
    }

    public class MapClickedEventArgs(SensorLocation location) : EventArgs
    {
        public SensorLocation Location => location;
    }

    public class PinClickedEventArgs(Pin pin) : EventArgs
    {
        public Pin Pin => pin;
    }

    public class ClusterTappedEventArgs(IReadOnlyList<Pin> pins) : EventArgs
    {
        public IReadOnlyList<Pin> Pins => pins;
        public bool Handled { get; set; }
    }
}

namespace YandexMapKit.Maui
{
    public class MapHandler() : ViewHandler<Map, Com.Yandex.Mapkit.Mapview.MapView>(new PropertyMapper<Map>())
    {
        protected override Com.Yandex.Mapkit.Mapview.MapView CreatePlatformView() => new(VirtualView);
    }
}

namespace Com.Yandex.Mapkit.Mapview
{
    public class MapView(Map view)
    {
        public MapWindow MapWindow { get; } = new(view);
    }

    public class MapWindow(Map view)
    {
        public NativeMap Map { get; } = new(view);
    }

    /// <summary>The camera follows the view's region, on MapsExtentionMethods' scale: 360° fill 512 px at zoom 0.</summary>
    public class NativeMap(Map view)
    {
        public CameraPosition CameraPosition => view.VisibleRegion is not { } region
            ? new(new(0, 0), 0)
            : new(new(region.Center.Latitude, region.Center.Longitude),
                  Math.Log2(360 * Math.Max(1, view.Width - view.ViewportPadding.HorizontalThickness) / (512 * region.LongitudeDegrees)));
    }

    public record CameraPosition(Point Target, double Zoom);

    public record Point(double Latitude, double Longitude);
}
