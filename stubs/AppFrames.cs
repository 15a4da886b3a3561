// Stand-ins for the frames that an app hands in: a map frame and a pin frame that raise PropertyChanged
// on every set and record the clicks they are given.
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Location = SolmeTix.Location;
using SolmeTix.Maps.Core;

namespace Stubs;

public abstract class ObservableFrame : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public class MapFrame : ObservableFrame, IMapInteractionFrame
{
    public List<(string Click, object? Argument)> Clicks { get; } = new();

    public Location Center { get; set => Set(ref field, value); } = Location.Unknown;
    public int ZoomLevel { get; set => Set(ref field, value); }
    public LocationRect ViewPort { get; set => Set(ref field, value); } = new(Location.Unknown, Location.Unknown);
    public double HeightToWidthAspect { get; set => Set(ref field, value); }
    public UserTrackingMode UserTrackingMode { get; set => Set(ref field, value); }
    public Location UserLocation { get; set => Set(ref field, value); } = Location.Unknown;
    public IEnumerable? DataSource { get; set => Set(ref field, value); }
    public bool IsClusteringEnabled { get; set => Set(ref field, value); }
    public double ClusterRadius { get; set => Set(ref field, value); }
    public int ClusterMinZoom { get; set => Set(ref field, value); }
    public MapPadding ViewportPadding { get; set => Set(ref field, value); }

    public event EventHandler<MapCameraRequestEventArgs>? CameraRequested;

    public void RequestCamera(MapCameraRequestEventArgs request) => CameraRequested?.Invoke(this, request);

    public void MapClick(Location location) => Clicks.Add((nameof(MapClick), location));
    public void MapLongClick(Location location) => Clicks.Add((nameof(MapLongClick), location));
    public void MapPinClick(IMapPinFrame? pinFrame) => Clicks.Add((nameof(MapPinClick), pinFrame));

    public bool MapClusterClick(IReadOnlyList<IMapPinFrame> pinFrames)
    {
        Clicks.Add((nameof(MapClusterClick), pinFrames));
        return true;
    }
}

public class PinFrame : ObservableFrame, IClusterableMapPinFrame
{
    public object? WeakParent { get; set => Set(ref field, value); }
    public Location Location { get; set => Set(ref field, value); }
    public string? Title { get; set => Set(ref field, value); }
    public string? Subtitle { get; set => Set(ref field, value); }
    public bool IsClusteringEnabled { get; set => Set(ref field, value); }
}
