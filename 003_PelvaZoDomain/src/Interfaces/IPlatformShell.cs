/*
 * Abstracts platform shell actions: revealing a path, opening a URL and locating the shell
 * executable.
 */
namespace PelvaZo.Domain.Interfaces;

public interface IPlatformShell
{
    void RevealInFileManager(string path);
    void OpenUrl(string url);
    string GetShellExecutable();
}
