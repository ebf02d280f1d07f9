/*
 * Parameters for a bulk action on the entities listed in Ids. It carries an optional target
 * directory, users, roles and access type, plus flags for notifying, recursion and ignoring a
 * cache. Recursive is nullable, so leaving it out differs from sending false.
 */
using System.ComponentModel.DataAnnotations;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class MassOperationRequest
{
    public long[] Ids { get; set; }

    public long? ToDirectoryId { get; set; }
    
    public List<long> ToUserIds { get; set; }
    
    public List<long> ToRoleIds { get; set; }
    
    public AccessType? AccessType {  get; set; }

	public bool Notify {  get; set; }

	public bool? Recursive { get; set; }

	public bool IgnoreCache { get; set; }
}
