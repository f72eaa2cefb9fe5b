/*
 * Immutable record pairing a source caption with its translation and a timestamp.
 */
using System;
namespace Simul.Models;
public sealed record CaptionLine(string Source, string Translation, DateTimeOffset Timestamp);
