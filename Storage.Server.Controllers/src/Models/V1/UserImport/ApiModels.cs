/*
 * Models for a user import over the API. A preview request uploads a file with parsing settings,
 * and its response describes the source columns, the total row count and warnings. A rows request
 * sends mapping entries and edited rows. Validation and confirm responses report each row with its
 * fields, resolved organization, roles and errors. ImportId appears on the preview response and on
 * the rows request. RowId and SourceRowNumber appear on row requests, validation rows and confirm
 * results, so these values can tie one row across those models. Every enum property is marked for
 * StringEnumConverter, so Newtonsoft.Json writes and reads it by name.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Storage.Server.Contracts.UserImport;

namespace Storage.Server.Controllers.Models.V1.UserImport;

/// <summary>
/// Parsing options for the uploaded file; Encoding defaults to "utf-8" and FirstRowContainsHeaders
/// to true.
/// </summary>
public sealed class UserImportSettingsDto
{
    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportColumnSeparator ColumnSeparator { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportTextQualifier TextQualifier { get; set; }

    public string? Encoding { get; set; } = "utf-8";

    public bool FirstRowContainsHeaders { get; set; } = true;
}

public sealed class UserImportReferenceDto
{
    public long Id { get; set; }

    public string? Name { get; set; }

    public long? CustomerId { get; set; }
}

public sealed class UserImportFilePreviewRequest
{
    public long? CustomerId { get; set; }

    /// <summary>
    /// null! only silences the nullable warning; the property holds null until binding assigns a
    /// file.
    /// </summary>
    public IFormFile File { get; set; } = null!;

    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportColumnSeparator ColumnSeparator { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportTextQualifier TextQualifier { get; set; }

    public string? Encoding { get; set; } = "utf-8";

    public bool FirstRowContainsHeaders { get; set; } = true;
}

public sealed class UserImportSourceColumnDto
{
    public string? SourceColumnId { get; set; }

    public int SourceColumnIndex { get; set; }

    public string? SourceName { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new instance or a payload without samples gives an empty list,
    /// not null.
    /// </summary>
    public List<string> SampleValues { get; set; } = [];

    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportField? SuggestedFieldCode { get; set; }

    public bool Ignored { get; set; }
}

public sealed class UserImportFilePreviewResponse
{
    /// <summary>
    /// Identifier that the rows request sends back in its own ImportId.
    /// </summary>
    public string? ImportId { get; set; }

    public string? FileName { get; set; }

    public UserImportSettingsDto? Settings { get; set; }

    public int TotalRows { get; set; }

    public List<UserImportSourceColumnDto> Columns { get; set; } = [];

    public List<string> Warnings { get; set; } = [];
}

public sealed class UserImportMappingDto
{
    /// <summary>
    /// Column position, matching SourceColumnIndex of a preview column.
    /// </summary>
    public int SourceColumnIndex { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportField? TargetFieldCode { get; set; }

    public bool Ignore { get; set; }
}

public sealed class UserImportRowRequest
{
    public string? RowId { get; set; }

    public int? SourceRowNumber { get; set; }

    /// <summary>
    /// Field values keyed by target field; each value may be null.
    /// </summary>
    public Dictionary<UserImportField, string?> Fields { get; set; } = [];

    public List<long> RoleIds { get; set; } = [];
}

public sealed class UserImportRowsRequest
{
    public string? ImportId { get; set; }

    public long? CustomerId { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportMode Mode { get; set; }

    public UserImportSettingsDto? Settings { get; set; }

    /// <summary>
    /// Mapping and Rows start empty, so a payload that omits them reads as empty lists.
    /// </summary>
    public List<UserImportMappingDto> Mapping { get; set; } = [];

    public List<UserImportRowRequest> Rows { get; set; } = [];
}

public sealed class UserImportFieldErrorDto
{
    public string? Field { get; set; }

    public string? Code { get; set; }

    public string? Message { get; set; }
}

public sealed class UserImportRowValidationDto
{
    public string? RowId { get; set; }

    public int? SourceRowNumber { get; set; }

    /// <summary>
    /// Reported alongside the Errors list for the same row.
    /// </summary>
    public bool IsValid { get; set; }

    public Dictionary<UserImportField, string?> Fields { get; set; } = [];

    /// <summary>
    /// Organization and roles are given as id and name references, each with an optional customer
    /// id.
    /// </summary>
    public UserImportReferenceDto? Organization { get; set; }

    public List<UserImportReferenceDto> Roles { get; set; } = [];

    public List<UserImportFieldErrorDto> Errors { get; set; } = [];
}

public sealed class UserImportSummaryDto
{
    public int Total { get; set; }

    public int Valid { get; set; }

    public int Invalid { get; set; }

    /// <summary>
    /// Flag reported next to the total, valid and invalid row counts.
    /// </summary>
    public bool CanImport { get; set; }
}

public sealed class UserImportValidationResponse
{
    public UserImportSummaryDto? Summary { get; set; }

    public List<UserImportRowValidationDto> Rows { get; set; } = [];
}

public sealed class UserImportConfirmRowResultDto
{
    public string? RowId { get; set; }

    public int? SourceRowNumber { get; set; }

    /// <summary>
    /// Per-row outcome, written by enum name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportRowStatus Status { get; set; }

    /// <summary>
    /// Nullable, so a row result can be reported without a user id.
    /// </summary>
    public long? UserId { get; set; }

    public Dictionary<UserImportField, string?> Fields { get; set; } = [];

    public UserImportReferenceDto? Organization { get; set; }

    public List<UserImportReferenceDto> Roles { get; set; } = [];

    public List<UserImportFieldErrorDto> Errors { get; set; } = [];
}

public sealed class UserImportConfirmResponse
{
    public int TotalCount { get; set; }

    /// <summary>
    /// Created and failed counts are reported next to TotalCount and an overall Status.
    /// </summary>
    public int CreatedCount { get; set; }

    public int FailedCount { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public UserImportStatus Status { get; set; }

    public List<UserImportConfirmRowResultDto> Results { get; set; } = [];
}
