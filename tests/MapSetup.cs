using SolmeTix.Generated;
using SolmeTix.Maps.Maui.Yandex;
using SolmeTix.MAUI.Presentation;
using YandexMapKit.Maui;
using YandexMapKit.Maui.Views;

// The host's part, as example/ does it: the module registered once, a map with the stand-in handler
// and a pin template, bound through FrameBinder.
static class MapSetup
{
    static MapSetup() => new MauiYandexMapsModule().RegisterServices(new CompositionBatch());

    public static Map Bind(object frame, Map? map = null)
    {
        map ??= new Map { Handler = new MapHandler(), ItemTemplate = new DataTemplate(() => new Pin()) };
        FrameBinder.SetFrame(map, frame);
        return map;
    }

    public static Map Size(this Map map)
    {
        ((IView)map).Arrange(new Rect(0, 0, 400, 800));
        return map;
    }

    // A window loads the map.
    public static Map Show(this Map map)
    {
        _ = new Window(new ContentPage { Content = map });
        return map;
    }
}
