using System.Collections.Generic;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.SearchServices.Enitites;

 namespace Storage.Server.Services.SearchServices
 {
     /// <summary>
     /// Search returns short contacts, SearchContactData returns full contacts, and GetUser returns
     /// details for one id.
     /// </summary>
     public interface ISearchContactsService
     {
         List<ShortContact> Search(SearchContactsServiceRequest request);
         List<Contact> SearchContactData(SearchContactsServiceRequest request);
         ContactDetails GetUser(long id);

         /// <summary>
         /// Contacts of the named index who work in the company of the given contact, the contact itself left out.
         /// </summary>
         List<ShortContact> FindRecommended(long contactId, string indexName);

         /// <summary>The user's contacts (his relations), all of them or those in the given state.</summary>
         List<ShortContact> Get(long userId);
         List<ShortContact> Get(long userId, ChatUserRelationState state);

         /// <summary>The contact whose phone or e-mail is the text.</summary>
         ContactDetails GetContactByEmailOrPhone(string text);

         /// <summary>The contact of the JID.</summary>
         ContactDetails GetUser(string jid);

         /// <summary>A page of the contacts recommended to the owner.</summary>
         EnumerablePaging<ShortContact> GetRecommended(RecommendationRequest request);

         /// <summary>The contact is no longer recommended to the user.</summary>
         void RemoveRecommended(long contactId, long userId);

         /// <summary>Records the owner's invitation of the contact; false when the contact refused or blocked the owner's invitations.</summary>
         bool InviteContact(InviteContactRequest request);
     }
 }
