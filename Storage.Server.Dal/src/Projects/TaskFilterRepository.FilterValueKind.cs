/*
 * Enumerates four value kinds: number, text, date and boolean.
 */
namespace Storage.Dal.Postgre.Impl.Projects;

public enum TaskFilterValueKind
{
	Number,
	Text,
	Date,
	Bool
}
