/*
 * Registers factories for the three binding controllers that tie map, user-location and pin frames
 * to Yandex map views.
 */
using SolmeTix.Generated;
using SolmeTix.Maps.Maui.Yandex.Presentation.Bindings;

namespace SolmeTix.Maps.Maui.Yandex;

public class MauiYandexMapsModule : Module
{
    public override void RegisterServices(ICompositionBatch batch)
    {
        batch.RegisterController(() => new MapFrameWithMapBinder());
        batch.RegisterController(() => new MapFrameUserLocationBinder());
        batch.RegisterController(() => new MapPinFrameBinder());
    }
}
