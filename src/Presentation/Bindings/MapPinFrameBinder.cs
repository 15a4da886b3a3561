/*
 * Mirrors a pin frame's location, title, subtitle and clustering flag onto a Yandex pin. All four
 * are pushed once on bind, and then each is refreshed when the frame reports a change to it.
 * Marker clicks go to the parent map frame, reached through the pin frame's WeakParent.
 */
using YandexMapKit.Maui.Views;
using SolmeTix.Maps.Core;

namespace SolmeTix.Maps.Maui.Yandex.Presentation.Bindings
{
    public class MapPinFrameBinder : BindingController<Pin, IMapPinFrame>
    {
        protected override void Bind()
        {
            SubscribeOnPropertyChanged(Frame, OnPropertyChanged);

            UpdateLocation();
            UpdateTitle();
            UpdateSubtitle();
            UpdateClustering();

            // Subscribed after the initial values are pushed.
            View.MarkerClicked += ViewOnMarkerClicked;
        }

        protected override void Unbind()
        {
            View.MarkerClicked -= ViewOnMarkerClicked;
            base.Unbind();
        }

        /// <summary>
        /// The click is dropped when WeakParent is not an IMapFrame, which includes null.
        /// </summary>
        private void ViewOnMarkerClicked(object sender, PinClickedEventArgs e)
        {
            (Frame.WeakParent as IMapFrame)?.MapPinClick(Frame);
        }

        /// <summary>
        /// Property names other than these four are ignored.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(IClusterableMapPinFrame.IsClusteringEnabled):
                    UpdateClustering();
                    break;
                case nameof(IMapPinFrame.Location):
                    UpdateLocation();
                    break;
                case nameof(IMapPinFrame.Title):
                    UpdateTitle();
                    break;
                case nameof(IMapPinFrame.Subtitle):
                    UpdateSubtitle();
                    break;
            }
        }

        private void UpdateClustering()
        {
            // Frames without IClusterableMapPinFrame leave the pin's clustering setting unchanged.
            if (Frame is IClusterableMapPinFrame clusterableFrame)
                View.IsClusteringEnabled = clusterableFrame.IsClusteringEnabled;
        }

        private void UpdateLocation()
        {
            View.Location = Frame.Location.ToPosition();
        }

        private void UpdateTitle()
        {
            // The title feeds the pin's Label and the subtitle its Address.
            View.Label = Frame.Title;
        }

        private void UpdateSubtitle()
        {
            View.Address = Frame.Subtitle;
        }
    }
}
