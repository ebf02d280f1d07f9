/*
 * Turns stored user-action log records into display items (UserActionViewItem) and export rows
 * (UserActionExportItem), each with a list of linked titles, an action text and a comment. Each
 * record carries a JSON payload; the code picks a payload class from the record's JsonType or
 * TranslationKey, parses it with TryGetJson, and hands it to a per-type callback that adds the
 * titles. ResolveSingleJsonData and ProcessJson run the shared steps: copying the record fields,
 * working out the comment and action, and filling NewValues, SourceObject and TargetObject.
 * Separate paths handle transfer-submodule entries, status entries and prebuilt event and system
 * models. Records whose payload cannot be parsed, or whose type has no mapping, are dropped by
 * FastWhereNotNull.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.DbAccessProviders;
using Storage.Server.Dal.DocumentData;
using Storage.Server.Dal.Logging.Entities;
using Storage.Server.Dal.System;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using AddGroupUserActionJson = Storage.Server.Services.UserActions.Entities.AddGroupUserActionJson;
using DeleteMlEntryUserActionJson = Storage.Server.Services.UserActions.Entities.DeleteMlEntryUserActionJson;
using DeleteStatusUserActionJson = Storage.Server.Services.UserActions.Entities.DeleteStatusUserActionJson;
using DirectoryUserActionJson = Storage.Server.Services.UserActions.Entities.DirectoryUserActionJson;
using DocumentLockUserActionJson = Storage.Server.Services.UserActions.Entities.DocumentLockUserActionJson;
using DocumentUnlockUserActionJson = Storage.Server.Services.UserActions.Entities.DocumentUnlockUserActionJson;
using DocumentUserActionJson = Storage.Server.Services.UserActions.Entities.DocumentUserActionJson;
using Event = Storage.Server.Contracts.Events.Event;
using UserActionMlEntryTypes = Storage.Server.Services.UserActions.Entities.UserActionMlEntryTypes;
using UserActionOperations = Storage.Server.Services.UserActions.Entities.UserActionOperations;
using UserActionStatusTypes = Storage.Server.Services.UserActions.Entities.UserActionStatusTypes;
using Storage.Server.Dal.MlData;
using System.Reflection.PortableExecutable;
using Storage.Server.Services.UserActions.Model.Events;
using UserActionDelegateOperationTypes = Storage.Server.Contracts.UserActionDelegateOperationTypes;
using UserActionJsonTypes = Storage.Server.Services.UserActions.Entities.UserActionJsonTypes;


namespace Storage.Server.Services.Impl.UserActions;

public sealed partial class UserActionService : IUserActionService, IDisposable
{
	#region private

	/// <summary>
	/// Picks the payload class by TranslationKey, not JsonType, and returns at most one view item.
	/// A key with no branch gives an empty sequence. Most branches also turn a null from
	/// ProcessJson (payload failed to parse) into an empty array.
	/// </summary>
	public IEnumerable<UserActionViewItem> GetViewItems(string? culture, UserActionData item) //desktop
	{
		// The measurement scope is disposed when the method returns, so the time of whichever
		// branch runs is recorded under one name.
		using var __ = LogProfiler.Measure("Servers/UserActionService.GetViewItems");

		// Branches run in order and the first matching key wins. Keys are compared as constants,
		// so a key that differs only in case matches nothing.
		if (item.TranslationKey is UserActionJsonTypes.AddDocument)
		{
			// Adds two titles in a fixed order: the document first, then the folder that holds it.
			return UserActionService.ProcessJson<AddDocumentUserActionJson>(item.JsonData, json =>
			{
				return new[]
				{
					new UserActionViewItem
					{
						Date = item.Date,
						JsonType = item.JsonType,
						TranslationKey = item.TranslationKey,
						EntityType = item.EntityType,
						EntityId = item.EntityId,
						UserName = item.UserName,
						UserLogin = item.UserLogin,
						Titles = new List<UserActionTitles>
						{
							new()
							{
								// The title comes from GetDocName on the payload, and the URL is
								// built from the payload Id through the message settings service.
								Title = json.GetDocName(),
								Url =
									UserActionsHelper.GetDocumentUrl(_messageSettingsService,
										json.Id),
								Type = EntityTypes.Document
							},
							new()
							{
								Title = UserActionService.LocalizeDirectoryName(json.DirectoryName!, culture),
								Url =
									UserActionsHelper.GetFolderUrl(_messageSettingsService,
										json.DirectoryId),
								Type = EntityTypes.Folder
							}
						}
					}
				};
			}, logger: _logger!) ?? Array.Empty<UserActionViewItem>();
		}
		else if (item.TranslationKey is UserActionJsonTypes.Impersonation)
		{
			// Builds its single title from GetTitles, which combines the target and originator
			// names into one description with no URL. GetTitles returns an empty list when that
			// description is blank.
			return UserActionService.ProcessJson<ImpersonationUserActionJson>(item.JsonData, json =>
			{
				return new[]
				{
					new UserActionViewItem
					{
						Date = item.Date,
						JsonType = item.JsonType,
						TranslationKey = item.TranslationKey,
						EntityType = item.EntityType,
						EntityId = item.EntityId,
						UserName = item.UserName,
						UserLogin = item.UserLogin,
						Titles = UserActionService.GetTitles(json.TargetName, json.TargetLogin, json.TargetUserId, json.TargetName, json.TargetLogin, json.TargetUserId)
					}
				};
			}) ?? Array.Empty<UserActionViewItem>();
		}
		else if (item.TranslationKey is UserActionJsonTypes.DeleteDocument)
		{
			// Unlike AddDocument, each title is added only when its text is not blank, so a
			// payload without a name still gives a view item with just the folder title.
			return UserActionService.ProcessJson<DeleteDocumentUserActionJson>(item.JsonData, json =>
			{
				var titles = new List<UserActionTitles>();
				if (!string.IsNullOrWhiteSpace(json.Name))
				{
					titles.Add(new UserActionTitles
					{
						Title = json.Name,
						Url =
							UserActionsHelper.GetDocumentUrl(_messageSettingsService, json.Id),
						Type = EntityTypes.Document
					});
				}

				// When DirectoryName is null the directory id is used as text. For example,
				// DirectoryName null and DirectoryId 15 give the title "15", so the folder title
				// is added even when the name is missing.
				var directoryName = json.DirectoryName ??
									json.DirectoryId.ToString(CultureInfo.InvariantCulture);
				// The same fallback expression is evaluated again inside the initializer. Both
				// must stay in step, or the check and the shown title would disagree.
				if (!string.IsNullOrWhiteSpace(directoryName))
				{
					titles.Add(new UserActionTitles
					{
						Title = UserActionService.LocalizeDirectoryName(json.DirectoryName ??
							json.DirectoryId.ToString(CultureInfo.InvariantCulture), culture),
						Url =
							UserActionsHelper.GetFolderUrl(_messageSettingsService, json.DirectoryId),
						Type = EntityTypes.Folder
					});
				}

				return new[]
				{
					new UserActionViewItem
					{
						Date = item.Date,
						JsonType = item.JsonType,
						TranslationKey = item.TranslationKey,
						EntityType = item.EntityType,
						EntityId = item.EntityId,
						UserName = item.UserName,
						UserLogin = item.UserLogin,
						Titles = titles
					}
				};
			}, logger: _logger!) ?? Array.Empty<UserActionViewItem>();
		}
		else if (item.TranslationKey is UserActionJsonTypes.DeleteUser)
		{
			// The only title links to the deleted user's profile, labelled with the login or, when
			// the login is null, the numeric user id in invariant culture.
			return UserActionService.ProcessJson<DeleteUserUserActionJson>(item.JsonData, json =>
			{
				return new[]
				{
					new UserActionViewItem
					{
						Date = item.Date,
						JsonType = item.JsonType,
						TranslationKey = item.TranslationKey,
						EntityType = item.EntityType,
						EntityId = item.EntityId,
						UserName = item.UserName,
						UserLogin = item.UserLogin,
						Titles = new List<UserActionTitles>
						{
							new()
							{
								// For example, UserLogin null and UserId 42 give the title "42",
								// while the URL still uses 42.
								Title = $"{json.UserLogin ?? json.UserId.ToString(CultureInfo.InvariantCulture)}",
								Url =
									UserActionsHelper.GetProfileUrl(_messageSettingsService, json.UserId),
								Type = EntityTypes.User
							}
						}
					}
				};
			}, logger: _logger!) ?? Array.Empty<UserActionViewItem>();
		}
		else if (item.TranslationKey is UserActionJsonTypes.BlockUser)
		{
			// Same title shape as DeleteUser: the login, or else the id, linked to the profile.
			return UserActionService.ProcessJson<BlockUserUserActionJson>(item.JsonData, json =>
			{
				return new[]
				{
					new UserActionViewItem
					{
						Date = item.Date,
						JsonType = item.JsonType,
						TranslationKey = item.TranslationKey,
						EntityType = item.EntityType,
						EntityId = item.EntityId,
						UserName = item.UserName,
						UserLogin = item.UserLogin,
						Titles = new List<UserActionTitles>
						{
							new()
							{
								Title = $"{json.UserLogin ?? json.UserId.ToString(CultureInfo.InvariantCulture)}",
								Url =
									UserActionsHelper.GetProfileUrl(_messageSettingsService, json.UserId),
								Type = EntityTypes.User
							}
						}
					}
				};
			}, logger: _logger!) ?? Array.Empty<UserActionViewItem>();
		}
		else if (item.TranslationKey is UserActionJsonTypes.AttachDocumentVersion)
		{
			// Returns two titles: a fixed resource label with an empty URL, followed by the
			// attached document.
			return UserActionService.ProcessJson<DocumentUserActionJson>(item.JsonData,
				json => new[]
					{
						new UserActionViewItem
						{
							Date = item.Date,
							JsonType = item.JsonType,
							TranslationKey = item.TranslationKey,
							EntityType = item.EntityType,
							EntityId = item.EntityId,
							UserName = item.UserName,
							UserLogin = item.UserLogin,
							Titles = new List<UserActionTitles>
							{
								new()
								{
									// The label title has no Type set, so it keeps whatever
									// default UserActionTitles gives.
									Title = CommonResources.AddDocumentVersion,
									Url = ""
								},
								new()
								{
									Title = json.Document?.Name ?? json.Document?.Id.ToString()!,
									Url = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json.Document?.Id)
								}
							}
						}
					},
				logger: _logger!) ?? Array.Empty<UserActionViewItem>();
		}
		else if (item.TranslationKey == UserActionJsonTypes.ProtectPasswordDocument)
		{
			// Builds one document title from the payload; the name falls back to the document id
			// when it is null.
			var items = UserActionService.ProcessJson<DocumentUserActionJson>(item.JsonData,
				json =>
				{
					var titles = new List<UserActionTitles> { new UserActionTitles { Title = json.Document?.Name ?? json.Document?.Id.ToString()!, Url = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json.Document?.Id) } };

					return new[]
					{
						new UserActionViewItem
						{
							Date = item.Date,
							JsonType = item.JsonType,
							TranslationKey = item.TranslationKey,
							EntityType = item.EntityType,
							EntityId = item.EntityId,
							UserName = item.UserName,
							UserLogin = item.UserLogin,
							Titles = titles
						}
					};
				},
				logger: _logger!);

			return items;
		}
		else if (item.TranslationKey is UserActionJsonTypes.EntityShare)
		{
			// Adds titles in a fixed order: shared entities, then users, then roles. AddToTitles
			// skips any entry with a blank name.
			return UserActionService.ProcessJson<EntityShareUserActionJson>(item.JsonData, json =>
			{
				var titles = new List<UserActionTitles>();

				// Each shared entity is typed and linked by the record's EntityType, so every
				// entity in one record is taken to be of that same kind.
				foreach (var entity in json.Entities)
				{
					UserActionService.AddToTitles(entity.Name, UserActionsHelper.GetEntityUrl(_messageSettingsService,
						item.EntityType, entity.Id), titles, item.EntityType);
				}

				// FastAny guards each loop, so a null or empty Users list adds nothing.
				if (json.Users.FastAny())
				{
					foreach (var user in json.Users ?? new List<UserActionEntity>())
					{
						UserActionService.AddToTitles(user.Name, UserActionsHelper.GetProfileUrl(_messageSettingsService, user.Id), titles,
							EntityTypes.User);
					}
				}

				if (json.Roles.FastAny())
				{
					foreach (var role in json.Roles ?? new List<UserActionEntity>())
					{
						UserActionService.AddToTitles(role.Name, UserActionsHelper.GetRoleUrl(_messageSettingsService, role.Id), titles,
							EntityTypes.Role);
					}
				}

				return new[]
				{
					new UserActionViewItem
					{
						Date = item.Date,
						JsonType = item.JsonType,
						TranslationKey = item.TranslationKey,
						EntityType = item.EntityType,
						EntityId = item.EntityId,
						UserName = item.UserName,
						UserLogin = item.UserLogin,
						Titles = titles
					}
				};
			}) ?? Array.Empty<UserActionViewItem>();
		}
		else if (item.TranslationKey == UserActionJsonTypes.DocumentSignDataSigned)
		{
			// Returns the certificate title before the document title. When a name is null, the id
			// text is shown instead.
			return UserActionService.ProcessJson<DocumentUserActionJson>(item.JsonData,
				json =>
				{
					var titles = new List<UserActionTitles>
						{ 
                            new UserActionTitles
                            {
								// The certificate URL comes from GetCertificateUrl with the
								// certificate id, which may be null when the payload has no
								// certificate.
								Type = EntityTypes.EncryptionCertificate,
                                Title = json.Certificate?.Name ?? json.Certificate?.Id.ToString(),
                                Url = UserActionsHelper.GetCertificateUrl(_messageSettingsService,
                                json.Certificate?.Id)
                            },
                            new UserActionTitles
                            {
								Type = EntityTypes.Document,
                                Title = json.Document?.Name ?? json.Document?.Id.ToString(),
                                Url = UserActionsHelper.GetDocumentUrl(_messageSettingsService,
                                json.Document?.Id)
                            }
						};

					return new[]
					{
					new UserActionViewItem
					{
						Date = item.Date,
						JsonType = item.JsonType,
						TranslationKey = item.TranslationKey,
						EntityType = item.EntityType,
						EntityId = item.EntityId,
						UserName = item.UserName,
						UserLogin = item.UserLogin,
						Titles = titles
					}
				};
				},
				logger: _logger!) ?? Array.Empty<UserActionViewItem>();
		}
		else if (item.TranslationKey == UserActionJsonTypes.DocumentSignDataSigningFailed)
		{
			// A failed signing lists only the document, with no certificate title.
			return UserActionService.ProcessJson<DocumentUserActionJson>(item.JsonData,
				json =>
				{
					var titles = new List<UserActionTitles>
					{
						new UserActionTitles
						{
							Type = EntityTypes.Document,
							Title = json.Document?.Name ?? json.Document?.Id.ToString(),
							Url = UserActionsHelper.GetDocumentUrl(_messageSettingsService,
							json.Document?.Id)
						}
					};

					return new[]
					{
					new UserActionViewItem
					{
						Date = item.Date,
						JsonType = item.JsonType,
						TranslationKey = item.TranslationKey,
						EntityType = item.EntityType,
						EntityId = item.EntityId,
						UserName = item.UserName,
						UserLogin = item.UserLogin,
						Titles = titles
					}
				};
				},
				logger: _logger!) ?? Array.Empty<UserActionViewItem>();
		}
		else if (item.TranslationKey == UserActionJsonTypes.DocumentSignDataSignedVerify)
		{
			//Signature json is the same so its just hack
			return UserActionService.ProcessJson<DocumentSignatureUserActionJson>(item.JsonData,
			json =>
			{
				// The document title is always first. The certificate title follows only when the
				// signature names a certificate id.
				var titles = new List<UserActionTitles>
					{
						new UserActionTitles
						{
							Type = EntityTypes.Document,
							Title = json.Document?.Name ?? json.Document?.Id.ToString(),
							Url = UserActionsHelper.GetDocumentUrl(_messageSettingsService,
							json.Document?.Id)
						}
					};

				// With no CertificateId in the signature, no certificate title is added and the
				// item has a single title.
				if(json.Signature?.CertificateId != null)
				{
					titles.Add(new UserActionTitles
					{
						Type = EntityTypes.EncryptionCertificate,
						Title = json.Signature?.Name ?? json.Signature?.CertificateId.ToString(),
						Url = UserActionsHelper.GetCertificateUrl(_messageSettingsService,
						json.Signature?.CertificateId)
					});
				}
				

				return new[]
				{
					new UserActionViewItem
					{
						Date = item.Date,
						JsonType = item.JsonType,
						TranslationKey = item.TranslationKey,
						EntityType = item.EntityType,
						EntityId = item.EntityId,
						UserName = item.UserName,
						UserLogin = item.UserLogin,
						Titles = titles
					}
				};
			},
			logger: _logger!) ?? Array.Empty<UserActionViewItem>();
		}

        // Reached for any TranslationKey without a branch above.
        return Array.Empty<UserActionViewItem>();
	}
	/// <summary>
	/// Maps database records for the view, selecting the payload class by JsonType. A failed DAL
	/// result gives an empty array, so callers never see the failure itself.
	/// </summary>
	private UserActionViewItem[] ResolveViewItems(DalResult<UserActionData[]> items, string? culture)
	{
		// IsFailed is checked before Value is read.
		if (items.IsFailed)
		{
			return Array.Empty<UserActionViewItem>();
		}

		// Each record goes through ResolveSingleJsonData with a callback that only adds titles.
		// Action, comment and value strings are filled in by ResolveSingleJsonData itself.
		var formattedItems = items.Value
			.Select(item =>
			{
				// A JsonType with no case maps to null and is removed by FastWhereNotNull, so
				// unsupported records disappear from the result rather than raising an error.
				return item.JsonType switch
				{
					UserActionJsonTypes.AddDocument => ResolveSingleJsonData<AddDocumentUserActionJson>(item, culture, (json, view) =>
					{
						// The document and folder titles are each added only when their text is
						// not blank, so either may be missing.
						if (!string.IsNullOrWhiteSpace(json?.GetDocName()))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = json.GetDocName(),
								Url =
									UserActionsHelper.GetDocumentUrl(_messageSettingsService,
										json?.Id),
								Type = EntityTypes.Document
							});
						}

						if (!string.IsNullOrWhiteSpace(json?.DirectoryName))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = UserActionService.LocalizeDirectoryName(json.DirectoryName, culture),
								Url =
									UserActionsHelper.GetFolderUrl(_messageSettingsService,
										json?.DirectoryId),
								Type = EntityTypes.Folder
							});
						}
					}),
					UserActionJsonTypes.Impersonation => ResolveSingleJsonData<ImpersonationUserActionJson>(item, culture, (json, view) =>
					{
						// A profile title is added only for a positive TargetUserId with a
						// non-blank audit name; a zero or missing id adds nothing.
						var auditUserName = UserActionService.GetAuditUserName(json?.TargetName, json?.TargetLogin, json?.TargetUserId);
						if (json?.TargetUserId > 0 && !string.IsNullOrWhiteSpace(auditUserName))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = auditUserName,
								Url =
									UserActionsHelper.GetProfileUrl(_messageSettingsService,
										json.TargetUserId),
								Type = EntityTypes.User
							});
						}
					}),
					UserActionJsonTypes.DeleteDocument => ResolveSingleJsonData<DeleteDocumentUserActionJson>(item, culture, (json, view) =>
					{
						if (!string.IsNullOrWhiteSpace(json?.Name))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = json?.Name,
								Url =
									UserActionsHelper.GetDocumentUrl(_messageSettingsService,
										json?.Id),
								Type = EntityTypes.Document
							});
						}

						// Same id fallback as in GetViewItems: a null DirectoryName becomes the
						// DirectoryId text, so a folder title is still produced.
						var directoryName = json?.DirectoryName ?? json?.DirectoryId.ToString(CultureInfo.InvariantCulture);
						if (!string.IsNullOrWhiteSpace(directoryName))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = UserActionService.LocalizeDirectoryName(json.DirectoryName ??
									json.DirectoryId.ToString(CultureInfo.InvariantCulture), culture),
								Url =
									UserActionsHelper.GetFolderUrl(_messageSettingsService,
										json.DirectoryId),
								Type = EntityTypes.Folder
							});
						}
					}),
					UserActionJsonTypes.AddToFavorite or UserActionJsonTypes.RemoveFromFavorite => ResolveSingleJsonData<AddDeleteFavoriteUserActionJson>(item, culture, (json, view) =>
					{
						// Adding and removing a favourite share one payload class, and both link
						// the entity as a document.
						if (!string.IsNullOrWhiteSpace(json?.Entity?.Name))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = json?.Entity?.Name,
								Url = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Entity?.Id),
								Type = EntityTypes.Document
							});
						}
					}),
					UserActionJsonTypes.RemovePathFavorite => ResolveSingleJsonData<GetFavoriteUserActionJson>(item, culture, (json, view) =>
					{
						// Only the path text is shown; the URL is left empty.
						if (!string.IsNullOrWhiteSpace(json?.Path))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = json?.Path,
								Url = string.Empty,
								Type = EntityTypes.Folder
							});
						}
					}),
					UserActionJsonTypes.AddLink => ResolveSingleJsonData<AddLinkUserActionJson>(item, culture, (json, view) =>
					{
						// Both the link URL and the name must be present. The title links straight
						// to the stored link URL, not to a document page.
						if (!string.IsNullOrWhiteSpace(json?.LinkDataModel?.Url) && !string.IsNullOrWhiteSpace(json.Name))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = json.Name,
								Url = json.LinkDataModel?.Url,
								Type = EntityTypes.Document
							});
						}
					}),
					UserActionJsonTypes.UpdateLink => ResolveSingleJsonData<AddLinkUserActionJson>(item, culture, (json, view) =>
					{
						// The title text is the localized name of the record's EntityType for the
						// requested culture. AddToTitles drops it if that name comes back blank.
						UserActionService.AddToTitles(UserActionsHelper.EntityTypeName(item.EntityType, culture), json?.LinkDataModel?.Url, view,
							item.EntityType);
					}),
					UserActionJsonTypes.DeleteDocuments => ResolveSingleJsonData<GetDocumentsUserActionJson>(item, culture, (json, view) =>
					{
						// Passing EntityTypes.Folder and the culture routes the name through
						// LocalizeDirectoryName inside AddToTitles.
						UserActionService.AddToTitles(json?.Directory?.Name, UserActionsHelper.GetFolderUrl(_messageSettingsService,
							json?.Directory?.Id),
							view, EntityTypes.Folder, culture);
					}),
					UserActionJsonTypes.DownloadDocument => ResolveSingleJsonData<DownloadDocumentUserActionJson>(item, culture, (json, view) =>
					{
						UserActionService.AddToTitles(json?.Document?.Name, UserActionsHelper.GetDocumentUrl(_messageSettingsService, json.Document.Id), view,
							EntityTypes.Document);
					}),
					UserActionJsonTypes.UploadDocument => ResolveSingleJsonData<UploadDocumentUserActionJson>(item, culture, (json, view) =>
					{
						// Adds the uploaded document first, then its folder. The folder link uses
						// the document's DirectoryId, while the folder text comes from the
						// payload's DirectoryName.
						UserActionService.AddToTitles(json?.Document?.Name, UserActionsHelper.GetDocumentUrl(_messageSettingsService,
							json?.Document?.Id),
							view, EntityTypes.Document);
						// When DirectoryName is blank, AddToTitles skips the folder title.
						UserActionService.AddToTitles(
							json?.DirectoryName, UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.Document?.DirectoryId),
							view, EntityTypes.Folder, culture);
					}),
					UserActionJsonTypes.DownloadDocumentByLink => ResolveSingleJsonData<DownloadDocumentByLinkUserActionJson>(
						item, culture, (json, view) =>
					{
						// Links to the shared link via GetLinkUrl rather than to the document
						// page.
						UserActionService.AddToTitles(json?.Document?.Name, UserActionsHelper.GetLinkUrl(_messageSettingsService, json?.Link), view,
							EntityTypes.Document);
					}),
					UserActionJsonTypes.AttachDocumentVersion => ResolveSingleJsonData<DocumentUserActionJson>(item, culture, (json, view) =>
					{
						UserActionService.AddToTitles(json?.Document?.Name, UserActionsHelper.GetDocumentUrl(_messageSettingsService,
							json?.Document?.Id),
							view, EntityTypes.Document);
					}),
					UserActionJsonTypes.OpenDocument => ResolveSingleJsonData<DocumentOpenUserActionJson>(item, culture,
						(json, view) =>
						{
							UserActionService.AddToTitles(json?.Document?.Name,
								UserActionsHelper.GetLinkUrl(_messageSettingsService, json?.Link), view, EntityTypes.Document);
						}),
					UserActionJsonTypes.EditDocument => ResolveSingleJsonData<DocumentEditUserActionJson>(item, culture, (json, view) =>
					{
						UserActionService.AddToTitles(json?.DocumentName, UserActionsHelper.GetDocumentUrl(_messageSettingsService,
							json?.DocumentId),
							view, EntityTypes.Document);
					}),
					UserActionJsonTypes.EntityShare => ResolveSingleJsonData<EntityShareUserActionJson>(item, culture, (json, view) =>
					{
						// Same title order as the EntityShare branch of GetViewItems: entities,
						// then users, then roles. UpdateEntityShare below repeats it.
						// ResolveSingleJsonData also builds the action text for both from this
						// payload.
						foreach (var entity in json.Entities)
						{
							UserActionService.AddToTitles(entity.Name,
								UserActionsHelper.GetEntityUrl(_messageSettingsService, item.EntityType, entity.Id), view,
								item.EntityType);
						}

						if (json.Users.FastAny())
						{
							foreach (var user in json?.Users ?? new List<UserActionEntity>())
							{
								UserActionService.AddToTitles(user.Name, UserActionsHelper.GetProfileUrl(_messageSettingsService, user.Id), view,
									EntityTypes.User);
							}
						}

						if (json.Roles.FastAny())
						{
							foreach (var role in json?.Roles ?? new List<UserActionEntity>())
							{
								UserActionService.AddToTitles(role.Name, UserActionsHelper.GetRoleUrl(_messageSettingsService, role.Id), view,
									EntityTypes.Role);
							}
						}
					}),
					UserActionJsonTypes.UpdateEntityShare => ResolveSingleJsonData<EntityShareUserActionJson>(item, culture, (json, view) =>
					{
						foreach (var entity in json.Entities)
						{
							UserActionService.AddToTitles(entity.Name,
								UserActionsHelper.GetEntityUrl(_messageSettingsService, item.EntityType, entity.Id), view,
								item.EntityType);
						}

						if (json.Users.FastAny())
						{
							foreach (var user in json?.Users ?? new List<UserActionEntity>())
							{
								UserActionService.AddToTitles(user.Name, UserActionsHelper.GetProfileUrl(_messageSettingsService, user.Id), view,
									EntityTypes.User);
							}
						}

						if (json.Roles.FastAny())
						{
							foreach (var role in json?.Roles ?? new List<UserActionEntity>())
							{
								UserActionService.AddToTitles(role.Name, UserActionsHelper.GetRoleUrl(_messageSettingsService, role.Id), view,
									EntityTypes.Role);
							}
						}
					}),
					UserActionJsonTypes.DeleteEvent => ResolveSingleJsonData<DeleteEventActionJson>(item, culture, (json, view) =>
					{
						// An event title always links to the calendar URL from message settings,
						// not to the event itself.
						UserActionService.AddToTitles(json?.Event?.Details?.Name, _messageSettingsService.GetDefault(MessageKeys.CalendarUrl),view,
							EntityTypes.Event);
					}),
					UserActionJsonTypes.RestoreDirectory => ResolveSingleJsonData<RestoreDirectoryUserActionJson>(item, culture, (json, view) =>
					{
						// Adds the restored directory first, then the directory it was restored
						// into.
						UserActionService.AddToTitles(json?.Directory?.Name, UserActionsHelper.GetFolderUrl(_messageSettingsService,
							json?.Directory?.Id),
							view, EntityTypes.Folder, culture);
						UserActionService.AddToTitles(json?.ToDirectory?.Name, UserActionsHelper.GetFolderUrl(_messageSettingsService,
							json?.ToDirectory?.Id),
							view, EntityTypes.Folder, culture);
					}),
					UserActionJsonTypes.MoveDocument => ResolveSingleJsonData<MoveDocumentUserActionJson>(item, culture, (json, view) =>
					{
						// Titles come in the order document, old folder, new folder. The document
						// is labelled with OriginDocumentName but linked by the current document
						// id.
						UserActionService.AddToTitles(json?.OriginDocumentName, UserActionsHelper.GetDocumentUrl(_messageSettingsService,
							json?.Document?.Id),
							view, EntityTypes.Document);
						UserActionService.AddToTitles(json?.OldDirectory?.Name, UserActionsHelper.GetFolderUrl(_messageSettingsService,
							json?.OldDirectory?.Id),
							view, EntityTypes.Folder, culture);
						UserActionService.AddToTitles(json?.NewDirectory?.Name, UserActionsHelper.GetFolderUrl(_messageSettingsService,
							json?.NewDirectory?.Id),
							view, EntityTypes.Folder, culture);
					}),
					UserActionJsonTypes.AddDirectory or UserActionJsonTypes.MoveDirectory => ResolveSingleJsonData<DirectoryUserActionJson>(item, culture, (json, view) =>
					{
						// The directory title comes first, then the parent and the destination
						// folder, each only when its id is present.
						UserActionService.AddToTitles(json?.Name, UserActionsHelper.GetFolderUrl(_messageSettingsService,
							json?.DirectoryId),
							view, EntityTypes.Folder, culture);

						// The id check decides inclusion, but AddToTitles still drops the title if
						// the parent name is blank.
						if (json?.ParentId is not null)
						{
							UserActionService.AddToTitles(json.ParentName, UserActionsHelper.GetFolderUrl(_messageSettingsService,
								json.ParentId),
								view, EntityTypes.Folder, culture);
						}

						// A destination folder appears only when ToDirectoryId is set. Both
						// AddDirectory and MoveDirectory use this case.
						if (json?.ToDirectoryId is not null)
						{
							UserActionService.AddToTitles(json.ToDirectoryName, UserActionsHelper.GetFolderUrl(_messageSettingsService,
								json.ToDirectoryId),
								view, EntityTypes.Folder, culture);
						}
					}),
					_ => null
				};
			})
			.FastWhereNotNull()
			.ToArray();

		return formattedItems;

	}

	/// <summary>
	/// Builds export rows from log entries. Here the callbacks mostly fill ObjectId, Page and
	/// Comment instead of titles.
	/// </summary>
	private UserActionExportItem[] ResolveViewItems(IEnumerable<UserActionLog> items)
	{
		// No DAL result wraps these entries, so there is no failure check; an empty input gives an
		// empty array.
		var formattedItems = items.Select(item =>
			{
				// The final discard case parses the payload as UserActionJsonBase with a no-op
				// callback, so records of any JsonType are exported as long as their JSON parses.
				return item.JsonType switch
				{
					UserActionJsonTypes.AddDocument => ResolveSingleJsonData<AddDocumentUserActionJson>(item, (json, view) =>
					{
						// The export has no caller culture, so the configured default culture is
						// used to localize the folder name.
						var culture = Configuration.GetDefaultCulture(_configuration);
						if (!string.IsNullOrWhiteSpace(json?.GetDocName()))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = json.GetDocName(),
								Url =
									UserActionsHelper.GetDocumentUrl(_messageSettingsService,
										json?.Id),
								Type = EntityTypes.Document
							});
						}

						if (!string.IsNullOrWhiteSpace(json?.DirectoryName))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = UserActionService.LocalizeDirectoryName(json.DirectoryName, culture),
								Url =
									UserActionsHelper.GetFolderUrl(_messageSettingsService,
										json?.DirectoryId),
								Type = EntityTypes.Folder
							});
						}
					}),
					UserActionJsonTypes.Impersonation => ResolveSingleJsonData<ImpersonationUserActionJson>(item, (json, view) =>
					{
						var auditUserName = UserActionService.GetAuditUserName(json?.TargetName, json?.TargetLogin, json?.TargetUserId);
						if (json?.TargetUserId > 0 && !string.IsNullOrWhiteSpace(auditUserName))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = auditUserName,
								Url =
									UserActionsHelper.GetProfileUrl(_messageSettingsService,
										json.TargetUserId),
								Type = EntityTypes.User
							});
						}
					}),
					UserActionJsonTypes.DeleteDocument => ResolveSingleJsonData<DeleteDocumentUserActionJson>(item, (json, view) =>
					{
						var culture = Configuration.GetDefaultCulture(_configuration);
						if (!string.IsNullOrWhiteSpace(json?.Name))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = json?.Name,
								Url =
									UserActionsHelper.GetDocumentUrl(_messageSettingsService,
										json?.Id),
								Type = EntityTypes.Document
							});
						}

						var directoryName = json?.DirectoryName ?? json?.DirectoryId.ToString(CultureInfo.InvariantCulture);
						if (!string.IsNullOrWhiteSpace(directoryName))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = UserActionService.LocalizeDirectoryName(json.DirectoryName ??
									json.DirectoryId.ToString(CultureInfo.InvariantCulture), culture),
								Url =
									UserActionsHelper.GetFolderUrl(_messageSettingsService,
										json.DirectoryId),
								Type = EntityTypes.Folder
							});
						}
					}),
					UserActionJsonTypes.AddToFavorite or UserActionJsonTypes.RemoveFromFavorite => ResolveSingleJsonData<AddDeleteFavoriteUserActionJson>(item, (json, view) =>
					{
						if (!string.IsNullOrWhiteSpace(json?.Entity?.Name))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = json?.Entity?.Name,
								Url = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Entity?.Id),
								Type = EntityTypes.Document
							});
						}
					}),
					UserActionJsonTypes.RemovePathFavorite => ResolveSingleJsonData<GetFavoriteUserActionJson>(item, (json, view) =>
					{
						if (!string.IsNullOrWhiteSpace(json?.Path))
						{
							view.Titles.Add(new UserActionTitles
							{
								Title = json?.Path,
								Url = string.Empty,
								Type = EntityTypes.Folder
							});
						}
					}),
					UserActionJsonTypes.AddLink => ResolveSingleJsonData<AddLinkUserActionJson>(item, (json, view) =>
					{
						// ObjectId is the linked entity id in invariant culture, or an empty
						// string when the link is missing. Page holds the link URL.
						view.ObjectId = json?.Link?.EntityId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
						view.Page = json?.LinkDataModel.Url;
					}),
					UserActionJsonTypes.UpdateLink => ResolveSingleJsonData<AddLinkUserActionJson>(item, (json, view) =>
					{
						view.ObjectId = json?.Link?.EntityId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
					}),
					UserActionJsonTypes.DownloadDocumentByLink => ResolveSingleJsonData<DownloadDocumentByLinkUserActionJson>(
						item, (json, view) =>
						{
							// Page holds the text of the link object.
							view.Page = json.Link?.ToString();
						}),
					UserActionJsonTypes.UserPasswordChanged => ResolveSingleJsonData<ResetPasswordUserActionJson>(
						item, (json, view) =>
						{
							// An empty string here does not stay: ResolveSingleJsonData replaces
							// an empty Comment with the payload's own Comment, or "" when there is
							// none.
							view.Comment = json.AdminResetPassword ? "admin_reset" : string.Empty;
						}),
					UserActionJsonTypes.CreateProfile => ResolveSingleJsonData<CreateUserActionJson>(
						item, (json, view) =>
						{
							view.Comment = json.AutomaticAssignment ? "ExternalUserAssignment" : string.Empty;
						}),
					UserActionJsonTypes.UserDirectDelegateCreate => ResolveSingleJsonData<CreateDelegateUserActionJson>(
						item, (json, view) =>
						{
							// The comment is the name of the enum member, not its numeric value,
							// so exports show a stable word.
							view.Comment = json.AcceptedRequest ? nameof(UserActionDelegateOperationTypes.AcceptDelegateRequest) : string.Empty;
						}),
                    UserActionJsonTypes.UserDirectDelegateDelete => ResolveSingleJsonData<DeleteDelegateUserActionJson>(
                        item, (json, view) =>
                        {
                            view.Comment = json.RemovedManually ? nameof(UserActionDelegateOperationTypes.DeleteByAccountManager) : string.Empty;
                        }),
					UserActionJsonTypes.AddEvent => ResolveSingleJsonData<AddEventUserActionJson>(
						item, (json, view) =>
						{
							// The comment concatenates the participant's first name, last name,
							// email and phone, with ", " appended after the first three.
							if (json.Participant is not null)
								view.Comment = string.Concat(json.Participant.FirstName + ", " ?? string.Empty,
								json.Participant.LastName + ", " ?? string.Empty,
								json.Participant.Email + ", " ?? string.Empty,
								json.Participant.PhoneNumber ?? string.Empty);
						}),
					UserActionJsonTypes.EntityShare => ResolveSingleJsonData<EntityShareUserActionJson>(
						item, (json, view) =>
						{
							// Only the first shared entity's id is exported; other entities in the
							// same record are not included.
							view.ObjectId = json?.Entities?.FirstOrDefault()?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
						}),
					UserActionJsonTypes.UpdateEntityShare => ResolveSingleJsonData<EntityShareUserActionJson>(
						item, (json, view) =>
						{
							view.ObjectId = json?.Entities?.FirstOrDefault()?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
						}),
					UserActionJsonTypes.DeleteEvent => ResolveSingleJsonData<DeleteEventActionJson>(
						item, (json, view) =>
						{
							// ObjectId is the event id. A time-zone comment is set only when the
							// requester time zone is present.
							view.ObjectId = json?.Event?.Id.ToString();
							if (json?.RequesterTimeZone is not null)
								view.Comment = "RequesterTimeZone: " + json.RequesterTimeZone ?? string.Empty;
						}),
					_ => ResolveSingleJsonData<UserActionJsonBase>(item, (_, _) =>
					{

					})
				};
			})
			.FastWhereNotNull()
			.ToArray();

		return formattedItems;

	}

	/// <summary>
	/// Maps transfer-submodule entries. A failed DAL result gives an empty array, and entries that
	/// ResolveSingleMlEntryData rejects are dropped.
	/// </summary>
	private UserActionViewItem[] ResolveViewItems(DalResult<UserActionMlEntryData[]> items)
	{
		if (items.IsFailed)
		{
			return Array.Empty<UserActionViewItem>();
		}

		var formattedItems = items.Value
			.Select(i => ResolveSingleMlEntryData(i))
			.FastWhereNotNull()
			.ToArray();

		return formattedItems;
	}

	/// <summary>
	/// Maps status entries in the same way. An exception thrown by ResolveSingleStatusData is not
	/// caught here and ends the whole mapping.
	/// </summary>
	private UserActionViewItem[] ResolveViewItems(DalResult<UserActionStatusData[]> items)
	{
		if (items.IsFailed)
		{
			return Array.Empty<UserActionViewItem>();
		}

		var formattedItems = items.Value
			.Select(i => ResolveSingleStatusData(i))
			.FastWhereNotNull()
			.ToArray();

		return formattedItems;
	}

	/// <summary>
	/// Parses the status payload, then turns each entry of its nested Metadata array into a title
	/// whose URL and type depend on the entry's TypeCode.
	/// </summary>
	private UserActionViewItem? ResolveSingleStatusData(UserActionStatusData data)
	{
		UserActionStatusDataJson? json;
		try
		{
			// Any exception from the outer parse is logged with the record id and the record is
			// skipped by returning null.
			json = JsonHelper.Deserialize<UserActionStatusDataJson>(data.JsonData);
		}
		catch (Exception e)
		{
			_logger?.LogError(e, "Wrong json for user action {id}", data.Id);
			return null;
		}

		if (json is null)
		{
			return null;
		}

		// A parsed payload with blank Metadata raises ApplicationException, which reaches the
		// caller instead of being skipped.
		if (string.IsNullOrWhiteSpace(json.Metadata))
		{
			throw new ApplicationException("unknown user action type");
		}

		var view = new UserActionViewItem
		{
			Date = data.Date,
			JsonType = data.JsonType,
			TranslationKey = data.TranslationKey,
			EntityType = data.EntityType,
			EntityId = data.EntityId,
			UserName = data.UserName,
			UserLogin = data.UserLogin
		};

		// Parsing of the nested metadata is outside the try above, so its exceptions reach the
		// caller. A null result gives a view item with no titles.
		var metadata = JsonHelper.Deserialize<MetadataType[]>(json.Metadata);
		if (metadata is not null)
		{
			foreach (var type in metadata)
			{
				// Title and SourceObjectId both fall back to the UrlTitle text when Title is null.
				// The cases below that set Title again copy it from SourceObjectId, so the text
				// stays the same.
				var title = new UserActionTitles
				{
					Title = type.Title ?? type.UrlTitle.ToString()!,
					SourceObjectId = type.Title ?? type.UrlTitle.ToString()!
				};

				// A TypeCode with no case still adds its title, with no URL and the default Type.
				switch (type.TypeCode)
				{
					case MetadataCodeTypes.Folder:
						title.Url = UserActionsHelper.GetFolderUrl(_messageSettingsService, type.Url);
						title.Type = EntityTypes.Folder;
						title.Title = title.SourceObjectId;
						break;

					case MetadataCodeTypes.Document:
						title.Url = UserActionsHelper.GetDocumentUrl(_messageSettingsService, type.Url);
						title.Type = EntityTypes.Document;
						title.Title = title.SourceObjectId;
						break;

					case MetadataCodeTypes.TransferMap:
						title.Url = _messageSettingsService.GetDefault(MessageKeys.TransferMapUrl);
						break;

					case MetadataCodeTypes.TransferSetting:
						title.Url = _messageSettingsService.GetDefault(MessageKeys.TransferSettingsUrl);
						break;

					case MetadataCodeTypes.Storage:
						title.Url = _messageSettingsService.GetDefault(MessageKeys.StorageUrl);
						break;

					case MetadataCodeTypes.Link:
						title.Url = UserActionsHelper.GetLinkUrl(_messageSettingsService, type.Url);
						title.Type = EntityTypes.Document;
						title.Title = title.SourceObjectId;
						break;

					// When the Q8 files provider is absent, the URL is left unset but the type and
					// title are still assigned.
					case MetadataCodeTypes.Q8Attachment:
						if (_q8FilesProvider is not null)
						{
							title.Url = UserActionsHelper.GetQ8AttachmentUrl(_messageSettingsService,
							_q8FilesProvider.GetQ8GuidFileLocation(type.Url, type.FileName, type.KrFileName));
						}						
						title.Type = EntityTypes.SelfServiceRequestAttachment;
						title.Title = title.SourceObjectId;
						break;

					// When the form URL provider is absent, the title is added without a URL.
					case MetadataCodeTypes.Q8FillInApplication:
						if (_q8FormUrlProvider is not null)
						{
							title.Url = _q8FormUrlProvider.GetQ8FormUrl(type.Url);
						}						
						break;

					case MetadataCodeTypes.PersonalAccount:
						title.Url = _messageSettingsService.GetDefault(MessageKeys.PersonalAccountUrl);
						break;

					case MetadataCodeTypes.Home:
						title.Url = _messageSettingsService.GetDefault(MessageKeys.HomeFullUrl);
						break;

					case MetadataCodeTypes.Site:
						title.Url = _messageSettingsService.GetDefault(MessageKeys.SiteUrl);
						break;

					case MetadataCodeTypes.SearchLink:
						title.Url = _messageSettingsService.GetDefault(MessageKeys.Q8AppCenterServices);
						break;
				}

				// Titles keep the order of the metadata array.
				view.Titles.Add(title);
			}
		}



		return view;
	}

	/// <summary>
	/// Builds a view item for a transfer-submodule record with one title whose URL depends on
	/// MlEntryType. The record's Comment is copied, unlike in the system-model variant below.
	/// </summary>
	private UserActionViewItem? ResolveSingleMlEntryData(UserActionMlEntryData data)
	{
		// A record without MlTitle is logged with its id and skipped.
		if (string.IsNullOrEmpty(data.MlTitle))
		{
			_logger?.LogError("Невалидное действие журнала транспортного субмодуля {id}", data.Id);
			return null;
		}

		var view = new UserActionViewItem
		{
			Date = data.Date,
			JsonType = data.JsonType,
			TranslationKey = data.TranslationKey,
			EntityType = data.EntityType,
			EntityId = data.EntityId,
			UserName = data.UserName,
			UserLogin = data.UserLogin,
			Comment = data.Comment,
		};

		// Configuration and transfer errors link to the transfer map, and send/receive settings
		// link to the transfer settings page.
		switch (data.MlEntryType)
		{
			case UserActionMlEntryTypes.ConfigurationError:
				{
					view.Titles = new List<UserActionTitles>
					{
						new()
						{
							Title = data.MlTitle,
							Url = _messageSettingsService.GetDefault(MessageKeys.TransferMapUrl)
						}
					};
					break;
				}

			case UserActionMlEntryTypes.TransferError:
				{
					view.Titles = new List<UserActionTitles>
					{
						new()
						{
							Title = data.MlTitle,
							Url = _messageSettingsService.GetDefault(MessageKeys.TransferMapUrl)
						}
					};
					break;
				}

			case UserActionMlEntryTypes.SendSettings:
			case UserActionMlEntryTypes.ReceiveSettings:
				{
					view.Titles = new List<UserActionTitles>
					{
						new()
						{
							Title = data.MlTitle,
							Url = _messageSettingsService.GetDefault(MessageKeys.TransferSettingsUrl)
						}
					};
					break;
				}

			// A document entry links to the document only when MlEntityId has a value; otherwise
			// the title has a null URL. The title's Type comes from MlEntityType.
			case UserActionMlEntryTypes.ReceiveDocument:
			case UserActionMlEntryTypes.SendDocument:
				{
					view.Titles = new List<UserActionTitles>
					{
						new()
						{
							Title = data.MlTitle,
							Url = data.MlEntityId.HasValue
								? UserActionsHelper.GetDocumentUrl(_messageSettingsService, data.MlEntityId)
								: null,
							Type = data.MlEntityType
						}
					};
					break;
				}

			// Any other entry type gives null, and the caller drops the record.
			default:
				return null;
		}

		return view;
	}
	/// <summary>
	/// Maps a message key to one title labelled with partnerName, which may be null. Errors link to
	/// the transfer map and settings keys to the settings page.
	/// </summary>
	private IEnumerable<UserActionTitles>? GetMlTitles(string messageKey, long? id, string? partnerName)
	{
		string? url = null;

		// Matching is by exact constant on messageKey.
		switch (messageKey)
		{
			case UserActionJsonTypes.ReceiveError:
			case UserActionJsonTypes.SendError:
				url = _messageSettingsService.GetDefault(MessageKeys.TransferMapUrl);
				break;

			case UserActionJsonTypes.SendSettings:
			case UserActionJsonTypes.ReceiveSettings:
				url = _messageSettingsService.GetDefault(MessageKeys.TransferSettingsUrl);
				break;

			// An unmapped key returns null rather than an empty list.
			default:
				return null;
		}

		var titles = new List<UserActionTitles>
		{
			new()
			{
				Title = partnerName,
				Url = url
			}
		};

		return titles;
	}

	/// <summary>
	/// Runs the shared steps for a view item. It parses the payload, works out the comment, and may
	/// preset Action for group or share changes. Then it lets the callback add titles and fills the
	/// default action and value strings only when Action is still null.
	/// </summary>
	private UserActionViewItem? ResolveSingleJsonData<T>(UserActionData item, string? culture,
		Action<T, UserActionViewItem> assignTitles) where T : UserActionJsonBase
	{
		// A payload that fails to parse is logged by TryGetJson and the record is skipped.
		var json = UserActionService.TryGetJson<T>(item.JsonData, _logger!);
		if (json is null)
		{
			return null;
		}

		// Writes the computed comment back onto the input record as well as the view, so the
		// caller's UserActionData is changed by this call.
		item.Comment = UserActionService.GetComment(item.JsonType, json, item.Comment);

		var view = new UserActionViewItem
		{
			Date = item.Date,
			JsonType = item.JsonType,
			TranslationKey = item.TranslationKey,
			EntityType = item.EntityType,
			EntityId = item.EntityId,
			UserName = item.UserName,
			UserLogin = item.UserLogin,
			Comment = item.Comment
		};

		// When NewValues has a Groups entry, every new value is formatted as key=values joined by
		// spaces, and the first one follows the UpdateGroup label. For example, values A and B
		// under the groups key give "<key>=A B".
		if (json.NewValues?.Any(x => x.Key == UserActionJsonValueKeys.Groups) == true)
		{
			view.NewValues = json.NewValues?.Select(y => $"{y.Key}={string.Join(" ", y.Value)}").ToArray();
			view.Action = $"{CommonResources.UpdateGroup}: {(view.NewValues.Length > 0 ? view.NewValues.FirstOrDefault() : "")}";
		}

		// The share template is formatted only for share payloads. Argument 0 is the comma-joined
		// entity names, and argument 1 is the users followed by the roles. For example, entity
		// Report, user user1 and role Editors give "Report" and "user1,Editors".
		var template = CommonResources.UpdateEntityShare;
		if (json is EntityShareUserActionJson jsonC)
		{
			var users = jsonC?.Users?.Select(x => x.Name).ToList() ?? new List<string>();
			users.AddRange(jsonC?.Roles?.Select(x => x.Name) ?? Array.Empty<string>());
			template = string.Format(CultureInfo.InvariantCulture, template,
				string.Join(",", jsonC?.Entities?.Select(x => x.Name) ?? Array.Empty<string>()),
				string.Join(",", users));

			// The first value stored under the Comment key is appended in brackets, for example
			// "<text> (urgent)".
			var comments = jsonC?.NewValues?.FirstOrDefault(x => x.Key == UserActionJsonValueKeys.Comment).Value?.FirstOrDefault();
			if (comments != null)
			{
				template = $"{template} ({comments})";
			}

			// For a share payload this overwrites any group action set just above.
			view.Action = template;
		}

		// Titles are replaced with a new list before the callback runs, so the callback always
		// adds to an empty list.
		view.Titles = new List<UserActionTitles>();

		// The callback runs after the action may have been set, so it can still change Action,
		// which the next check reads.
		assignTitles(json, view);

		// When an action is already set, the method returns here and NewValues, SourceObject and
		// TargetObject are left unfilled.
		if (view.Action is not null)
			return view;

		// The computed comment becomes the action text, or, with no comment, the default action
		// text for the JsonType in the caller's culture.
		view.Action = item.Comment is null
			? UserActionsHelper.GetDefaultActionComment(item.JsonType, options: new() { Culture = culture })
			: item.Comment;

		// View NewValues are filled only when a comment exists, and become an empty array when the
		// payload has no new values.
		if (view.Comment is not null)
		{
			view.NewValues = json.NewValues?.FastSelect(x => $"{x.Key}={string.Join(" ", x.Value)}").ToArray() ?? Array.Empty<string>();
		}

		// Source and target hold the new and old values as key=values strings. They are lazy
		// sequences, so formatting runs each time they are enumerated.
		view.SourceObject = json.NewValues?.Select(x => $"{x.Key}={string.Join(" ", x.Value)}");
		view.TargetObject = json.OldValues?.Select(x => $"{x.Key}={string.Join(" ", x.Value)}");

		// A move payload replaces those strings with its own source and target objects.
		if (json is MoveDocumentUserActionJson jsonSourceTargetPaths)
		{
			view.SourceObject = jsonSourceTargetPaths.SourceObject;
			view.TargetObject = jsonSourceTargetPaths.TargetObject;
		}

		return view;
	}

	/// <summary>
	/// Export counterpart of the method above. It does not run GetComment, so the action comes from
	/// the stored Comment or the invariant-culture default.
	/// </summary>
	private UserActionExportItem? ResolveSingleJsonData<T>(UserActionLog item, Action<T, UserActionExportItem> assignTitles) where T : UserActionJsonBase
	{
		var json = UserActionService.TryGetJson<T>(item.JsonData, _logger!);
		if (json is null)
		{
			return null;
		}

		var view = new UserActionExportItem
		{
			Date = item.Date,
			JsonType = item.JsonType,
			TranslationKey = item.TranslationKey,
			EntityType = item.EntityType,
			EntityId = item.EntityId,
			UserName = item.UserName,
			UserLogin = item.UserLogin
		};

		view.Titles = new List<UserActionTitles>();

		// The callback runs before the action and comment fallbacks, so any Comment it sets is
		// kept unless it is empty.
		assignTitles(json, view);

		if (view.Action is not null)
			return view;

		// The default action text uses the invariant culture's name, so exports do not depend on a
		// caller's culture.
		view.Action = item.Comment is null
			? UserActionsHelper.GetDefaultActionComment(item.JsonType, options: new() { Culture = CultureInfo.InvariantCulture.ToString() })
			: item.Comment;

		// An empty or null comment falls back to the payload's Comment, and then to "".
		view.Comment = string.IsNullOrEmpty(view.Comment) ? json?.Comment ?? "" : view.Comment;

		return view;
	}

	/// <summary>
	/// Builds a view item from an event model that already carries titles and action. The payload
	/// is parsed only to check that it is valid, and a null result drops the item.
	/// </summary>
	private static UserActionViewItem? ResolveSingleJsonData(UserActionEventModel item, string? culture)
	{
		// No logger is passed, so parse failures here are silently skipped.
		var json = UserActionService.TryGetJson<UserActionJsonBase>(item.JsonData, null);
		if (json == null) return null;

		var view = new UserActionViewItem
		{
			Date = item.Date,
			JsonType = item.JsonType,
			TranslationKey = item.TranslationKey,
			EntityType = item.EntityType,
            OperationType = item.OperationType,
			ObjectId = item.ObjectId,
			VirtualPath = item.VirtualPath,
			UserName = item.UserName,
			UserLogin = item.UserLogin,
			Comment = item.Comment,
			Titles = item.Titles ?? new List<UserActionTitles>(),
			Action = item.Action ?? default
        };

        return view;
	}

	/// <summary>
	/// Same mapping as the record-based overload, but for system models. The document link comes
	/// from ObjectId and the title type from EntityType, and Comment and EntityId are not copied.
	/// </summary>
	private UserActionViewItem? ResolveSingleMlEntryData(UserActionSystemModel item)
	{
		if (string.IsNullOrEmpty(item.MlTitle))
		{
			_logger?.LogError("Невалидное действие журнала транспортного субмодуля {id}", item.Id);
			return null;
		}

		var view = new UserActionViewItem
        {
            Date = item.Date,
            JsonType = item.JsonType,
            TranslationKey = item.TranslationKey,
            EntityType = item.EntityType,
            OperationType = item.OperationType,
            UserName = item.UserName,
            UserLogin = item.UserLogin,
        };

        // Unmapped entry types return null, so the item is dropped by ResolveViewItems.
        switch (item.MlEntryType)
        {
            case UserActionMlEntryTypes.ConfigurationError:
                {
                    view.Titles = new List<UserActionTitles>
                    {
                        new()
                        {
                            Title = item.MlTitle,
                            Url = _messageSettingsService.GetDefault(MessageKeys.TransferMapUrl)
                        }
                    };
                    break;
                }

            case UserActionMlEntryTypes.TransferError:
                {
                    view.Titles = new List<UserActionTitles>
                    {
                        new()
                        {
                            Title = item.MlTitle,
                            Url = _messageSettingsService.GetDefault(MessageKeys.TransferMapUrl)
                        }
                    };
                    break;
                }

            case UserActionMlEntryTypes.SendSettings:
            case UserActionMlEntryTypes.ReceiveSettings:
                {
                    view.Titles = new List<UserActionTitles>
                    {
                        new()
                        {
                            Title = item.MlTitle,
                            Url = _messageSettingsService.GetDefault(MessageKeys.TransferSettingsUrl)
                        }
                    };
                    break;
                }

            // Without an ObjectId the document title has a null URL.
            case UserActionMlEntryTypes.ReceiveDocument:
            case UserActionMlEntryTypes.SendDocument:
                {
                    view.Titles = new List<UserActionTitles>
                    {
                        new()
                        {
                            Title = item.MlTitle,
                            Url = item.ObjectId.HasValue
                                ? UserActionsHelper.GetDocumentUrl(_messageSettingsService, item.ObjectId)
                                : null,
                            Type = item.EntityType
                        }
                    };
                    break;
                }

            default:
                return null;
        }

        return view;
    }

    /// <summary>
    /// Status system models get only the copied header fields and an empty title list.
    /// </summary>
    private static UserActionViewItem? ResolveSingleStatusData(UserActionSystemModel item)
	{
		// Anything other than a BasicStatusSystemModel gives null.
		if (!(item.SystemActionItems is BasicStatusSystemModel))
		{
			return null;
		}

		var view = new UserActionViewItem
		{
			Date = item.Date,
			JsonType = item.JsonType,
			TranslationKey = item.TranslationKey,
			EntityType = item.EntityType,
			UserName = item.UserName,
			UserLogin = item.UserLogin
		};

		view.Titles = new List<UserActionTitles>();
        return view;
	}
	/// <summary>
	/// Maps event models one by one. Items whose payload fails to parse are dropped.
	/// </summary>
	private static UserActionViewItem[] ResolveViewItems(IEnumerable<UserActionEventModel> items, string? culture)
	{
		var formattedItems = items
			.Select(i => ResolveSingleJsonData(i, culture))
			.FastWhereNotNull()
			.ToArray();

		return formattedItems;
	}

	/// <summary>
	/// Dispatches on the runtime type of SystemActionItems: transfer models and status models each
	/// have a mapper, and any other type is dropped.
	/// </summary>
	private UserActionViewItem[] ResolveViewItems(IEnumerable<UserActionSystemModel> items)
	{
		// The switch patterns are checked from top to bottom, so a value matching both types would
		// take the transfer mapper.
		var formattedItems = items
			.Select(i => i.SystemActionItems switch
			{
				BasicMlSystemModel _ => ResolveSingleMlEntryData(i),
                BasicStatusSystemModel _ => ResolveSingleStatusData(i),
				_ => null
			})
			.FastWhereNotNull()
			.ToArray();

		return formattedItems;
	}

	/// <summary>
	/// Only the internal templates directory name is replaced with a resource string, and any other
	/// name is returned as is. The culture argument is not read here.
	/// </summary>
	private static string LocalizeDirectoryName(string directoryName, string? culture) => directoryName switch
	{
		InternalDirectoryNames.Templates => CommonResources1.Templates,
		_ => directoryName
	};

	/// <summary>
	/// Appends one title unless the name is null or blank. When a type is given, the name passes
	/// through LocalizeDirectoryName; without one the raw name is used and the type becomes
	/// Undefined.
	/// </summary>
	private static void AddToTitles(string? name, string? url, List<UserActionTitles> titles, EntityTypes? type = null, string? culture = null)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return;
		}

		// Because only the templates name is changed, passing a type for documents or users leaves
		// ordinary names the same.
		titles.Add(new UserActionTitles
		{
			Title = type is null
				? name
				: UserActionService.LocalizeDirectoryName(name, culture),
			Url = url,
			Type = type ?? EntityTypes.Undefined
		});
	}

	/// <summary>
	/// Parses the payload, lets assignTitles build the items, and then, when process is given,
	/// applies it to every item with the same parsed payload. A parse failure or a null from
	/// assignTitles gives null.
	/// </summary>
	private static UserActionViewItem[]? ProcessJson<T>(string? jsonData, Func<T, UserActionViewItem[]?> assignTitles,
		Action<T, UserActionViewItem>? process = null,
		ILogger? logger = null) where T : UserActionJsonBase
	{

		var json = UserActionService.TryGetJson<T>(jsonData, logger);
		if (json is null)
		{
			return null;
		}

		// The caller's function decides how many items one record becomes; every branch in
		// GetViewItems returns exactly one.
		var items = assignTitles(json);
		if (items is null)
		{
			return null;
		}

		// Without a process callback the items are returned unchanged.
		if (process is null)
		{
			return items;
		}

		foreach (var item in items)
		{
			process(json, item);
		}

		return items;
	}

	/// <summary>
	/// Central parse step for all payloads. Errors are logged as warnings with the exception, and
	/// null is returned instead of throwing.
	/// </summary>
	private static T? TryGetJson<T>(string? jsonData, ILogger? logger) where T : UserActionJsonBase
	{
		try
		{
			// A null payload is replaced with an empty string before parsing, so a missing JSON
			// column takes the same error-and-null path as bad JSON.
			return JsonHelper.Deserialize<T>(jsonData ?? string.Empty);
		}
		catch (Exception e)
		{
			logger?.LogWarning(e, "Ошибка во время извлечения json");
			return null;
		}
	}

	/// <summary>
	/// Picks the comment by fixed priority. An explicit Comment entry in NewValues wins, then the
	/// type-specific texts below are tried in order, then defaultComment. All built texts pass
	/// through FormatAuditDescription.
	/// </summary>
	private static string? GetComment(string messageKey, UserActionJsonBase item, string? defaultComment)
	{
		// The Any check ensures a matching entry exists, so FirstOrDefault below finds it. Its
		// first value is returned, and it may itself be null.
		if (item.NewValues?.Any(x => x.Key == UserActionJsonValueKeys.Comment) == true)
		{
			return item.NewValues?.FirstOrDefault(x => x.Key == UserActionJsonValueKeys.Comment).Value?.FirstOrDefault();
		}

		// For an attached version with a document, the text is the name and id separated by a
		// space, for example "Report 42". Without a document the checks continue.
		if (messageKey == UserActionJsonTypes.AttachDocumentVersion &&
			item is DocumentUserActionJson jsonAttachVersion &&
			jsonAttachVersion.Document is not null)
		{
			return UserActionService.FormatAuditDescription($"{jsonAttachVersion.Document.Name} {jsonAttachVersion.Document.Id}");
		}
		// Matches on the message key alone, whatever the payload class.
		if (messageKey == UserActionJsonTypes.ProtectPasswordDocument)
		{
			return UserActionService.FormatAuditDescription(UiMessageResource.EnterPassword);
		}
		// The failed or success resource is formatted with the document id as argument 0 and the
		// reason as argument 1. The lock case below uses the same layout.
		if (item is DocumentUnlockUserActionJson jsonUnlock)
		{
			var message = jsonUnlock.Failed
				? CommonResources.UnlockDocumentFailed
				: CommonResources.UnlockDocument;
			return UserActionService.FormatAuditDescription(string.Format(CultureInfo.InvariantCulture, message, jsonUnlock.DocumentId, jsonUnlock.Reason));
		}
		if (item is DocumentLockUserActionJson jsonLock)
		{
			var message = jsonLock.Failed
				? CommonResources.LockDocumentFailed
				: CommonResources.LockDocument;
			return UserActionService.FormatAuditDescription(string.Format(CultureInfo.InvariantCulture, message, jsonLock.DocumentId, jsonLock.Reason));
		}
		// The format string is defaultComment, or else the default text for the key. Argument 0 is
		// the document ids and argument 1 is the user email.
		if (item is GetDocumentJsonUserActionJson jsonHashes && jsonHashes.DocumentHashes is not null)
		{
			var message = defaultComment ?? UserActionsHelper.GetDefaultJsonComment(messageKey);
			// Ids are joined with ", ", for example 5 and 7 become "5, 7".
			var documentIds = string.Join(", ", jsonHashes.DocumentHashes.AlwaysSelectToReadOnlySet(x => x.Id));
			var userEmail = jsonHashes.UserEmail;
			return
				UserActionService.FormatAuditDescription($"{string.Format(message ?? string.Empty, documentIds, userEmail)}");
		}
		// Formats DirectoryOpenUid with the virtual path, or "" when it is null, and the user
		// email.
		if (item is DirectoryOpenUidUserActionJson jsonDirectoryOpenUid)
		{
			var virtualPath = jsonDirectoryOpenUid.VirtualPath ?? string.Empty;
			var userEmail = jsonDirectoryOpenUid.UserEmail;
			return UserActionService.FormatAuditDescription($"{string.Format(CommonResources.DirectoryOpenUid, virtualPath, userEmail)}");

        }

		// No rule matched, so the stored comment passes through unchanged and may be null.
		return defaultComment;
	}

	/// <summary>
	/// Combines target and originator audit names into one impersonation description. A blank
	/// result gives an empty list; otherwise there is one title with no URL or type.
	/// </summary>
	private static List<UserActionTitles> GetTitles(
		string? targetName, string? targetLogin, long? targetUserId,
		string? originatorName, string? originatorLogin, long? originatorUserId)
	{
		var displayName = UserActionsHelper.GetImpersonationDescription(
			UserActionService.GetAuditUserName(targetName, targetLogin, targetUserId),
			UserActionService.GetAuditUserName(originatorName, originatorLogin, originatorUserId));

		// The empty list keeps callers from showing a title with no text.
		if (string.IsNullOrWhiteSpace(displayName))
		{
			return new List<UserActionTitles>();
		}

		return new List<UserActionTitles> { new() { Title = displayName } };
	}

	/// <summary>
	/// Null becomes an empty string, and other text is passed through FastTrim.
	/// </summary>
	private static string FormatAuditDescription(string? auditDescription) => auditDescription is not null
			? $"{auditDescription.FastTrim()}"
			: string.Empty;

	#endregion
}
