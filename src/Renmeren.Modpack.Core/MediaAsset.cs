/*
 * Names one media file by URL, with an optional SHA-256 and byte length.
 */
using System.Text.Json;

namespace Renmeren.Modpack.Core;

public sealed record MediaAsset(string Url, string? Sha256 = null, long? Size = null);
