// Compile-only stand-in for the WPF-UI library (used on non-Windows builds; Windows builds reference the real WPF-UI package).
namespace Wpf.Ui.Controls;

/// <summary>The Fluent System Icons the app uses (the real enum has thousands).</summary>
public enum SymbolRegular
{
    Empty,
    CheckmarkCircle16,
    CheckmarkCircle24,
    Crown24,
    DocumentTable24,
    ErrorCircle16,
    Home24,
    Info24,
    Mail24,
    Person24,
    QuestionCircle24,
    Settings24,
    TableSimple24,
    Warning24,
}
