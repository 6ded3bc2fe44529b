/*
 * Pairs a medicine with an optional Item and display strings.
 */
using System.Windows;
using System.Windows.Controls;
using CymeNia.Api;
using CymeNia.Books;

namespace CymeNia.UI.Modals;

public sealed record Similar(Medicine Medicine, Item? Mine, string Name, string Comp, string Stock);
