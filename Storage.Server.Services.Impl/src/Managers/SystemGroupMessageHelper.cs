
/*
 * Builds the Russian-language system messages and push titles for group chat events: members
 * joining, being added, being removed or leaving, and the group name or picture changing. Every
 * method is a pure string template. Verbs use the (-а) form to cover either gender, and a null
 * argument becomes an empty piece of text.
 */
namespace Storage.Server.Services.Impl.Managers
{
    public static class SystemGroupMessageHelper
    {
        public static string AddedToGroup(string performedActionUserName, string joinedUserName, string roomTitle)
        {
            return $"{performedActionUserName} добавил(-а) {joinedUserName} в группу \"{roomTitle}\"";
        }

        /// <summary>
        /// _subject is the user who removed someone, and _object is the removed user.
        /// </summary>
        public static string DeletedFromGroup(string _subject, string _object, string roomTitle)
        {
            return $"{_subject} удалил(-а) {_object} из группы \"{roomTitle}\"";
        }

        public static string UserLeftGroup(string userName, string roomTitle)
        {
            return userName + " покинул(-а) группу \"" + roomTitle + "\"";
        }

        public static string PushTitle(string userName, string roomTitle)
        {
            return userName + " ⚡ " + roomTitle;
        }

        /// <summary>
        /// Only a null title is replaced, with an empty string. The other overload prefixes the
        /// sender's name.
        /// </summary>
        public static string PushTitle(string roomTitle)
        {
            return roomTitle ?? "";
        }

        public static string YouAddedToGroup(string performedActionUserName, string roomTitle)
        {
            return performedActionUserName + " добавил(-а) Вас в группу \"" + roomTitle + "\"";
        }

        public static string UserDeletedFromGroup(string roomTitle)
        {
            return "Вы удалены из группы \"" + roomTitle + "\"";
        }

        /// <summary>
        /// Unlike DeletedFromGroup, _object here is the group title, not a user.
        /// </summary>
        public static string Left(string _subject, string _object)
        {
            return _subject + " покинул(-а) группу \"" + _object + "\"";
        }

        /// <summary>
        /// Passive form that names only the added user. _object is again the group title.
        /// </summary>
        public static string Added(string _subject, string _object)
        {
            return _subject + " был(-а) добавлен(-а) в группу \"" + _object + "\"";
        }

        public static string EnteredByInvite(string userName, string roomTitle)
        {
            return userName + " присоединился(-ась) к группе \"" + roomTitle + "\", используя приглашение";
        }

        public static string AddedGroupName(string _subject, string _object)
        {
            return _subject + " добавил(-а) название группы \"" + _object + "\"";
        }

        public static string EditedGroupName(string _subject, string _object)
        {
            return _subject + " сменил(-а) название группы на \"" + _object + "\"";
        }

        /// <summary>
        /// This three-argument form names both the old and the new title, while the two-argument
        /// form shows only the new one.
        /// </summary>
        public static string EditedGroupName(string _subject, string oldName, string newName)
        {
            return $"{_subject} сменил(-а) название группы \"{oldName}\" на \"{newName}\"";
        }

        public static string AddedGroupAvatar(string _subject, string _object)
        {
            return _subject + " добавил(-а) картинку группы \"" + _object + "\"";
        }

        public static string EditedGroupAvatar(string _subject, string _object)
        {
            return _subject + " сменил(-а) картинку группы \"" + _object + "\"";
        }
    }
}
