namespace Storage.Server.Controllers.Models.V2.DocumentVersions
{
    /// <summary>
    /// Renames a document version under optimistic concurrency; a retry must resend the same
    /// RequestId with the same body so it counts as a replay.
    /// </summary>
    public sealed class SetDocumentVersionNameModel
    {
        /// <summary>
        /// Название версии документа
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Expected document metadata revision for optimistic concurrency control.
        /// <para>Use the latest revision returned by "DataGraph/document/document.info" or "DataGraph/document/document.locate".</para>
        /// <para>A mismatch returns HTTP 412 version_conflict.</para>
        /// </summary>
        public int ExpectedMetadataRevision { get; set; }

        /// <summary>
        /// Client-supplied, globally unique (per target document's DataStorageId) operation
        /// identifier. Retries MUST reuse the same value for the same logical operation.
        /// <para>A repeat with the same value and same (ExpectedMetadataRevision, Name) is
        /// recognized as a deterministic replay during the retry window. A repeat with the same value after the window
        /// closes returns HTTP 500 from the metadata-store uniqueness constraint.
        /// A repeat with the same value but a different body at OCC success returns HTTP 409
        /// request_id_mismatch.</para>
        /// <para>A repeat with the same value and an OCC failure body (version_conflict or
        /// version_ambiguous_hole) requests an observational lookup: no mutation is applied, and a
        /// 409 is returned carrying the recorded original result if found.</para>
        /// <para>Format: "{portalUserId}:{timestampMs}:{guid32hex}", lowercase, total length &lt;=256.
        /// The originator owns the value; once committed, a unique value identifies the operation.</para>
        /// </summary>
        public string RequestId { get; set; }
    }
}
