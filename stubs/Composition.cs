// Stand-in for the app framework's module composition (SolmeTix.Generated): a module registers
// controller factories into the host's batch, where FrameBinder finds them.
using SolmeTix.MAUI.Presentation;

namespace SolmeTix.Generated;

public abstract class Module
{
    public abstract void RegisterServices(ICompositionBatch batch);
}

public interface ICompositionBatch
{
    void RegisterController(Func<BindingController> factory);
}

public class CompositionBatch : ICompositionBatch
{
    public void RegisterController(Func<BindingController> factory) => FrameBinder.Controllers.Add(factory);
}
