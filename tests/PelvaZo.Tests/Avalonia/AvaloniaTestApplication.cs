using Avalonia.Headless;

// One headless session for the test assembly: Avalonia's dispatcher is process-wide, so every UI
// test class dispatches to this session (HeadlessUnitTestSession.GetOrStartForAssembly).
[assembly: AvaloniaTestApplication(typeof(PelvaZo.UI.Avalonia.App))]
