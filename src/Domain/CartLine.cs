using CymeNia.Books;

namespace CymeNia.Domain;

/// <summary>A cart row: the drug, how many, and the packing being sold.</summary>
public sealed class CartLine
{
    public required Item Item { get; init; }
    /// <summary>
    /// Quantity in the selling unit; defaults to one.
    /// </summary>
    public double Qty { get; set; } = 1;

    /// <summary>Selling unit; "pack" unless set to a loose unit.</summary>
    public string Unit { get; set; } = Packing.PackUnit;

    /// <summary>Pack description of the item.</summary>
    public Packing Packing => Packing.Of(Item);

    /// <summary>"pack" unless the packing sells loose, in which case the loose
    /// unit: conversion is factor * qty.</summary>
    public string SoldUnit => Packing.SellsLoose ? Unit : Packing.PackUnit;
    /// <summary>
    /// Base stock units sold: quantity times the factor for the sold unit, so a non-loose packing
    /// always converts as whole packs whatever Unit holds.
    /// </summary>
    public double BaseQty => Qty * Packing.Factor(SoldUnit);
}
