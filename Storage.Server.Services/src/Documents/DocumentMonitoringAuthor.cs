using System;
using System.Globalization;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using System.Collections.Generic;
using System.Security.Cryptography;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents
{
    /// <summary>
    /// Автор события мониторинга документа: пользователь портала или анонимный участник.
    /// </summary>
    public sealed class DocumentMonitoringAuthor
    {
        /// <summary>
        /// Стабильный ключ участника collaboration-сессии.
        /// </summary>
        public string ParticipantKey { get; set; }

        /// <summary>
        /// Создает автора для пользователя портала.
        /// </summary>
        public static DocumentMonitoringAuthor ForUser(User user)
        {
            // The user must not be null. The key depends only on user.Id, so it stays the same
            // across sessions.
            return new DocumentMonitoringAuthor { ParticipantKey = DocumentMonitoringKeys.ForUser(user.Id) };
        }

        /// <summary>
        /// Создает автора для анонимного пользователя.
        /// </summary>
        /// <param name="editorUserId">Идентификатор пользователя Document Server.</param>
        public static DocumentMonitoringAuthor ForAnonymous(string editorUserId)
        {
            // The anonymous key comes only from the Document Server editor id.
            return new DocumentMonitoringAuthor { ParticipantKey = DocumentMonitoringKeys.ForAnonymous(editorUserId) };
        }

    }

    /// <summary>
    /// Единый формат ключей событий мониторинга документа.
    /// </summary>
    public static class DocumentMonitoringKeys
    {
        /// <summary>
        /// Создает ключ участника авторизованного пользователя портала.
        /// </summary>
        public static string ForUser(long userId)
        {
            // Uses the invariant culture, so the key is the same on every server locale, e.g. id
            // 42 gives "user:42".
            return "user:" + userId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Создает ключ участника анонимного пользователя Document Server.
        /// </summary>
        /// <param name="editorUserId">Идентификатор пользователя Document Server.</param>
        public static string ForAnonymous(string editorUserId)
        {
            // Not validated. A null or empty id gives "anon:", and all such participants then
            // share one key.
            return "anon:" + editorUserId;
        }

        /// <summary>
        /// Создает ключ события открытия.
        /// </summary>
        public static string OpenEvent(string monitoringSessionId)
        {
            return "open:" + monitoringSessionId;
        }

        /// <summary>
        /// Создает ключ редактирования.
        /// </summary>
        public static string EditEvent(string monitoringSessionId)
        {
            return "edit:" + monitoringSessionId;
        }
    }

    /// <summary>
    /// Локализованные тексты мониторинга документа.
    /// </summary>
    public static class DocumentMonitoringTexts
    {
        /// <summary>
        /// Each table must contain CultureConst.Default, because Select falls back to that key via
        /// the indexer. A missing default throws KeyNotFoundException.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> AnonymousTexts = new Dictionary<string, string>
        {
            [CultureConst.Ru] = "Анонимный пользователь",
            [CultureConst.En] = "Anonymous user",
            [CultureConst.Th] = "ผู้ใช้ที่ไม่ระบุชื่อ"
        };

        private static readonly IReadOnlyDictionary<string, string> ExternalTexts = new Dictionary<string, string>
        {
            [CultureConst.Ru] = "Внешний пользователь",
            [CultureConst.En] = "External user",
            [CultureConst.Th] = "ผู้ใช้ภายนอก"
        };

        private static readonly IReadOnlyDictionary<string, string> DocumentDeletedTexts = new Dictionary<string, string>
        {
            [CultureConst.Ru] = "Документ удалён",
            [CultureConst.En] = "Document deleted",
            [CultureConst.Th] = "เอกสารถูกลบแล้ว"
        };

        private static readonly IReadOnlyDictionary<string, string> UserDeletedTexts = new Dictionary<string, string>
        {
            [CultureConst.Ru] = "Пользователь удалён",
            [CultureConst.En] = "User deleted",
            [CultureConst.Th] = "ผู้ใช้ถูกลบแล้ว"
        };

        private static readonly IReadOnlyDictionary<string, string> UserBlockedTexts = new Dictionary<string, string>
        {
            [CultureConst.Ru] = "Пользователь заблокирован",
            [CultureConst.En] = "User blocked",
            [CultureConst.Th] = "ผู้ใช้ถูกบล็อก"
        };

        /// <summary>
        /// {0} is the document name, filled in by the caller with string.Format.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> CollaborationTemplates = new Dictionary<string, string>
        {
            [CultureConst.Ru] = "Совместное редактирование документа {0}",
            [CultureConst.En] = "Collaborative editing of document {0}",
            [CultureConst.Th] = "แก้ไขเอกสาร {0} ร่วมกัน"
        };

        /// <summary>
        /// Возвращает локализованный текст анонимного пользователя.
        /// </summary>
        public static string Anonymous(string culture)
        {
            return Select(AnonymousTexts, culture);
        }

        /// <summary>
        /// Возвращает локализованный текст внешнего пользователя.
        /// </summary>
        public static string External(string culture)
        {
            return Select(ExternalTexts, culture);
        }

        /// <summary>
        /// Возвращает локализованный текст удалённого документа.
        /// </summary>
        public static string DocumentDeleted(string culture)
        {
            return Select(DocumentDeletedTexts, culture);
        }

        /// <summary>
        /// Возвращает локализованный текст удалённого пользователя.
        /// </summary>
        public static string UserDeleted(string culture)
        {
            return Select(UserDeletedTexts, culture);
        }

        /// <summary>
        /// Возвращает локализованный текст заблокированного пользователя.
        /// </summary>
        public static string UserBlocked(string culture)
        {
            return Select(UserBlockedTexts, culture);
        }

        /// <summary>
        /// Возвращает локализованный текст события совместного редактирования.
        /// </summary>
        public static string Collaboration(string culture)
        {
            return Select(CollaborationTemplates, culture);
        }

        /// <summary>
        /// Добавляет произвольный признак участника к отображаемому имени ровно по одному разу.
        /// </summary>
        public static string WithMark(string value, string mark)
        {
            // An empty mark leaves the value unchanged. An empty value becomes the bare mark.
            if (string.IsNullOrWhiteSpace(mark))
            {
                return value;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return mark;
            }

            // An ordinal substring check makes repeated calls idempotent: ("Name", "guest") gives
            // "Name (guest)", and applying it again returns that unchanged. A value that already
            // contains the mark text anywhere is also left as is.
            if (value.Contains(mark, StringComparison.Ordinal))
            {
                return value;
            }

            return value + " (" + mark + ")";
        }

        private static string Select(IReadOnlyDictionary<string, string> texts, string culture)
        {
            // An unknown or null culture falls back to the default text.
            return texts.TrySelectByCulture(culture, out var text) ? text : texts[CultureConst.Default];
        }
    }
}
