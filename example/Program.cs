// The host app's part: register the module, put a Yandex map on a page in a window, bind a map frame
// with two pins to it, lay it out, then tap the map once.
using SolmeTix.Generated;
using SolmeTix.Maps.Maui.Yandex;
using SolmeTix.MAUI.Presentation;
using Stubs;
using YandexMapKit.Maui;
using YandexMapKit.Maui.Views;
using Location = SolmeTix.Location;

new MauiYandexMapsModule().RegisterServices(new CompositionBatch());

var map = new Map { Handler = new MapHandler(), ItemTemplate = new DataTemplate(() => new Pin()) };
_ = new Window(new ContentPage { Content = map });

var frame = new MapFrame { Center = new Location(55.7558, 37.6173), ZoomLevel = 10 };
frame.DataSource = new[]
{
    new PinFrame { WeakParent = frame, Title = "Kremlin", Location = new Location(55.7520, 37.6175) },
    new PinFrame { WeakParent = frame, Title = "Gorky Park", Location = new Location(55.7298, 37.6010) },
};
FrameBinder.SetFrame(map, frame);
((IView)map).Arrange(new Rect(0, 0, 400, 800));

Console.WriteLine($"Center {frame.Center.Latitude}, {frame.Center.Longitude}; ZoomLevel {frame.ZoomLevel}");
Console.WriteLine($"ViewPort {frame.ViewPort.TopLeft.Latitude:F4}, {frame.ViewPort.TopLeft.Longitude:F4} to {frame.ViewPort.BottomRight.Latitude:F4}, {frame.ViewPort.BottomRight.Longitude:F4}");
foreach (var pin in map.Pins)
    Console.WriteLine($"Pin {pin.Label} at {pin.Location?.Latitude}, {pin.Location?.Longitude}");

map.Tap(new Microsoft.Maui.Devices.Sensors.Location(55.75, 37.62));
Console.WriteLine($"Frame received {frame.Clicks[0]}");
