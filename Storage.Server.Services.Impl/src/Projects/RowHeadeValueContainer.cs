/*
 * Pairs a header with its value, treating values containing "<p" as HTML.
 */
using Storage.Server.Contracts.Projects;
using System;

namespace Storage.Server.Services.Impl.Projects;

sealed class RowHeadeValueContainer
{
    internal string Header { get; set; }

    internal string Value { get; set; }

    internal bool IsHtml => Value != null && Value.Contains("<p");
}
