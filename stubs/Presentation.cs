// Stand-in for the app framework's view binding (SolmeTix.MAUI.Presentation): setting
// FrameBinder.FrameProperty on a view binds every registered controller that fits the view and frame.
using System.ComponentModel;

namespace SolmeTix.MAUI.Presentation;

public abstract class BindingController
{
    internal abstract bool TryBind(BindableObject view, object frame);

    internal abstract void Release();
}

public abstract class BindingController<TView, TFrame> : BindingController
{
    private readonly List<Action> _unsubscriptions = new();

    public TView View { get; private set; } = default!;
    public TFrame Frame { get; private set; } = default!;
    public bool IsBinded { get; private set; }

    protected abstract void Bind();

    protected virtual void Unbind()
    {
        _unsubscriptions.ForEach(unsubscribe => unsubscribe());
        _unsubscriptions.Clear();
        IsBinded = false;
    }

    protected void SubscribeOnPropertyChanged(INotifyPropertyChanged source, string propertyName, Action handler)
    {
        SubscribeOnPropertyChanged(source, name => { if (name == propertyName) handler(); });
    }

    protected void SubscribeOnPropertyChanged(INotifyPropertyChanged source, Action<string> handler)
    {
        PropertyChangedEventHandler onChanged = (_, e) => handler(e.PropertyName ?? "");
        source.PropertyChanged += onChanged;
        _unsubscriptions.Add(() => source.PropertyChanged -= onChanged);
    }

    internal override bool TryBind(BindableObject view, object frame)
    {
        if (view is not TView typedView || frame is not TFrame typedFrame)
            return false;

        View = typedView;
        Frame = typedFrame;
        IsBinded = true;
        Bind();
        return true;
    }

    internal override void Release() => Unbind();
}

public static class FrameBinder
{
    public static readonly List<Func<BindingController>> Controllers = new();

    public static readonly BindableProperty FrameProperty =
        BindableProperty.CreateAttached("Frame", typeof(object), typeof(FrameBinder), null, propertyChanged: OnFrameChanged);

    private static readonly BindableProperty BoundProperty =
        BindableProperty.CreateAttached("Bound", typeof(List<BindingController>), typeof(FrameBinder), null);

    public static void SetFrame(BindableObject view, object? frame) => view.SetValue(FrameProperty, frame);

    private static void OnFrameChanged(BindableObject view, object? oldFrame, object? newFrame)
    {
        (view.GetValue(BoundProperty) as List<BindingController>)?.ForEach(controller => controller.Release());
        var bound = new List<BindingController>();
        view.SetValue(BoundProperty, bound);
        if (newFrame is null)
            return;

        foreach (var factory in Controllers)
        {
            var controller = factory();
            if (controller.TryBind(view, newFrame))
                bound.Add(controller);
        }
    }
}
