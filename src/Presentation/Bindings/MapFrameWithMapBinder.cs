/*
 * Two-way bridge between a map frame and a Yandex map view. Frame changes to camera, viewport,
 * clustering and padding go to the view, and visible-region changes are written back into the
 * frame. The _updatingFrame guard stops those write-backs from echoing to the view. Until the
 * first camera placement, frame values are applied as a whole region once the view is sized, has a
 * handler and is loaded. Camera requests that arrive earlier are held and replayed on Loaded. Taps
 * go to the frame, and a template-selector wrapper binds each pin to its data item.
 */
using SolmeTix.MAUI.Presentation;
using System;
using System.ComponentModel;
using YandexMapKit.Maui;
using YandexMapKit.Maui.Views;
using YandexMapKit.Maui.CoreMaps.Primitives;
using SolmeTix.Maps.Core;
using System.Linq;
using System.Collections.Generic;

namespace SolmeTix.Maps.Maui.Yandex.Presentation.Bindings;

public class MapFrameWithMapBinder : BindingController<YandexMapKit.Maui.Views.Map, IMapFrame>
{
    /// <summary>
    /// True from Bind until the first camera placement. Meanwhile Center and ZoomLevel changes
    /// re-run UpdateMapVisibleRegion instead of FocusOn or ZoomBy, and view regions are not copied
    /// into the frame.
    /// </summary>
    private bool _initialCameraPending;
    /// <summary>
    /// Set while UpdateFrameViewPort writes into the frame, so OnFramePropertyChanged ignores those
    /// writes rather than moving the camera again.
    /// </summary>
    private bool _updatingFrame;
    /// <summary>
    /// Only the latest request made before the view was ready is kept.
    /// </summary>
    private MapCameraRequestEventArgs? _pendingCameraRequest;

    protected override void Bind()
    {
        _initialCameraPending = true;
        Frame.PropertyChanged += OnFramePropertyChanged;
        View.PropertyChanged += OnViewPropertyChanged;
        View.SizeChanged += OnViewSizeChanged;
        View.Loaded += OnViewLoaded;
        View.ClusterTapped += ViewOnClusterTapped;
        if (Frame is IMapInteractionFrame interactionFrame)
            interactionFrame.CameraRequested += OnCameraRequested;

        UpdateInteraction();

        View.MapTapped += ViewOnMapTapped;
        View.MapLongTapped += ViewOnMapLongTapped;
        View.PinTapped += ViewOnPinTapped;

        // This usually returns early because the view is not yet sized or loaded; SizeChanged and
        // Loaded retry it.
        UpdateMapVisibleRegion();

        SubscribeOnPropertyChanged(Frame, nameof(IDataSourceProvider.DataSource), OnDataSourceChanged);
        OnDataSourceChanged();
    }

    protected override void Unbind()
    {
        Frame.PropertyChanged -= OnFramePropertyChanged;
        View.PropertyChanged -= OnViewPropertyChanged;
        View.SizeChanged -= OnViewSizeChanged;
        View.Loaded -= OnViewLoaded;
        View.ClusterTapped -= ViewOnClusterTapped;
        View.MapLongTapped -= ViewOnMapLongTapped;
        View.PinTapped -= ViewOnPinTapped;
        if (Frame is IMapInteractionFrame interactionFrame)
            interactionFrame.CameraRequested -= OnCameraRequested;
        // Cleared so that a later Bind starts without a stale request.
        _pendingCameraRequest = null;
        _initialCameraPending = false;
        View.MapTapped -= ViewOnMapTapped;

        base.Unbind();
    }

    private void OnViewSizeChanged(object? sender, EventArgs e)
    {
        if (_initialCameraPending)
            UpdateMapVisibleRegion();
    }

    /// <summary>
    /// Places the initial camera first and then replays any held request, so the request wins. The
    /// field is cleared before replay, so it cannot loop.
    /// </summary>
    private void OnViewLoaded(object? sender, EventArgs e)
    {
        if (_initialCameraPending)
            UpdateMapVisibleRegion();

        if (_pendingCameraRequest is not null)
        {
            var request = _pendingCameraRequest;
            _pendingCameraRequest = null;
            OnCameraRequested(Frame, request);
        }
    }

