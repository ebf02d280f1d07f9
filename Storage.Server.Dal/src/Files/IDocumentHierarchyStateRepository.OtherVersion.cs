/*
 * Answers a single bool for a long id through IsUnavailableHierarchy.
 */
namespace Storage.Server.Dal.Files;

public interface IDocumentHierarchyStateRepository
{
    bool IsUnavailableHierarchy(long id);
}
