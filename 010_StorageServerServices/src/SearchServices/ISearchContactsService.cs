using System.Collections.Generic;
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
     }
 }
