/*
 * Converts domain locations to MAUI coordinates and positions a Yandex map camera. A region is
 * given either by two corners or by a center plus an integer zoom level. The center-and-zoom form
 * goes through a Mercator pixel space where each level below MAX_LEVEL doubles the span one view
 * pixel covers. GetZoomLevel runs that relation backwards from the visible region. TryGetCamera
 * reads the native camera when the platform view exposes one.
 */
using SensorLocation = Microsoft.Maui.Devices.Sensors.Location;
using YandexMapKit.Maui.Views;
using SolmeTix.Maps.Core;

namespace SolmeTix.Maps.Maui.Yandex;

internal static class MapsExtentionMethods
{
    private const double MERCATOR_OFFSET = 268435456;
    private const double MERCATOR_RADIUS = 85445659.44705395;
    /// <summary>
    /// At this level one view pixel equals one pixel-space unit, and each level below it doubles
    /// that.
    /// </summary>
    private const int MAX_LEVEL = 20;

    public static SensorLocation ToPosition(this global::SolmeTix.Location self)
    {
        return new SensorLocation(self.Latitude, self.Longitude);
    }

    /// <summary>
    /// Succeeds only when the handler's platform view is the native MapKit view with a map window.
    /// Otherwise it reports Location.Unknown, zoom 0 and false. The native zoom may be fractional.
    /// </summary>
    public static bool TryGetCamera(this Map self, out global::SolmeTix.Location target, out double zoom)
    {
        if (self.Handler?.PlatformView is Com.Yandex.Mapkit.Mapview.MapView nativeView &&
            nativeView.MapWindow != null)
        {
            var cameraPosition = nativeView.MapWindow.Map.CameraPosition;
            target = new global::SolmeTix.Location(cameraPosition.Target.Latitude, cameraPosition.Target.Longitude);
            zoom = cameraPosition.Zoom;
            return true;
        }

        target = global::SolmeTix.Location.Unknown;
        zoom = 0;
        return false;
    }

    public static int GetZoomLevel(this Map self)
    {
        // Returning 0 here also keeps the logarithm's argument positive.
        if (self.VisibleRegion == null || self.Bounds.Width <= 0 || self.VisibleRegion.LongitudeDegrees <= 0)
            return 0;

        // Longitude span times MERCATOR_RADIUS·π/180 is the span in pixel-space units, and
        // dividing by the view width gives the scale. Its log2 is the number of levels below
        // MAX_LEVEL: a scale of 8 gives 3, so level 17. The result is not clamped.
        var zoomLevel = Math.Log(self.VisibleRegion.LongitudeDegrees * MERCATOR_RADIUS * Math.PI
                                 / (180.0 * self.Bounds.Size.Width), 2);
        return (int)(MAX_LEVEL - Math.Round(zoomLevel));
    }

    private static double LongitudeToPixelSpaceX(double longitude)
    {
        return Math.Round(MERCATOR_OFFSET + MERCATOR_RADIUS * longitude * Math.PI / 180.0);
    }

    private static double LatitudeToPixelSpaceY(double latitude)
    {
        // Y grows southward because the projected value is subtracted from the offset.
        return Math.Round(MERCATOR_OFFSET - MERCATOR_RADIUS *
                          Math.Log((1 + Math.Sin(latitude * Math.PI / 180.0)) / (1 - Math.Sin(latitude * Math.PI / 180.0))) / 2.0);
    }

    private static double PixelSpaceXToLongitude(double pixelX)
    {
        // These two helpers invert the projections above; input is rounded first, matching their
        // rounded output.
        return (Math.Round(pixelX) - MERCATOR_OFFSET) / MERCATOR_RADIUS * 180.0 / Math.PI;
    }

