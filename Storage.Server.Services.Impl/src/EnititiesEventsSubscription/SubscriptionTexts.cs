/*
 * Maps fixed string keys for subscription texts to built-in Russian and English default pairs, and
 * resolves each key through IMessageSettingsService.GetLocalized with the culture and that pair.
 * The keys cover entity kinds, notification periods, digest, report and ended-subscription mail,
 * and event kinds. Every public helper ends in Get, so any key it passes must be present in
 * Defaults. EntityLabel, DeletedEntityName and PeriodName only pick a key from an enum value, and
 * ChangesWord hands the resolved pipe-separated forms to PluralForms.Select with the count. The
 * only state is the static default table, filled once by its initializer.
 */
using System.Collections.Generic;

using Storage.Server.Common;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription
{
	/// <summary>
	/// Ключи и значения по умолчанию для локализуемых текстов механизма подписки.
	/// Значения читаются из настроек сообщений с учётом культуры, значения по умолчанию заданы парой (русский, английский),
	/// плюральные формы хранятся строкой через символ | (например, «изменение|изменения|изменений»).
	/// </summary>
	internal static class SubscriptionTexts
	{
		/// <summary>
		/// Entity keys: two labels for existing objects and three placeholder names for deleted
		/// ones, chosen by EntityLabel and DeletedEntityName.
		/// </summary>
		public const string EntityDirectory = "Subscription.Entity.Directory";
		public const string EntityFile = "Subscription.Entity.File";
		public const string DeletedFile = "Subscription.Entity.DeletedFile";
		public const string DeletedFolder = "Subscription.Entity.DeletedFolder";
		public const string DeletedObject = "Subscription.Entity.DeletedObject";

		/// <summary>
		/// Period keys used by PeriodName; PeriodDefault covers enum values without a dedicated
		/// key.
		/// </summary>
		public const string PeriodImmediately = "Subscription.Period.Immediately";
		public const string PeriodDaily = "Subscription.Period.Daily";
		public const string PeriodWeekly = "Subscription.Period.Weekly";
		public const string PeriodMonthly = "Subscription.Period.Monthly";
		public const string PeriodDefault = "Subscription.Period.Default";

		/// <summary>
		/// Digest mail texts; DigestHeader is an HTML fragment, and DigestChanges holds plural
		/// forms separated by |.
		/// </summary>
		public const string DigestSubject = "Subscription.Digest.Subject";
		public const string DigestHeader = "Subscription.Digest.Header";
		public const string DigestChanges = "Subscription.Digest.Changes";

		/// <summary>
		/// Report texts. ReportBody expects format arguments {0} and {1}, which in the defaults sit
		/// in an href and the link text. ReportFileName also expects two arguments, and
		/// ReportHeaders lists five column titles separated by |.
		/// </summary>
		public const string ReportSubject = "Subscription.Report.Subject";
		public const string ReportBody = "Subscription.Report.Body";
		public const string ReportFileName = "Subscription.Report.FileName";
		public const string ReportDescription = "Subscription.Report.Description";
		public const string ReportSheetName = "Subscription.Report.SheetName";
		public const string ReportHeaders = "Subscription.Report.Headers";

		/// <summary>
		/// EndedHeader is an HTML fragment with one format placeholder inside the group-name
		/// quotes.
		/// </summary>
		public const string EndedSubject = "Subscription.Ended.Subject";
		public const string EndedHeader = "Subscription.Ended.Header";

		/// <summary>
		/// Event-kind keys; EventDefault is the generic text among them.
		/// </summary>
		public const string EventEdited = "Subscription.Event.Edited";
		public const string EventRenamed = "Subscription.Event.Renamed";
		public const string EventMoved = "Subscription.Event.Moved";
		public const string EventMovedIn = "Subscription.Event.MovedIn";
		public const string EventMovedOut = "Subscription.Event.MovedOut";
		public const string EventDeleted = "Subscription.Event.Deleted";
		public const string EventFileCreated = "Subscription.Event.FileCreated";
		public const string EventFolderCreated = "Subscription.Event.FolderCreated";
		public const string EventDefault = "Subscription.Event.Default";

		/// <summary>
		/// Значения по умолчанию (русский / английский) для всех ключей механизма подписки.
		/// </summary>
		public static IReadOnlyDictionary<string, (string Ru, string En)> All => Defaults;

		/// <summary>
		/// Get indexes this table directly, so every key above needs an entry here. The initializer
		/// uses indexer assignment, so a repeated key silently overwrites the earlier value instead
		/// of throwing.
		/// </summary>
		private static readonly Dictionary<string, (string Ru, string En)> Defaults = new Dictionary<string, (string, string)>
		{
			// Tuple order is (Ru, En), matching the element names declared on the dictionary type.
			[EntityDirectory] = ("Папка", "Folder"),
			[EntityFile] = ("Файл", "File"),
			[DeletedFile] = ("Удалённый файл", "Deleted file"),
			[DeletedFolder] = ("Удалённая папка", "Deleted folder"),
			[DeletedObject] = ("Удалённый объект", "Deleted object"),

			[PeriodImmediately] = ("Немедленно", "Immediately"),
			[PeriodDaily] = ("Ежедневно", "Daily"),
			[PeriodWeekly] = ("Еженедельно", "Weekly"),
			[PeriodMonthly] = ("Ежемесячно", "Monthly"),
			[PeriodDefault] = ("Подписка", "Subscription"),

			[DigestSubject] = ("Новые события по подписке на изменения файлов и папок",
				"New events in your file and folder change subscription"),
			[DigestHeader] = ("<p>Новые события по вашей подписке:</p>",
				"<p>New events in your subscription:</p>"),
			[DigestChanges] = ("изменение|изменения|изменений", "change|changes"),

			[ReportSubject] = ("Регулярный отчёт по подписке на изменения файлов и папок",
				"Regular report on your file and folder change subscription"),
			[ReportBody] = ("<p>Сформирован регулярный отчёт об изменениях по вашей подписке: <a href=\"{0}\">{1}</a>.</p>",
				"<p>A regular change report for your subscription has been generated: <a href=\"{0}\">{1}</a>.</p>"),
			[ReportFileName] = ("Отчет_{0}_{1}", "Report_{0}_{1}"),
			[ReportDescription] = ("Регулярный отчёт об изменениях по подписке", "Regular subscription change report"),
			[ReportSheetName] = ("Отчёт", "Report"),
			[ReportHeaders] = ("Тип объекта|Название|Событие|Время события (UTC)|Ссылка",
				"Object type|Name|Event|Event time (UTC)|Link"),

			[EndedSubject] = ("Подписка завершена из-за отсутствия доступа",
				"Subscription ended due to lack of access"),
			[EndedHeader] = ("<p>Подписка завершена из-за отсутствия доступа (группа «{0}»):</p>",
				"<p>Subscription ended due to lack of access (group “{0}”):</p>"),

			[EventEdited] = ("Изменение содержимого", "Content changed"),
			[EventRenamed] = ("Переименование", "Renamed"),
			[EventMoved] = ("Перемещение", "Moved"),
			[EventMovedIn] = ("Перемещение в подписанную папку", "Moved into a subscribed folder"),
			[EventMovedOut] = ("Перемещение из подписанной папки", "Moved out of a subscribed folder"),
			[EventDeleted] = ("Удаление", "Deleted"),
			[EventFileCreated] = ("Создание файла", "File created"),
			[EventFolderCreated] = ("Создание папки", "Folder created"),
			[EventDefault] = ("Изменение", "Change"),
		};

		/// <summary>
		/// Возвращает текст по ключу с учётом культуры (значение по умолчанию – из таблицы выше).
		/// </summary>
		public static string Get(IMessageSettingsService messageSettingsService, string culture, string key)
		{
			// Defaults[key] is evaluated before GetLocalized is called, so a key missing from the
			// table throws KeyNotFoundException even if message settings hold a value for it.
			return messageSettingsService.GetLocalized(key, culture, Defaults[key]);
		}

		/// <summary>
		/// Человекочитаемое название типа объекта
		/// </summary>
		public static string EntityLabel(IMessageSettingsService messageSettingsService, string culture, EntityTypes entityType)
		{
			// Only Directory maps to the folder label; Document and any other entity type all get
			// the file label.
			return Get(messageSettingsService, culture, entityType == EntityTypes.Directory
				? EntityDirectory
				: EntityFile);
		}

		/// <summary>
		/// Суррогат названия удалённого объекта (при необходимости сообщения о его удалении)
		/// </summary>
		public static string DeletedEntityName(IMessageSettingsService messageSettingsService, string culture, EntityTypes entityType)
		{
			// Unlike EntityLabel, types other than Document and Directory fall back to the generic
			// "deleted object" text.
			string key = entityType switch
			{
				EntityTypes.Document => DeletedFile,
				EntityTypes.Directory => DeletedFolder,
				_ => DeletedObject,
			};
			// The chosen key is always one of the three deleted-entity keys, all of which are
			// present in Defaults.
			return Get(messageSettingsService, culture, key);
		}

		/// <summary>
		/// Человекочитаемое название периода подписки
		/// </summary>
		public static string PeriodName(IMessageSettingsService messageSettingsService, string culture, EntitiesEventsSubsctiptionNotificationPeriods period)
		{
			// Values outside the four named periods, including undefined numeric values of the
			// enum, resolve to PeriodDefault rather than throwing.
			string key = period switch
			{
				EntitiesEventsSubsctiptionNotificationPeriods.Immediately => PeriodImmediately,
				EntitiesEventsSubsctiptionNotificationPeriods.Daily => PeriodDaily,
				EntitiesEventsSubsctiptionNotificationPeriods.Weekly => PeriodWeekly,
				EntitiesEventsSubsctiptionNotificationPeriods.Monthly => PeriodMonthly,
				_ => PeriodDefault,
			};
			// The localized period name comes back through the same GetLocalized lookup as every
			// other key.
			return Get(messageSettingsService, culture, key);
		}

		/// <summary>
		/// Корректное существительное («изменение|изменения|изменений») под число
		/// </summary>
		public static string ChangesWord(IMessageSettingsService messageSettingsService, string culture, int count)
		{
			// The pipe-separated string handed on depends on the culture lookup. In the defaults
			// the Russian value has three forms and the English value has two, so
			// PluralForms.Select receives lists of different lengths for the same count.
			return PluralForms.Select(Get(messageSettingsService, culture, DigestChanges), count, culture);
		}
	}
}
