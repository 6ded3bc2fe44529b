/*
 * Immutable records describe a stored copy and the result of restoring one.
 */
using System;

namespace CymeNia.Api;

public sealed record CopyInfo(Guid Id, DateTime TakenAt, string Kind, int Rows, long SizeBytes, long BooksVersion);

public sealed record RestoreResult(CopyInfo Restored, CopyInfo Before, int Epoch, long Version);
