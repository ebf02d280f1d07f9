using System;

namespace Storage.Server.Contracts.Entities;

/// <summary>
/// A group of entities of one type within a customer.
/// </summary>
public sealed class GroupEntity
{
    public long Id { get; set; }
    public string Name { get; set; }
    public EntityTypes EntityType { get; set; }
    public int CustomerId { get; set; }
    public long OwnerId { get; set; }

    public long? ParentId { get; set; }
    /// <summary> Type of a department ("Departments"."TypeId", 005 and 011 DepartmentsRepository). </summary>
    public int? TypeId { get; set; }
    public string Color { get; set; }
    public string Url { get; set; }
    public string Uid { get; set; }

    /// <summary>
    /// Время изменения дочерней сущности. 
    /// </summary>
    public DateTime? ChangedAt { get; set; }
}
