namespace ElsaNix.Windows.Services;

/// <summary>
/// The integration seam between hotkeys/Dock and the desktop document workspace.
/// One inversion keeps Platform and Services independent of WorkspaceController
/// (and its page HTML) and avoids a circular DI dependency.
/// </summary>
public interface IWorkspaceContext
{
    /// <summary>
    /// Lets hotkey and Dock code decide whether dictation and command results go to the workspace
    /// document instead of the foreground app, without referencing WorkspaceController or its page
    /// HTML.
    /// </summary>
    bool IsWorkspaceActive { get; }
    /// <summary>The command source: card selection else whole document.</summary>
    string GetCommandSource();
    /// <summary>Apply a successful AI workspace result and rebuild cards.</summary>
    void ApplyCommandResult(string action, string output, string text, string? message = null);
    /// <summary>Append dictated text to the document.</summary>
    void AppendDictation(string text);
    /// <summary>Show a transient status message. Called before the document is saved;
    /// writing document.md fires FileSystemWatcher, which rebuilds cards and would
    /// wipe a status message that already displayed.</summary>
    void ShowStatus(string message);
}