    private static double PixelSpaceYToLatitude(double pixelY)
    {
        return (Math.PI / 2 - 2 * Math.Atan(Math.Exp((Math.Round(pixelY) - MERCATOR_OFFSET) / MERCATOR_RADIUS))) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Projects the center into pixel space and scales the view size by 2^(MAX_LEVEL − zoomLevel).
    /// It then converts the corners of the rectangle around the center back to degrees.
    /// </summary>
    private static Span CoordinateSpanWithMapView(Microsoft.Maui.Graphics.Size mapSizeInPixels, SensorLocation centerCoordinate, int zoomLevel)
    {
        var centerPixelX = LongitudeToPixelSpaceX(centerCoordinate.Longitude);
        var centerPixelY = LatitudeToPixelSpaceY(centerCoordinate.Latitude);

        var zoomExponent = MAX_LEVEL - zoomLevel;
        // For example, zoomLevel 18 gives scale 4, so a 400-pixel-wide view covers 1600
        // pixel-space units.
        var zoomScale = Math.Pow(2, zoomExponent);

        var scaledMapWidth = mapSizeInPixels.Width * zoomScale;
        var scaledMapHeight = mapSizeInPixels.Height * zoomScale;

        var topLeftPixelX = centerPixelX - scaledMapWidth / 2;
        var topLeftPixelY = centerPixelY - scaledMapHeight / 2;

        // find delta between left and right longitudes
        var minLng = PixelSpaceXToLongitude(topLeftPixelX);
        var maxLng = PixelSpaceXToLongitude(topLeftPixelX + scaledMapWidth);
        var longitudeDelta = maxLng - minLng;

        // find delta between top and bottom latitudes
        var minLat = PixelSpaceYToLatitude(topLeftPixelY);
        var maxLat = PixelSpaceYToLatitude(topLeftPixelY + scaledMapHeight);
        // Y grows southward, so the bottom edge has the smaller latitude; longitude needs no Abs
        // because X grows eastward.
        var latitudeDelta = Math.Abs(maxLat - minLat);

        return new Span(latitudeDelta, longitudeDelta);
    }

    public static void SetRegion(this Map self, global::SolmeTix.Location topLeftLocation, global::SolmeTix.Location bottomRightLocation)
    {
        if (topLeftLocation.Undefined || bottomRightLocation.Undefined)
            return;

        // Top-left (10, 20) and bottom-right (6, 28) give spans 4 and 8 around center (8, 24).
        var latitudeSpan = topLeftLocation.Latitude - bottomRightLocation.Latitude;
        var longitudeSpan = bottomRightLocation.Longitude - topLeftLocation.Longitude;
        var region = new YandexMapKit.Maui.CoreMaps.Primitives.MapSpan(new SensorLocation(bottomRightLocation.Latitude + latitudeSpan / 2, topLeftLocation.Longitude + longitudeSpan / 2), latitudeSpan, longitudeSpan);
        self.MoveToRegion(region);
    }

    public static void SetRegion(this Map self, global::SolmeTix.Location center, int zoomLevel)
    {
        // 25 becomes 20 and −3 becomes 0.
        zoomLevel = Math.Max(0, Math.Min(zoomLevel, MAX_LEVEL));

        var location = new SensorLocation(center.Latitude, center.Longitude);
        var padding = self.ViewportPadding;
        // The span covers the area inside the viewport padding. Each side is at least 1, so an
        // unmeasured view still yields a finite span.
        var contentSize = new Microsoft.Maui.Graphics.Size(
            Math.Max(1, self.Width - padding.Left - padding.Right),
            Math.Max(1, self.Height - padding.Top - padding.Bottom));
        var span = CoordinateSpanWithMapView(contentSize, location, zoomLevel);
        var region = new YandexMapKit.Maui.CoreMaps.Primitives.MapSpan(location, span.LatitudeDelta, span.LongitudeDelta);
        self.MoveToRegion(region);
    }

    class Span
    {
        public double LatitudeDelta;
        public double LongitudeDelta;

        public Span(double latitudeDelta, double longitudeDelta)
        {
            this.LatitudeDelta = latitudeDelta;
            this.LongitudeDelta = longitudeDelta;
        }
    }
}
