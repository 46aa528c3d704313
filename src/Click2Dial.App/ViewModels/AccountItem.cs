/*
 * Immutable record that pairs an account name and detail text with a Brush for its dot.
 */
using Microsoft.UI.Xaml.Media;

namespace Click2Dial.App.ViewModels;

public sealed record AccountItem(string Name, string Detail, Brush Dot);
