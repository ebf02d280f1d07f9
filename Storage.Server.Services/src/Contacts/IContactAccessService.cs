/*
 * Contract for applying contact-visibility permissions for a current user, who may be null, to a
 * single item, a list, a paged list, or a list with given relations and recommendations. Each
 * overload returns items of the same IHideContact type.
 */
using System.Collections.Generic;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;

#nullable enable

namespace Storage.Server.Services.Contacts;

public interface IContactAccessService {
    T? CheckPermissions<T>(T? details, User? currentUser) 
        where T : IHideContact;

    List<T> CheckPermissions<T>(List<T> details, User? currentUser) 
        where T : IHideContact;

    List<T> CheckPermissions<T>(List<T> details, List<ChatUserRelation> relations, List<ChatUserRecommendation> recomendations, User? currentUser) 
        where T : IHideContact;

    EnumerablePaging<T> CheckPermissions<T>(EnumerablePaging<T> details, User? currentUser) 
        where T : IHideContact;
}
