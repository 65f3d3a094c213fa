using Avalonia;
using Avalonia.Headless;

namespace Brimelor.Tests.App;

/// <summary>One headless Avalonia session, drawing with Skia, for the tests that build the program's views.</summary>
public static class Headless
{
    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(Headless)));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Brimelor.App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static Task<T> Run<T>(Func<T> work) => Session.Value.Dispatch(work, CancellationToken.None);
}
