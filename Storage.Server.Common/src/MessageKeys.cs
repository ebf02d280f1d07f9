/*
 * Names the keys under which module addresses and feature switches are read from the
 * MessageSettings table. Some keys have a sibling constant ending in Default that holds the value
 * used when that key is unset. Keys without such a sibling carry no fallback in this class.
 */
namespace Storage.Server.Common
{
    /// <summary>
    /// Keys of the MessageSettings table that hold the addresses of the modules and a few
    /// switches, with the values used when a key is not set.
    /// </summary>
    public static class MessageKeys
    {
        /// <summary>
        /// Every default address is on localhost port 5080 with a module path, so a deployment
        /// without these keys expects all modules behind one local host. These are const fields, so
        /// their values are copied into calling assemblies at compile time, and changing one means
        /// rebuilding those assemblies.
        /// </summary>
        public const string SiteUrl = "SiteUrl";
        public const string SiteUrlDefault = "http://localhost:5080";

        public const string AdminUrl = "AdminUrl";
        public const string AdminUrlDefault = "http://localhost:5080/admin";

        public const string ApiUrl = "ApiUrl";
        public const string ApiUrlDefault = "http://localhost:5080/api";
        /// <summary>
        /// Has no paired default constant.
        /// </summary>
        public const string ApiUrlInternal = "ApiUrlInternal";

        public const string ProjectsUrl = "ProjectsUrl";
        /// <summary>
        /// ProjectsDefault and DrawDefault leave out the Url suffix the other defaults use, so a
        /// search for UrlDefault misses them.
        /// </summary>
        public const string ProjectsDefault = "http://localhost:5080/projects";

        public const string CalendarUrl = "CalendarUrl";
        public const string CalendarUrlDefault = "http://localhost:5080/calendar";

        public const string MailUrl = "MailUrl";
        public const string MailUrlDefault = "http://localhost:5080/mail";

        public const string DrawUrl = "DrawUrl";
        public const string DrawDefault = "http://localhost:5080/draw";

        public const string WebDavUrl = "WebDavUrl";
        public const string WebDavUrlDefault = "http://localhost:5080/DavWWWRoot";

        public const string DocumentServerUrl = "DocumentServerUrl";
        /// <summary>
        /// The only default on port 8085 rather than 5080.
        /// </summary>
        public const string DocumentServerUrlDefault = "http://localhost:8085";

        /// <summary>
        /// None of the keys from here through Q8AppCenterServices, nor the editor logo keys below,
        /// has a default constant in this class.
        /// </summary>
        public const string ContactsUrl = "ContactsUrl";
        public const string PagesUrl = "PagesUrl";
        public const string FormsUrl = "FormsUrl";
        public const string PaymentsUrl = "PaymentsUrl";
        public const string StorageUrl = "StorageUrl";
        public const string PersonalAccountUrl = "PersonalAccountUrl";
        public const string HomeFullUrl = "HomeFullUrl";
        public const string TransferMapUrl = "TransferMapUrl";
        public const string TransferSettingsUrl = "TransferSettingsUrl";
        public const string Q8AppCenterServices = "Q8AppCenterServices";

        public const string EditorLogoUrl = "EditorLogoUrl";
        public const string EditorLightLogoUrl = "EditorLightLogoUrl";
        public const string EditorDarkLogoUrl = "EditorDarkLogoUrl";

        public const string TrackTrackUrl = "TrackTrackUrl";
        public const string TrackTrackUrlDefault = "";
        public const string TrackTrackToken = "TrackTrackToken";
        public const string TrackTrackTokenDefault = "";

        /// <summary>
        /// "saas" or "pack" (the default).
        /// </summary>
        public const string AppType = "AppType";
        public const string AppTypeDefault = "pack";

        /// <summary>
        /// These switches have no default here either, so each caller decides how an unset value is
        /// treated.
        /// </summary>
        public const string CanRegister = "CanRegister";
        public const string CanRegisterCustomer = "CanRegisterCustomer";
        public const string LockExternalLink = "LockExternalLink";
        public const string SkipValidateDlp = "SkipValidateDlp";
        public const string IsEnableProjects = "IsEnableProjects";
        public const string FreeBusyForAll = "FreeBusyForAll";
    }
}
