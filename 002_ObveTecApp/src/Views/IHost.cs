using ObveTec.Core.Runtime;

namespace ObveTec.App.Views;

/// <summary>What the pages ask of the window that hosts them.</summary>
public interface IHost
{
    AppRuntime Rt { get; }
    DateTime Now { get; }
    double Scale { get; set; }
    void Go(string id);
    void OpenUrl(string url);
    void OpenPath(string path);
    Task Copy(string text);
    void Toast(string text);
    void Repaint();
}
