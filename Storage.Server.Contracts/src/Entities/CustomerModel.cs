/*
 * Summarises a customer for listing, with its parent's name and its user and role counts. Children
 * holds nested objects of the same type, so a whole customer tree fits in one object.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Entities;

public sealed class CustomerModel
{
    public long Id { get; set; }
    public string Title { get; set; }
    public string Company { get; set; }
    public string ParentName { get; set; }
    public DateTime DateOfCreate { get; set; }
    public int UsersCount { get; set; }
    public int RolesCount { get; set; }
    public bool IsParentSettings { get; set; }
    public long? OwnerId { get; set; }
    public string Alias { get; set; }
    public string Domain { get; set; }
    public bool IsOpen { get; set; }
    public List<CustomerModel> Children { get; set; }
}