    private void UpdateInteraction()
    {
        if (Frame is not IMapInteractionFrame interactionFrame)
            return;

        View.IsClusteringEnabled = interactionFrame.IsClusteringEnabled;
        View.ClusterRadius = interactionFrame.ClusterRadius;
        View.ClusterMinZoom = interactionFrame.ClusterMinZoom;
        var padding = interactionFrame.ViewportPadding;
        // Converts the frame's padding into a MAUI Thickness for the view.
        View.ViewportPadding = new Microsoft.Maui.Thickness(padding.Left, padding.Top, padding.Right, padding.Bottom);
    }

    private void OnCameraRequested(object? sender, MapCameraRequestEventArgs request)
    {
        // Any earlier held request is overwritten.
        if (View.Handler is null || !View.IsLoaded)
        {
            _pendingCameraRequest = request;
            return;
        }

        // An explicit request counts as the first placement, so later frame changes move the
        // camera step by step and view regions flow back to the frame.
        _initialCameraPending = false;
        if (request.Kind == MapCameraRequestKind.FocusOn)
            View.FocusOn(request.Location.ToPosition());
        else
            View.ZoomBy(request.ZoomDelta);
    }

    private void ViewOnClusterTapped(object? sender, ClusterTappedEventArgs e)
    {
        if (Frame is not IMapInteractionFrame interactionFrame)
            return;

        // Collects the pin frames behind the cluster's pins.
        var frames = e.Pins
            .OfType<YandexMapKit.Maui.Views.Pin>()
            .Select(p => p.BindingContext)
            .OfType<IMapPinFrame>()
            .ToArray();

        // The frame is asked only when every pin carries a pin frame. The OR keeps Handled true if
        // an earlier handler set it.
        if (frames.Length == e.Pins.Count)
            e.Handled |= interactionFrame.MapClusterClick(Array.AsReadOnly(frames));
    }

