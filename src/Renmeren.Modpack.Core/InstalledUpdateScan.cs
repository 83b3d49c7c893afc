/*
 * Immutable record bundling a flag, update items, warnings and a count; equality compares lists by
 * reference.
 */
using System.Collections.Generic;

namespace Renmeren.Modpack.Core;

public sealed record InstalledUpdateScan(
    bool HasMods,
    IReadOnlyList<InstalledUpdateItem> Updates,
    IReadOnlyList<string> Warnings,
    int RecognizedCount);
