/*
 * Fixed names for contact kinds, where each value is spelled like its field; they are static
 * readonly rather than const, so they cannot serve as switch case labels.
 */
namespace Storage.Server.Services.Entities;

public static class ContactTypeConsts
{
    public static readonly string Email = "Email";

    public static readonly string Phone = "Phone";

    public static readonly string WorkPhone = "WorkPhone";

    public static readonly string LocalPhone = "LocalPhone";

    public static readonly string MobilePhone = "MobilePhone";

    public static readonly string Address = "Address";

    public static readonly string WorkAddress = "WorkAddress";
}
