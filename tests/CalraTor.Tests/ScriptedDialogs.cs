/*
 * Implements IDialogs from queues that each test fills. The file, save and PIN dialogs dequeue the
 * next scripted answer, and Queue.Dequeue throws InvalidOperationException when nothing was
 * queued; Confirm instead falls back to no. Messages, save prompts and about text go to Shown,
 * errors go to Errors, and PIN requests are kept so tests can check what was asked.
 */
using CalraTor.App.ViewModels;

namespace CalraTor.Tests;

/// <summary>Answers each dialog from the test's script, and keeps what was shown.</summary>
public sealed class ScriptedDialogs : IDialogs
{
    public Queue<string?> OpenAnswers { get; } = new();
    public Queue<string?> SaveAnswers { get; } = new();
    public Queue<bool> ConfirmAnswers { get; } = new();
    public Queue<PinAnswer> PinAnswers { get; } = new();
    public List<string> Shown { get; } = [];
    public List<string> Errors { get; } = [];
    public List<PinRequest> PinRequests { get; } = [];
    /// <summary>
    /// Receives the view model the app would show, so a test can capture it or drive it.
    /// </summary>
    public Action<LicenseeSettingsViewModel>? OnLicenseeSettings { get; set; }
    public Action<LicenceViewModel>? OnLicence { get; set; }

    public string? OpenFile(string title, string filter) => OpenAnswers.Dequeue();

    public string? SaveFile(string suggestedName, string description, string extension)
    {
        // Records the suggested file name, so tests can check the default names.
        Shown.Add("save as " + suggestedName);
        return SaveAnswers.Dequeue();
    }

    /// <summary>No, unless the script says yes.</summary>
    public bool Confirm(string message, string title)
    {
        Shown.Add(message);
        return ConfirmAnswers.TryDequeue(out var yes) && yes;
    }

    public void Error(string message) => Errors.Add(message);
    public void Info(string message) => Shown.Add(message);

    public PinAnswer AskPin(PinRequest request)
    {
        PinRequests.Add(request);
        return PinAnswers.Dequeue();
    }

    public void ShowLicenseeSettings(LicenseeSettingsViewModel settings) => OnLicenseeSettings?.Invoke(settings);
    public void ShowLicence(LicenceViewModel licence) => OnLicence?.Invoke(licence);
    public void ShowAbout(string licensedTo) => Shown.Add("about " + licensedTo);
}
