/*
 * Immutable record that pairs a line title and detail text with a Brush for its dot.
 */
using Microsoft.UI.Xaml.Media;

namespace Click2Dial.App.ViewModels;

public sealed record LineItem(string Title, string Detail, Brush Dot);
