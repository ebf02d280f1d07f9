namespace Storage.Server.Controllers.Common
{
    using System.Security.Claims;
    using System.Security.Principal;

    /// <summary>
    /// Локальный claims principal с привязкой к переданной identity.
    /// </summary>
    public sealed class LocalClaimsPrincipal : ClaimsPrincipal, IIdentity
    {
        /// <summary>
        /// The identity passed in is kept so the IIdentity members of this principal can forward to
        /// it directly.
        /// </summary>
        private readonly IIdentity _identity;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="LocalClaimsPrincipal"/>.
        /// </summary>
        /// <param name="identity">Identity текущего principal.</param>
        public LocalClaimsPrincipal(IIdentity identity)
            : base(identity)
        {
            // A null identity is stored as given; only Name checks for null, so AuthenticationType
            // and IsAuthenticated would throw.
            _identity = identity;
        }

        /// <summary>
        /// Тип аутентификации.
        /// </summary>
        public string AuthenticationType
        {
            get
            {
                return _identity.AuthenticationType;
            }
        }

        /// <summary>
        /// Признак аутентификации текущего пользователя.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                return _identity.IsAuthenticated;
            }
        }

        /// <summary>
        /// Логин пользователя.
        /// </summary>
        public string Name
        {
            get
            {
                return _identity?.Name;
            }
        }

        /// <summary>
        /// Текущий идентификатор пользователя
        /// </summary>
        public IIdentity CurrentIdentity => _identity;
    }
}
