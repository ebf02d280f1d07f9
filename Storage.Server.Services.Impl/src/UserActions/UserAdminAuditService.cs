/*
 * Writes audit records of administrator actions on users through the user action service.
 * LogStatusChange turns a block or unblock into one record per target whose status differs.
 * LogProfileUpdate writes one update record that carries the changed section. Create builds every
 * record with the actor as author and a reduced copy of the target.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using JetBrains.Annotations;

namespace Storage.Server.Services.Impl.UserActions;

/// <inheritdoc />
[UsedImplicitly]
public sealed class UserAdminAuditService : IUserAdminAuditService
{
    #region Fields

    /// <summary>
    /// Сервис истории действий пользователей.
    /// </summary>
    private readonly IUserActionService _userActionService;

    #endregion Fields

    /// <summary>
    /// Создает сервис аудита действий администратора.
    /// </summary>
    public UserAdminAuditService(IUserActionService userActionService)
    {
        _userActionService = userActionService;
    }

    /// <inheritdoc />
    public void LogStatusChange(User actor, IEnumerable<User> targets, UserStatus status)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(targets);

        // Only Blocked and Active are logged; any other status returns without writing a record.
        UserActionType? type = status switch
        {
            UserStatus.Blocked => UserActionType.BlockUser,
            UserStatus.Active => UserActionType.UnblockUser,
            _ => null
        };

        if (type is null)
            return;

        // Targets that already have the new status are skipped, so nothing is written if the
        // caller updates Status first. For example, blocking targets in states Active and Blocked
        // yields one BlockUser record.
        var userActions = targets
            .Where(x => x.Status != status)
            .Select(x => Create(actor, x, type.Value, string.Empty))
            .ToList();

        // An empty batch is never passed to Save.
        if (userActions.Count > 0)
            _userActionService.Save(userActions);
    }

    /// <inheritdoc />
    public void LogProfileUpdate(User actor, User target, string section)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(target);

        _userActionService.Save([Create(actor, target, UserActionType.UpdateUser, section)]);
    }

    #region Private helpers

    /// <summary>
    /// Возвращает урезанную копию пользователя без чувствительных полей (пароль и т.п.).
    /// </summary>
    private static User ToAuditUser(User user)
    {
        // Only id, customer, login, name and email are copied, so every other field of the stored
        // user keeps its default value.
        return new User
        {
            Id = user.Id,
            CustomerId = user.CustomerId,
            Login = user.Login,
            Name = user.Name,
            Email = user.Email
        };
    }

    /// <summary>
    /// Создает запись действия пользователя.
    /// </summary>
    private static UserActionData Create(User actor, User target, UserActionType type, string newValue)
    {
        // The record is dated in UTC at creation and takes its customer from the actor. It uses
        // BlockUserUserActionJson for every action type, profile updates included.
        return new UserActionData
        {
            UserId = actor.Id,
            EntityType = EntityTypes.User,
            EntityId = target.Id,
            Date = DateTime.UtcNow,
            Type = type,
            Description = type switch
            {
                UserActionType.BlockUser => "Блокировка пользователя",
                UserActionType.UnblockUser => "Разблокировка пользователя",
                _ => "Изменение данных пользователя"
            },
            CustomerId = actor.CustomerId,
            Obj = new BlockUserUserActionJson
            {
                Context = actor.ApiContext,
                FromUser = ToAuditUser(target),
                NewValue = newValue
            }
        };
    }

    #endregion Private helpers
}
