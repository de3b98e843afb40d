namespace PelvaZo.Services;

/// <summary>Exit code and the full standard output and error of one command-line tool run.</summary>
public sealed record GeminiCliResponse(int ExitCode, string Output, string Error);
