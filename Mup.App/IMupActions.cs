/*
 * Declares the commands a front end can invoke: sorting and undo, page navigation, rule history,
 * item, folder, place and file actions, window control and updates. Several commands sit beside a
 * read-only bool named for them, and the four Async members return Task so callers can await them.
 */
using System.Threading.Tasks;

namespace Mup.App;

public interface IMupActions
{
    Task SortAsync();
    bool CanSort { get; }
    Task UndoAsync();
    bool CanUndo { get; }
    void OpenHome();
    void OpenPlaces();
    void OpenMonitors();
    void OpenHistory();
    void RulesUndo();
    bool CanRulesUndo { get; }
    void RulesRedo();
    bool CanRulesRedo { get; }
    void ResetRules();
    bool CanRulesReset { get; }
    void RemoveSelectedItem();
    void EditSelectedItem();
    void EditSelectedFolder();
    void RemoveSelectedFolder();
    void AddFolderRow();
    void TogglePinned();
    void OpenPreview();
    void ExcludeSelectedFile();
    void UnlockSelectedFile();
    void OpenSelectedFile();
    void ToggleSelectedPlaceAuto();
    void ToggleShortcuts();
    void MoveSelectedPlace();
    void RemoveSelectedPlace();
    /// <summary>
    /// Unlike the other Can properties, CanEditRules and CanOpenPage have no command of matching
    /// name beside them.
    /// </summary>
    bool CanEditRules { get; }
    void OpenSettings();
    bool CanOpenPage { get; }
    void Exit();
    void ShowWindow();
    void Quit();
    Task UpdateAsync();
    bool CanUpdate { get; }
    Task CheckUpdatesNowAsync();
    bool CanCheckUpdates { get; }
}
