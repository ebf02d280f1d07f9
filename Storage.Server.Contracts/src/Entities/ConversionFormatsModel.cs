/*
 * Maps each document kind to two lists of formats: those that can be opened and those that can be
 * converted.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Entities;

public sealed class ConversionFormatsModel
{
    public Dictionary<DocumentKind, ConversionKindFormats> Kinds { get; set; }
}

public sealed class ConversionKindFormats
{
    public List<string> Openable { get; set; }
    public List<string> Convertible { get; set; }
}
