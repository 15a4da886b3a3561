// Stand-in for the app framework's map contracts (SolmeTix.Maps.Core), with the members that the
// binders call.
using System.Collections;
using System.ComponentModel;

namespace SolmeTix.Maps.Core;

public interface IDataSourceProvider
{
    IEnumerable? DataSource { get; }
}

public interface IMapFrame : IDataSourceProvider, INotifyPropertyChanged
{
    Location Center { get; set; }
    int ZoomLevel { get; set; }
    LocationRect ViewPort { get; set; }
    double HeightToWidthAspect { get; set; }
    UserTrackingMode UserTrackingMode { get; }
    Location UserLocation { get; set; }

    void MapClick(Location location);
    void MapLongClick(Location location);
    void MapPinClick(IMapPinFrame? pinFrame);
}

public interface IMapInteractionFrame : IMapFrame
{
    bool IsClusteringEnabled { get; }
    double ClusterRadius { get; }
    int ClusterMinZoom { get; }
    MapPadding ViewportPadding { get; }

    event EventHandler<MapCameraRequestEventArgs>? CameraRequested;

    bool MapClusterClick(IReadOnlyList<IMapPinFrame> pinFrames);
}

public interface IMapPinFrame : INotifyPropertyChanged
{
    object? WeakParent { get; }
    Location Location { get; }
    string? Title { get; }
    string? Subtitle { get; }
}

public interface IClusterableMapPinFrame : IMapPinFrame
{
    bool IsClusteringEnabled { get; }
}

public enum UserTrackingMode { Off, Follow }

public enum MapCameraRequestKind { FocusOn, ZoomBy }

public readonly record struct LocationRect(Location TopLeft, Location BottomRight);

public readonly record struct MapPadding(double Left, double Top, double Right, double Bottom);

public class MapCameraRequestEventArgs(MapCameraRequestKind kind, Location location, double zoomDelta) : EventArgs
{
    public MapCameraRequestKind Kind => kind;
    public Location Location => location;
    public double ZoomDelta => zoomDelta;
}
