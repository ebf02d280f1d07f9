/*
 * Turns a stored user-action record into the view item shown in the audit UI, and adapts
 * root-folder names and older trash wording to the interface culture. MapActionToView copies the
 * common fields and then, by action type, hands GetView the JSON payload class to read plus a
 * callback that appends directory, document or user titles from that payload. Every title goes
 * through AddToTitles, which drops blank names and, for directories only, calls
 * LocalizeDirectoryName. That method maps a logged folder name (Russian, English or an older
 * alias) to a DirectoryType and back to the name for the requested culture.
 * LocalizeLegacyFolderTerms applies a similar English-only rewrite to whole description strings.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Consts;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions;

/// <summary>
/// Сервис аудита действий пользователем
/// </summary>
public sealed partial class UserActionService : IUserActionService, IDisposable
{
	/// <summary>
	/// Маппинг действия в UI
	/// </summary>
	/// <param name="data">Данные записи</param>
	/// <param name="culture">Культура интерфейса</param>
	/// <returns>Данные записи для UI</returns>
	private UserActionViewItem MapActionToView(UserActionData data, string culture)
	{
		// Fields common to all action types are set before the switch, so even unmatched types
		// return a usable row. A UserId of 0 is stored as null in the view rather than passed
		// through as a real id.
		var view = new UserActionViewItem
		{
			Date = data.Date,
			UserName = data.Name,
			UserId = data.UserId == 0 ? null : data.UserId,
			Type = data.Type,
			TypeName = data.TypeName
		};

		// Each case passes GetView the payload class to use for that action type, the prepared
		// view, a callback that adds titles from the payload, and the culture. Cases that share a
		// payload shape are grouped under one return.
		switch (data.Type)
		{
			//добавление документа/папки
			case UserActionType.UploadDocument:
			case UserActionType.UploadVersion:
				// Culture is passed to AddToTitles only for Directory titles, because only
				// directory names are localized; document and user titles omit it.
				return GetView<AddDocumentUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.DirectoryName, null, v, EntityTypes.Directory, culture); },
					culture);

			//загрузка с диска
			case UserActionType.VaultUploadDocument:
				// The impersonated target's name is shown as a User title and is never localized.
				return GetView<ImpersonationUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.TargetName, null, v, EntityTypes.User); },
					culture);

			//описание/теги/артикул и прочие действия без связанных сущностей
			case UserActionType.EditName:
			case UserActionType.EditTags:
			case UserActionType.EditDescription:
			case UserActionType.EditArticle:
			case UserActionType.Login:
			case UserActionType.Logout:
			case UserActionType.ChangePassword:
			case UserActionType.EditProfile:
			case UserActionType.EditUserSettings:
			case UserActionType.ClearTrash:
			case UserActionType.ClearGlobalTrash:
			case UserActionType.AddUser:
			case UserActionType.EditUser:
			case UserActionType.BlockUser:
			case UserActionType.UnblockUser:
			case UserActionType.GrantUserAdmin:
			{
				// These actions have no related entity, so the callback is empty and the row gets
				// no titles from this method.
				return GetView<UserActionJsonBase>(data, view, (json, v) => { }, culture);
			}

			//удаление документа/папки
			case UserActionType.DeleteVersion:
			case UserActionType.DeleteVersionLink:
			case UserActionType.DeleteDocument:
			case UserActionType.DeleteDocuments:
				return GetView<DeleteDocumentUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.DirectoryName, null, v, EntityTypes.Directory, culture); }, culture);

			//удаление события
			case UserActionType.DeleteCalendar:
			case UserActionType.DeleteCalendarLink:
				return GetView<DeleteCalendarUserActionJson>(data, view,
					(json, v) => { }, culture);

			//добавление/удаление из избранного
			case UserActionType.AddFavorite:
			case UserActionType.DeleteFavorite:
			case UserActionType.AddFavoriteByLink:
			case UserActionType.DeleteFavoriteByLink:
				return GetView<AddDeleteFavoriteUserActionJson>(
					data, view,
					(json, v) =>
					{
						// The favorite's name goes to exactly one of the two calls, and the other
						// gets null, which AddToTitles discards. A directory favorite named
						// "Корзина" with culture "en" yields one Directory title carrying the
						// English trash name; any other favorite type yields an unlocalized
						// Document title.
						AddToTitles((json.Type == Storage.Server.Dal.Favorites.FavoriteTypes.Directory ? json.Entity?.Name : null), null, v, EntityTypes.Directory, culture);
						AddToTitles((json.Type != Storage.Server.Dal.Favorites.FavoriteTypes.Directory ? json.Entity?.Name : null), null, v, EntityTypes.Document);
					}, culture);

			//открытие (отображение) избранного
			case UserActionType.GetFavorites:
				return GetView<GetFavoriteUserActionJson>(data, view, (json, v) => { }, culture);

			//создание ссылки
			case UserActionType.AddLink:
			case UserActionType.AddVersionLink:
				return GetView<AddLinkUserActionJson>(data, view,
					(json, v) =>
					{
						// If Link is null, the first comparison is false and the second is true,
						// so the name is shown as a Document title.
						AddToTitles((json.Link?.EntityType == EntityTypes.Directory ? json.Name : null), null, v, EntityTypes.Directory, culture);
						AddToTitles((json.Link?.EntityType != EntityTypes.Directory ? json.Name : null), null, v, EntityTypes.Document);
					}, culture);

			// Calendar links always show their name as a Directory title, which is localized like
			// other folder names.
			case UserActionType.AddCalendarLink:
				return GetView<AddLinkUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.Name, null, v, EntityTypes.Directory, culture); }, culture);

			//скачивание	
			case UserActionType.DownloadDocument:
				return GetView<DownloadDocumentUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(null, null, v, EntityTypes.Directory);

						// A download URL is built only for a positive document id; a null Document
						// or id makes the comparison false and leaves the URL null. For example,
						// id 42 gives "stg/document/download/42".
						string url = json.Document?.Id > 0 ? $"stg/document/download/{json.Document?.Id}" : null;
						AddToTitles(json.Document?.Name, url, v, EntityTypes.Document);
					}, culture);

			//загрузка
			case UserActionType.UploadDocumentJoin://парт.
				return GetView<UploadDocumentUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(json.DirectoryName, null, v, EntityTypes.Directory, culture);
						AddToTitles(json.Document?.Name, null, v, EntityTypes.Document);
					}, culture);

			//скачивание по ссылке
			case UserActionType.DownloadLink:
				return GetView<DownloadDocumentByLinkUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(json.Document?.Name, null, v, EntityTypes.Document);
					}, culture);

			//просмотр
			case UserActionType.Open:
			case UserActionType.OpenLink:
				return GetView<DocumentOpenUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(null, null, v, EntityTypes.Directory);
						AddToTitles(json.DocumentName, null, v, EntityTypes.Document);
					}, culture);

			//редактирование
			case UserActionType.Edit:
				return GetView<DocumentEditUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(null, null, v, EntityTypes.Directory);
						AddToTitles(json.DocumentName, null, v, EntityTypes.Document);
					}, culture);

			//поделиться ссылкой
			case UserActionType.ShareCalendarLink:
			case UserActionType.ShareLink:
			case UserActionType.ShareDirectoryLink:
			case UserActionType.SaveDocumentLink:
			case UserActionType.ShareLinkAdd:
				return GetView<EntityShareUserActionJson>(data, view,
					(json, v) => AddLinkUserActionJson(json, v), culture);

			case UserActionType.EditFSharePublicLink:
			case UserActionType.ShareFilesPublicLink:
				return GetView<EntityShareUserActionJson>(data, view,
					(json, v) => ShareLinkUserActionJson(json, v), culture);

			//Удаление события календаря
			case UserActionType.DeleteEvent: //удаление записи в календаре, старый вид
			case UserActionType.DeleteEventById: //удаление записи в календаре
				return GetView<DeleteEventActionJson>(
					data, view, (json, v) =>
					{
						// The event's name is treated as a Directory title, so it passes through
						// the same root-folder localization as folder names.
						AddToTitles(json.Event?.Details?.Name, null, v, EntityTypes.Directory, culture);
					}, culture);

			case UserActionType.GetDocuments:
				return GetView<GetDocumentsUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(json.Directory?.Name, null, v, EntityTypes.Directory, culture);
					}, culture);

			case UserActionType.RestoreDirectory:
				return GetView<RestoreDirectoryUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(json.Directory?.Name, null, v, EntityTypes.Directory, culture);
					}, culture);

			case UserActionType.Move:
			case UserActionType.Copy:
				return GetView<MoveDocumentUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(json.NewDirectory?.Name, null, v, EntityTypes.Directory, culture);
						AddToTitles(json.Document?.Name, null, v, EntityTypes.Document);
					}, culture);

			case UserActionType.EditDirectory:
				return GetView<DirectoryUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(json.Name, null, v, EntityTypes.Directory, culture);
					}, culture);

			// Removal and deletion of one or many directories share the directory payload and show
			// only its name.
			case UserActionType.RemoveDirectory:
			case UserActionType.RemoveDirectories:
			case UserActionType.DeleteDirectory:
			case UserActionType.DeleteDirectories:
				return GetView<DirectoryUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(json.Name, null, v, EntityTypes.Directory, culture);
					}, culture);

			case UserActionType.DeleteForever:
				return GetView<DocumentUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(null, null, v, EntityTypes.Directory);
						AddToTitles(json.Document?.Name, null, v, EntityTypes.Document);
					}, culture);

			case UserActionType.DirectoryPropEdit:
			case UserActionType.DirectoryPropRemove:
				return GetView<DirectoryUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(json.Name, null, v, EntityTypes.Directory, culture);
					}, culture);

			case UserActionType.ShareDocumentFilesPublicLink:
			case UserActionType.DocumentPropEdit:
			case UserActionType.DocumentPropRemove:
				return GetView<DocumentUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(null, null, v, EntityTypes.Directory);
						AddToTitles(json.Document?.Name, null, v, EntityTypes.Document);
					}, culture);

			//Пользователи
			case UserActionType.DeleteUser:
			case UserActionType.WithdrowUserAdmin:
				// For user-management actions the affected user comes from FromUser; a null
				// FromUser gives a null name and no title.
				return GetView<DeleteUserUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.FromUser?.Name, null, v, EntityTypes.User); }, culture);

			case UserActionType.UserSpaceIncrease:
			case UserActionType.UserSpaceReduce:
				return GetView<BlockUserUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.FromUser?.Name, null, v, EntityTypes.User); }, culture);

			case UserActionType.TransferUserFiles:
				return GetView<MigrateUserDataUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.FromUser?.Name, null, v, EntityTypes.User); }, culture);

			//календарь
			case UserActionType.EditCalendar:
				return GetView<DirectoryUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.Name, null, v, EntityTypes.Directory, culture); }, culture);

			case UserActionType.NewCalendarEvent:
				return GetView<DocumentUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.Document?.Name, null, v, EntityTypes.Document); }, culture);

			//календарь -> коллеги
			case UserActionType.NewCalendar:
				return GetView<DirectoryUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.Name, null, v, EntityTypes.Directory, culture); }, culture);

			case UserActionType.EditEvent:
				return GetView<DocumentUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(null, null, v, EntityTypes.Directory);
						AddToTitles(json.Document?.Name, null, v, EntityTypes.Document);
					}, culture);

			//создание события календаря
			case UserActionType.AddEvent:
				return GetView<AddEventUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.Event?.Name, null, v, EntityTypes.Directory, culture); }, culture);

			case UserActionType.DirectoryOpenUid:
				return GetView<DirectoryOpenUidUserActionJson>(data, view,
					(json, v) => { AddToTitles(json.Request?.Name, null, v, EntityTypes.Directory, culture); }, culture);

			case UserActionType.ProjectFlexibleTableLink:
			case UserActionType.EditProjectFlexibleTableLink:
			case UserActionType.EditProjectFlexibleTableLinkValue:
				return GetView<ProjectFlexibleTableLinkUserActionJson>(data, view,
					(json, v) =>
					{
						AddToTitles(null, null, v, EntityTypes.Directory);
					}, culture);

			// Unlisted action types get no payload parsing and no titles, only the common fields.
			default:
				return view;
		}
	}

	/// <summary>
	/// Заполненить заголовок и сущность, с которой связано действие
	/// </summary>
	/// <param name="name">Название сущности</param>
	/// <param name="url">Ссылка на сущность</param>
	/// <param name="view">Запись отображения действия</param>
	/// <param name="type">Тип сущности</param>
	/// <param name="culture">Культура интерфейса для локализации неизменяемых названий корневых папок</param>
	private static void AddToTitles(
		string name,
		string url,
		UserActionViewItem view,
		EntityTypes type,
		string culture = null)
	{
		// Only directory names are localized, because only root folders have fixed per-language
		// names; a null culture falls back to the default through NormalizeCulture.
		if (type == EntityTypes.Directory) {
			name = LocalizeDirectoryName(name, culture);
		}

		// Null, empty or whitespace names add nothing, so callers may pass possibly-null payload
		// fields directly.
		if (!string.IsNullOrWhiteSpace(name)) {
			view.Titles.Add(new UserActionTitles {
				Title = name, Url = url, Type = type
			});
		}
	}

	/// <summary>
	/// Нормализует культуру к коду языка в нижнем регистре
	/// </summary>
	/// <param name="culture">Культура</param>
	/// <returns>Нормализованная культура</returns>
	private static string NormalizeCulture(string culture)
	{
		// A missing culture maps to CultureConst.Default, so a null culture is handled the same
		// way as the default.
		if (string.IsNullOrWhiteSpace(culture)) {
			return CultureConst.Default;
		}

		// Keeps only the language segment before the first '-' or '_', so "en-US" and "en_GB" both
		// reduce to their "en" part before case conversion.
		return culture.Split(new[] { '-', '_' })[0].ToLowerInvariantLocal();
	}

	/// <summary>
	/// Определяет тип корневой папки по названию из журнала (ru/en)
	/// </summary>
	/// <param name="name">Название папки</param>
	/// <param name="directoryType">Тип папки</param>
	/// <returns>Найден ли тип</returns>
	private static bool TryGetDirectoryTypeByName(string name, out DirectoryType directoryType)
	{
		// The out value is reset first so that every false return leaves a defined default.
		directoryType = default;
		if (string.IsNullOrWhiteSpace(name)) {
			return false;
		}

		// Trimming lets names logged with surrounding spaces still match the dictionaries.
		name = name.Trim();

		// The Russian names are checked before the English ones, case-insensitively, and the first
		// matching entry wins.
		foreach (var pair in DocumentsConsts.RuDirectoryNames) {
			if (string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase)) {
				directoryType = pair.Key;
				return true;
			}
		}

		foreach (var pair in DocumentsConsts.EnDirectoryNames) {
			if (string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase)) {
				directoryType = pair.Key;
				return true;
			}
		}

		// Names in neither dictionary fall back to the fixed alias list, which covers spellings
		// that older log entries may hold.
		return TryGetDirectoryTypeByAlias(name, out directoryType);
	}

	/// <summary>
	/// Определяет тип корневой папки по историческим названиям из существующих записей журнала
	/// </summary>
	/// <param name="name">Название папки из журнала</param>
	/// <param name="directoryType">Тип папки</param>
	/// <returns>Найден ли тип папки</returns>
	private static bool TryGetDirectoryTypeByAlias(string name, out DirectoryType directoryType)
	{
		directoryType = default;

		// Aliases are matched exactly on the trimmed, lower-cased text. For example, "  Recycle
		// Bin " becomes "recycle bin" and resolves to Trash.
		switch (name.Trim().ToLowerInvariant()) {
			case "trash":
			case "recycle bin":
			case "корзина":
				directoryType = DirectoryType.Trash;
				return true;

			case "global trash":
			case "global recycle bin":
			case "глобальная корзина":
				directoryType = DirectoryType.GlobalTrash;
				return true;

			case "my documents":
			case "мои документы":
				directoryType = DirectoryType.Personal;
				return true;

			case "общие":
			case "common":
				directoryType = DirectoryType.Shared;
				return true;

			case "rooms":
			case "комнаты":
				directoryType = DirectoryType.Room;
				return true;

			case "shared-access":
			case "shared access":
			case "совместный доступ":
				directoryType = DirectoryType.SharedAccess;
				return true;

			case "доступно для меня":
			case "available to me":
				directoryType = DirectoryType.Available;
				return true;

			case "recent":
			case "последние документы":
				directoryType = DirectoryType.Recent;
				return true;

			case "file depot":
			case "хранилище":
				directoryType = DirectoryType.FileDepot;
				return true;

			// An unrecognized name returns false and keeps the default type set above.
			default:
				return false;
		}
	}

	/// <summary>
	/// Локализует название корневой папки в аудите
	/// </summary>
	/// <param name="name">Исходное название</param>
	/// <param name="culture">Культура интерфейса</param>
	/// <returns>Локализованное название</returns>
	private static string LocalizeDirectoryName(string name, string culture)
	{
		// Blank names are returned unchanged; AddToTitles then discards them.
		if (string.IsNullOrWhiteSpace(name)) {
			return name;
		}

		// Every culture that does not normalize to English, including the default, gets the
		// Russian names.
		Dictionary<DirectoryType, string> localizedNames =
			NormalizeCulture(culture) == CultureConst.En
				? DocumentsConsts.EnDirectoryNames
				: DocumentsConsts.RuDirectoryNames;

		// The original name is kept unless it is recognized and the target dictionary has an entry
		// for that type. For example, "Корзина" with culture "en-US" resolves to Trash and returns
		// EnDirectoryNames[Trash].
		if (TryGetDirectoryTypeByName(name, out DirectoryType directoryType)
			&& localizedNames.TryGetValue(directoryType, out string localizedName)) {
			return localizedName;
		}

		return name;
	}

	/// <summary>
	/// Локализует устаревшие термины внутри кешированного описания аудита
	/// </summary>
	/// <param name="description">Описание события</param>
	/// <param name="culture">Культура интерфейса</param>
	/// <returns>Локализованное описание</returns>
	private static string LocalizeLegacyFolderTerms(string description, string culture)
	{
		if (string.IsNullOrWhiteSpace(description)) {
			return description;
		}

		// Only English descriptions are rewritten; every other culture gets the text back
		// unchanged.
		if (NormalizeCulture(culture) != CultureConst.En) {
			return description;
		}

		// Fixed English fallbacks apply when the dictionary has no entry for GlobalTrash or Trash.
		string globalTrashName = DocumentsConsts.EnDirectoryNames.GetValueOrDefault(DirectoryType.GlobalTrash) ??
			"Global recycle bin";
		string trashName = DocumentsConsts.EnDirectoryNames.GetValueOrDefault(DirectoryType.Trash) ??
			"Recycle bin";

		// All three replacements ignore case. The plain trash replacements require a leading "
		// the" or " from", so "Trash" in other positions is left alone; "Deleted from trash"
		// becomes "Deleted from " followed by the configured trash name.
		description = description.Replace("Global Trash", globalTrashName, StringComparison.OrdinalIgnoreCase);
		description = description.Replace(" the Trash", $" the {trashName}", StringComparison.OrdinalIgnoreCase);
		description = description.Replace(" from Trash", $" from {trashName}", StringComparison.OrdinalIgnoreCase);

		return description;
	}
}
