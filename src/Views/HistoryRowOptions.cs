using System.Windows;
using System.Windows.Controls;
using ValriNor.Core;

namespace ValriNor.Views;

/// <summary>Per-row inputs for a history row.</summary>
public sealed record HistoryRowOptions(
    string Meta, string Language, string Query, bool First,
    Func<string, bool> Copy, Action CopyRaw, Action Delete, bool CanDelete = true);
