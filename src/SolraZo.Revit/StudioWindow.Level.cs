/*
 * Adds a private four-value Level enum nested inside StudioWindow.
 */
using System.Windows;

namespace SolraZo.Revit;

public sealed partial class StudioWindow : Window
{
    private enum Level { Good, Warn, Bad, Neutral }
}
