/*
 * Adds project and sprint model properties to the inherited favorite record fields.
 */
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.UserFavorites.Entities;

namespace Storage.Server.Services.UserFavorites.Dto;

public class UserProjectsFavoritesDto : UserFavoriteDataModel
{
    public ProjectModel Project { get; set; }
    
    public SprintModel Sprint { get; set; }
}
