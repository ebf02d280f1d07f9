/*
 * Closes the generic UserTab over object and adds no members.
 */
namespace Storage.Server.Dal.Users;

public class UserTab : UserTab<object> { }
