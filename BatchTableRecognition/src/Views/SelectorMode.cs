/*
 * Selector modes: choose anchor cells or table header cells.
 */
namespace BatchTableRecognition.Views;

public enum SelectorMode
{
    Anchor,
    TableHeader
}