    private void OnFramePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_updatingFrame)
            return;

        switch (e.PropertyName)
        {
            case nameof(IMapInteractionFrame.IsClusteringEnabled):
            case nameof(IMapInteractionFrame.ClusterRadius):
            case nameof(IMapInteractionFrame.ClusterMinZoom):
            case nameof(IMapInteractionFrame.ViewportPadding):
                UpdateInteraction();
                break;
            case nameof(IMapFrame.Center):
                // Before the first placement, a new Center is applied together with ZoomLevel as a
                // whole region.
                if (_initialCameraPending)
                {
                    UpdateMapVisibleRegion();
                    break;
                }
                if (!Frame.Center.Undefined)
                    View.FocusOn(Frame.Center.ToPosition());
                break;
            case nameof(IMapFrame.ZoomLevel):
                // Zooms by the difference from the live camera: frame level 12 against camera zoom
                // 10.4 gives ZoomBy(1.6). Without a camera, the whole region is set instead.
                if (!_initialCameraPending && View.TryGetCamera(out var currentCenter, out var currentZoom))
                    View.ZoomBy(Frame.ZoomLevel - currentZoom);
                else
                    UpdateMapVisibleRegion();
                break;

            case nameof(IMapFrame.ViewPort):
                // A ViewPort is applied only when both corners are defined, and it also ends the
                // initial wait.
                if (!Frame.ViewPort.TopLeft.Undefined && !Frame.ViewPort.BottomRight.Undefined)
                {
                    _initialCameraPending = false;
                    View.SetRegion(Frame.ViewPort.TopLeft, Frame.ViewPort.BottomRight);
                }
                break;
        }
    }

    private void OnViewPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(YandexMapKit.Maui.Views.Map.VisibleRegion):
                UpdateFrameViewPort();
                break;
            case nameof(YandexMapKit.Maui.Views.Map.ItemTemplateSelector) or nameof(YandexMapKit.Maui.Views.Map.ItemTemplate):
                // When another selector is assigned, it is rewrapped so pin templates keep the frame
                // binding; the wrapper reads the map's current template itself.
                if (View.ItemTemplateSelector is not DataTemplateSelectorWrapper)
                    OnDataSourceChanged();
                break;
        }
    }

    private void ViewOnMapTapped(object? sender, MapClickedEventArgs e)
    {
        Frame.MapClick(new SolmeTix.Location(e.Location.Latitude, e.Location.Longitude));
    }

    private void ViewOnMapLongTapped(object? sender, MapClickedEventArgs e)
    {
        Frame.MapLongClick(new SolmeTix.Location(e.Location.Latitude, e.Location.Longitude));
    }

    private void ViewOnPinTapped(object? sender, PinClickedEventArgs e)
    {
        // pinFrame is null when the pin's binding context is not a pin frame, and it is passed on
        // as null.
        var pinFrame = (e.Pin as YandexMapKit.Maui.Views.Pin)?.BindingContext as IMapPinFrame;
        Frame.MapPinClick(pinFrame);
    }

    private void UpdateMapVisibleRegion()
    {
        // Does nothing until the view has a size, a handler and is loaded, so the first placement
        // waits for SizeChanged or Loaded.
        if (View.Bounds.Height <= 0 || View.Bounds.Width <= 0 || View.Handler is null || !View.IsLoaded)
            return;

        _initialCameraPending = false;
        // Center plus ZoomLevel take precedence over ViewPort. With neither defined, the view's
        // current region is copied into the frame instead.
        if (!Frame.Center.Undefined)
        {
            View.SetRegion(Frame.Center, Frame.ZoomLevel);
            return;
        }

        if (!Frame.ViewPort.TopLeft.Undefined && !Frame.ViewPort.BottomRight.Undefined)
            View.SetRegion(Frame.ViewPort.TopLeft, Frame.ViewPort.BottomRight);
        else
            UpdateFrameViewPort();
    }

    private void UpdateFrameViewPort()
    {
        // Skipped before binding, before the first placement and while already writing.
        if (!IsBinded || _initialCameraPending || _updatingFrame)
            return;

        if (View.Bounds.Height <= 0 || View.Bounds.Width <= 0 || View.VisibleRegion is null)
            return;

        _updatingFrame = true;
        try
        {
            // The live camera gives a fractional zoom, which is rounded. Otherwise center and
            // level are derived from VisibleRegion.
            if (View.TryGetCamera(out var center, out var zoom))
            {
                Frame.Center = center;
                Frame.ZoomLevel = (int)Math.Round(zoom);
            }
            else
            {
                Frame.Center = new SolmeTix.Location(View.VisibleRegion.Center.Latitude, View.VisibleRegion.Center.Longitude);
                Frame.ZoomLevel = View.GetZoomLevel();
            }
            // An 800-high, 400-wide view gives 2.
            Frame.HeightToWidthAspect = View.Bounds.Height / View.Bounds.Width;

            // Corners are the center plus or minus half the spans: center latitude 50 with 2
            // degrees gives top 51 and bottom 49.
            var topLeft = new SolmeTix.Location(
                View.VisibleRegion.Center.Latitude + View.VisibleRegion.LatitudeDegrees / 2,
                View.VisibleRegion.Center.Longitude - View.VisibleRegion.LongitudeDegrees / 2);
            var bottomRight = new SolmeTix.Location(
                View.VisibleRegion.Center.Latitude - View.VisibleRegion.LatitudeDegrees / 2,
                View.VisibleRegion.Center.Longitude + View.VisibleRegion.LongitudeDegrees / 2);
            Frame.ViewPort = new LocationRect(topLeft, bottomRight);
        }
        finally
        {
            _updatingFrame = false;
        }
    }

    private void OnDataSourceChanged()
    {
        try
        {
            // The selector is wrapped before ItemsSource is set, so pins built for the new items
            // get templates that carry the frame binding. Any failure is written to the console
            // and rethrown.
            if (View.ItemTemplateSelector is not DataTemplateSelectorWrapper)
                View.ItemTemplateSelector = new DataTemplateSelectorWrapper(View);

            View.ItemsSource = Frame.DataSource;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
    }

    /// <summary>
    /// Wraps the map's own selector, captured at construction, and keeps the map so each selection
    /// reads its current ItemTemplate.
    /// </summary>
    private class DataTemplateSelectorWrapper : DataTemplateSelector
    {
        private readonly DataTemplateSelector? _parent;
        private readonly YandexMapKit.Maui.Views.Map _owner;

        public DataTemplateSelectorWrapper(YandexMapKit.Maui.Views.Map owner)
        {
            _parent = owner.ItemTemplateSelector;
            _owner = owner;
        }

        /// <summary>
        /// A parent selector overrides the map's template; with neither, selection throws.
        /// </summary>
        protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
        {
            var template = _owner.ItemTemplate;
            if (_parent is not null)
                template = _parent.SelectTemplate(item, container);

            if (template is null)
                throw new Exception($"Cannot select data template for {item}");

            // Binds FrameProperty to the item itself. The check adds the binding only once per
            // template object, however many items reuse it.
            if (!template.Bindings.ContainsKey(FrameBinder.FrameProperty))
                template.SetBinding(FrameBinder.FrameProperty, Binding.Create(static (object context) => context));

            return template;
        }
    }
}
