/*
 * Keeps the map's user-location display in step with the frame's tracking mode, both on bind and
 * on each change. Turning tracking off also resets the frame's UserLocation to Unknown.
 */
using SolmeTix.Maps.Core;
using YandexMapKit.Maui.Views;

namespace SolmeTix.Maps.Maui.Yandex.Presentation.Bindings;

public class MapFrameUserLocationBinder : BindingController<Map, IMapFrame>
{
    protected override void Bind()
    {
        UpdateTrackingMode();
        SubscribeOnPropertyChanged(Frame, nameof(IMapFrame.UserTrackingMode), UpdateTrackingMode);
    }

    private void UpdateTrackingMode()
    {
        if (Frame.UserTrackingMode == UserTrackingMode.Off)
        {
            View.IsShowingUser = false;
            Frame.UserLocation = Location.Unknown;
            return;
        }

        View.IsShowingUser = true;
    }
}
