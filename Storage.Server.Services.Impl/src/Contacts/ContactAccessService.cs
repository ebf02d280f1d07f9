/*
 * Hides contact fields (email, job position, phone, manager) on contact objects, using the current
 * user's relation and recommendation records. Every public CheckPermissions overload ends in the
 * private HideContactDetails iterator; the single-item and paging overloads first pass through the
 * overload that loads the records from the two repositories. Fields are set on the items
 * themselves, and the iterator only runs when enumerated, so callers force it with ToList.
 */
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Contacts;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Services.Impl.Contacts;

public class ContactAccessService : IContactAccessService
{
    private readonly IChatUserRelationsRepository _relationsRepository;
    private readonly IChatUserRecommendationRepository _recommendationRepository;

    public ContactAccessService(IChatUserRelationsRepository relationsRepository, IChatUserRecommendationRepository recommendationRepository)
    {
        _relationsRepository = relationsRepository;
        _recommendationRepository = recommendationRepository;

    }

    /// <summary>
    /// Lazy iterator: nothing changes until the result is enumerated. For each contact, the first
    /// relation and then the first recommendation whose ContactId equals the contact's Id are
    /// applied. HideForAll, or any value outside the three named statuses, sets the field to null,
    /// while HideForMe and Showing keep it. Example: relation HideEmail = HideForAll and
    /// recommendation HidePhone = HideForMe give a null Email and an unchanged Phone. Contacts with
    /// no matching record pass through untouched.
    /// </summary>
    private IEnumerable<T> HideContactDetails<T>(IEnumerable<T> contacts, List<ChatUserRelation> relations, List<ChatUserRecommendation> recomendations, User currentUser) where T : IHideContact
    {
        foreach (var item in contacts)
        {
            var relational = relations.FirstOrDefault(x => x.ContactId == item.Id);
            if (relational != null)
            {
                item.Email = relational.HideEmail switch
                {
                    HideStatus.HideForAll => null,
                    HideStatus.HideForMe => item.Email,
                    HideStatus.Showing => item.Email,
                    _ => null,
                };
                item.JobPosition = relational.HideJobPosition switch
                {
                    HideStatus.HideForAll => null,
                    HideStatus.HideForMe => item.JobPosition,
                    HideStatus.Showing => item.JobPosition,
                    _ => null,
                };
                item.Phone = relational.HidePhone switch
                {
                    HideStatus.HideForAll => null,
                    HideStatus.HideForMe => item.Phone,
                    HideStatus.Showing => item.Phone,
                    _ => null,
                };
                item.Manager = relational.HideManager switch
                {
                    HideStatus.HideForAll => null,
                    HideStatus.HideForMe => item.Manager,
                    HideStatus.Showing => item.Manager,
                    _ => null,
                };
            }

            // Applied after the relation, so Showing here cannot bring back a value the relation
            // already set to null.
            var recomendational = recomendations.FirstOrDefault(x => x.ContactId == item.Id);
            if (recomendational != null)
            {
                item.Email = recomendational.HideEmail switch
                {
                    HideStatus.HideForAll => null,
                    HideStatus.HideForMe => item.Email,
                    HideStatus.Showing => item.Email,
                    _ => null,
                };
                item.JobPosition = recomendational.HideJobPosition switch
                {
                    HideStatus.HideForAll => null,
                    HideStatus.HideForMe => item.JobPosition,
                    HideStatus.Showing => item.JobPosition,
                    _ => null,
                };
                item.Phone = recomendational.HidePhone switch
                {
                    HideStatus.HideForAll => null,
                    HideStatus.HideForMe => item.Phone,
                    HideStatus.Showing => item.Phone,
                    _ => null,
                };
                item.Manager = recomendational.HideManager switch
                {
                    HideStatus.HideForAll => null,
                    HideStatus.HideForMe => item.Manager,
                    HideStatus.Showing => item.Manager,
                    _ => null,
                };
            }

            yield return item;
        }
    }

    /// <summary>
    /// A null input returns default without querying the repositories. Otherwise the item is
    /// wrapped in a one-element list so it takes the repository-loading path.
    /// </summary>
    public T CheckPermissions<T>(T details, User currentUser) where T : IHideContact
    {
        if (details == null)
            return default;

        return CheckPermissions(new List<T> { details }, currentUser)
            .FirstOrDefault();
    }

    public List<T> CheckPermissions<T>(List<T> details, List<ChatUserRelation> relations, List<ChatUserRecommendation> recomendations, User currentUser) where T : IHideContact
    {
        if (details == null)
            return null;

        // ToList forces the lazy iterator here, so the fields are hidden before this method
        // returns.
        return HideContactDetails(details, relations, recomendations, currentUser)
            .ToList();
    }

    public List<T> CheckPermissions<T>(List<T> details, User currentUser) where T : IHideContact
    {
        if (details == null)
            return null;

        // Both lookups use currentUser.Id, so currentUser must not be null. The null check above
        // covers only details.
        var relations = _relationsRepository.Get(currentUser.Id);

        var recomendations = _recommendationRepository.Get(new Contracts.Chat.Repositories.GetPagingRecommendation
        {
            OwnerId = currentUser.Id
        }).Data.ToList();

        return CheckPermissions(details, relations, recomendations, currentUser)
            .ToList();
    }

    public EnumerablePaging<T> CheckPermissions<T>(EnumerablePaging<T> details, User currentUser) where T : IHideContact
    {
        // The returned list is discarded. The hiding reaches the caller only through properties
        // set on the items themselves, and details itself is returned. details is dereferenced
        // without a null check.
        CheckPermissions(details.Data.ToList(), currentUser);

        return details;
    }
}
