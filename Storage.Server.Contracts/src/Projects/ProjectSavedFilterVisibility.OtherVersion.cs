/*
 * Who can see a saved filter; zero, the default, is Private.
 */
namespace Storage.Server.Contracts.Projects;

public enum ProjectSavedFilterVisibility
{
    Private = 0,
    Project = 1
}
