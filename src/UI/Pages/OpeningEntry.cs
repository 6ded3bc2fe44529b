/*
 * Immutable value record pairing an item with a batch input row, a flag and two strings.
 */
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.UI.Pages;

public sealed record OpeningEntry(
    Item        Item,
    bool        IsNew,
    BatchInput  Row,
    string      Name,
    string      Line);
