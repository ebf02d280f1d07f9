/*
 * Enumerates four editor kinds with explicit values zero through three.
 */
namespace Storage.Server.Services.Documents;

public enum EditorType
{
    Desktop = 0,
    Mobile = 1,
    Embedded = 2,
    External = 3
}
