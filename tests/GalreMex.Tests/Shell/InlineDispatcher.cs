using Nordatra.WpfFoundation.Threading;

namespace GalreMex.Tests.Shell;

/// <summary>The UI dispatcher App registers, run on the calling thread: tests have no WPF dispatcher.</summary>
internal sealed class InlineDispatcher : IDispatcher
{
    public void BeginInvoke(Action action) => action();
    public void Invoke(Action action) => action();
    public bool CheckAccess() => true;
}
