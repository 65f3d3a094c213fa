using Avalonia.Headless;

namespace Brimelor.Tests.App;

/// <summary>One headless Avalonia session for the tests that build the program's views.</summary>
public static class Headless
{
    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(Brimelor.App.App)));

    public static Task<T> Run<T>(Func<T> work) => Session.Value.Dispatch(work, CancellationToken.None);
}
