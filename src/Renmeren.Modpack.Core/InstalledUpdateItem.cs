/*
 * Pairs a catalog package with the paths where it is installed.
 */
using System.Collections.Generic;

namespace Renmeren.Modpack.Core;

public sealed record InstalledUpdateItem(CatalogPackage Package,IReadOnlyList<string> InstalledPaths);
