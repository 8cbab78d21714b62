using System.Collections.Generic;

namespace Lotr.Updater.ViewModels;

/// <summary>A module row.</summary>
public sealed class ModuleRow
{
    public string Name { get; set; }
    public string Version { get; set; }
    public string Detail { get; set; }
}

/// <summary>A file row inside an update-plan module drill-down.</summary>
public sealed class FileRow
{
    public string Kind { get; set; }
    public string Path { get; set; }
    public string Size { get; set; }
}

/// <summary>One module section in the update plan.</summary>
public sealed class PlanModuleRow
{
    public string Title { get; set; }
    public string Folder { get; set; }
    public string Summary { get; set; }
    public bool Expanded { get; set; }
    /// <summary>
    /// Files may be null when it is never assigned; bindings must tolerate an empty drill-down.
    /// </summary>
    public List<FileRow> Files { get; set; }
}

/// <summary>A label/value pair.</summary>
public sealed class Fact
{
    /// <summary>
    /// Label and Value are fixed at construction; a changed fact needs a new instance.
    /// </summary>
    public Fact(string label, string value) { Label = label; Value = value; }
    public string Label { get; }
    public string Value { get; }
}

/// <summary>An installed-module row with its status pill.</summary>
public sealed class BannerModuleRow
{
    public string Name { get; set; }
    public string Version { get; set; }
    public string Pill { get; set; }
    public string PillKind { get; set; }
}

/// <summary>A station row with its state and lit connectors.</summary>
public sealed class StationRow : ObservableObject
{
    private string _state = "todo";
    private string _note;
    private bool _leftLit;
    private bool _rightLit;

    /// <summary>
    /// Label and the Show flags are plain properties, so changes after binding are not pushed to
    /// the view.
    /// </summary>
    public string Label { get; set; }
    public bool ShowLeft { get; set; }
    public bool ShowRight { get; set; }

    public string State { get => _state; set => Set(ref _state, value); }
    public string Note { get => _note; set => Set(ref _note, value); }
    public bool LeftLit { get => _leftLit; set => Set(ref _leftLit, value); }
    public bool RightLit { get => _rightLit; set => Set(ref _rightLit, value); }
}

/// <summary>An issue/outcome row, optionally with a clickable link.</summary>
public sealed class IssueRow
{
    public string Text { get; set; }
    public string Severity { get; set; }
    public string LinkUrl { get; set; }
    public string LinkText { get; set; }
    /// <summary>
    /// An empty or null LinkUrl hides the link, whatever LinkText holds.
    /// </summary>
    public bool HasLink => !string.IsNullOrEmpty(LinkUrl);
}
