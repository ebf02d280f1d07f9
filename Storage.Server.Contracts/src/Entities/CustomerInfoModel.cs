/*
 * Describes one customer in detail: its parent, children and roles, user count, settings, owner id
 * and owner details, plus alias, domain, code and hash.
 */
using Storage.Server.Contracts.ServerSettings;
using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Entities;

public sealed class CustomerInfoModel
{
    public int Id { get; set; }
    public string Title { get; set; }
    public string Company { get; set; }
    /// <summary>
    /// Parent, Roles and Children are given as CatalogValue entries, not as full customer records.
    /// </summary>
    public CatalogValue Parent { get; set; }
    public List<CatalogValue> Roles { get; set; }
    public List<CatalogValue> Children { get; set; }
    public DateTime DateOfCreate { get; set; }
    public bool IsParentSettings { get; set; }
    public int UsersCount { get; set; }
    public ServerSettingsModel Settings { get; set; }
    public long? OwnerId { get; set; }
    public string Alias { get; set; }
    public string Domain { get; set; }
    public CustomerOwnerModel Owner { get; set; }
    public string Code { get; set; }
    public bool IsRoot { get; set; }
    public string Hash { get; set; }
}
