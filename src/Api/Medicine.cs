/*
 * Immutable records carry a medicine entry, a page of such entries with its count, and the fields
 * for a new entry.
 */
using System;
using System.Collections.Generic;

namespace CymeNia.Api;

public sealed record Medicine(Guid Id, string Name, string? Composition, string? Manufacturer, string? Pack, string? Form, string? Schedule, double? Mrp, string? Hsn, double? GstRate, bool Discontinued);

public sealed record MedicinePage(List<Medicine> Rows, long Total, int Page, int Size);

/// <summary>
/// Holds the same fields as Medicine except Id and Discontinued, which this record does not carry.
/// </summary>
public sealed record NewMedicine(string Name, string? Composition, string? Manufacturer, string? Pack, string? Form, string? Schedule, double? Mrp, string? Hsn, double? GstRate);
