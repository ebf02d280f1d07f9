/*
 * Reads, deletes and saves the attribute links of a project, keeping each link's option values
 * both as a list and as a JSON copy in ValuesJson. The read methods rebuild Values from that JSON.
 * Save first resolves the attribute definition, creating it when absent. If the definition's id
 * changes, it repoints the project and all its descendant projects to the new id. It then saves
 * the option values, pushes changed option texts into tasks, drops options no longer listed and
 * stores the link. Every step goes through _projectTaskAttributeRepository.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Impl.Projects;

public sealed partial class ProjectService
{
    /// <summary>
    /// Removing an attribute needs write access, while reads and Save use CheckRights with its
    /// default access type.
    /// </summary>
    public void DeleteAttribute(long projectId, long attributeId, User user)
    {
        CheckRights(user, projectId, AccessType.Write);
        _projectTaskAttributeRepository.Delete(projectId, attributeId);
    }

    /// <summary>
    /// Passing null as the attribute id loads every link of the project. Links whose ValuesJson is
    /// null or empty keep Values exactly as the repository returned it.
    /// </summary>
    public List<ProjectAttributeLink> GetAttLinks(long projectId, User user)
    {
        CheckRights(user, projectId);
        var links = _projectTaskAttributeRepository.Get(projectId, null);
        foreach (var link in links)
        {
            if (!string.IsNullOrEmpty(link.ValuesJson))
            {
                link.Values = JsonConvert.DeserializeObject<List<ProjectAttributeLinkValue>>(link.ValuesJson);
            }
        }

        return links;
    }

    /// <summary>
    /// Rebuilds Values from JSON in the same way as GetAttLinks, but for links matched by attribute
    /// name and type across projects, and it takes no user.
    /// </summary>
    public List<ProjectAttributeLink> GetProjectAttributeLinksByNameType(string attributeName,
        ProjectAttributeType projectAttributeType)
    {
        var links = _projectTaskAttributeRepository.GetAttributesByNameType(attributeName, projectAttributeType);
        foreach (var link in links)
        {
            if (!string.IsNullOrEmpty(link.ValuesJson))
            {
                link.Values = JsonConvert.DeserializeObject<List<ProjectAttributeLinkValue>>(link.ValuesJson);
            }
        }

        return links;
    }

    public ProjectAttributeLink Save(ProjectAttributeLink item, User user)
    {
        ArgumentNullException.ThrowIfNull(item);
        CheckRights(user, item.ProjectId);

        var attribute = new ProjectTaskAttribute
        {
            Id = item.AttributeId,
            Name = item.Name,
            ValueType = item.ValueType,
            Type = item.Type
        };
        // When the lookup finds nothing (null or Id 0), the built definition is saved as new;
        // otherwise the found Id replaces the requested one.
        var existingAttrById = _projectTaskAttributeRepository.Get(attribute);
        if (existingAttrById == null! || existingAttrById.Id == 0)
        {
            _projectTaskAttributeRepository.Save(attribute);
        }
        else
        {
            attribute.Id = existingAttrById.Id;
        }
        // Example: item.AttributeId 5 resolves to attribute.Id 9, so references to 5 become 9 in
        // the project and in every recursive child project. The children are collected before any
        // update.
        if (item.AttributeId > 0 && attribute.Id != item.AttributeId)
        {
            var children = GetRecursiveChildren(new List<long> { item.ProjectId });
            _projectTaskAttributeRepository.Update(item.ProjectId, item.AttributeId, attribute.Id);
            foreach (var child in children)
            {
                _projectTaskAttributeRepository.Update(child.Id, item.AttributeId, attribute.Id);
            }
        }

        var link = _projectTaskAttributeRepository.Get(item.ProjectId, attribute.Id).FirstOrDefault();
        link ??= new ProjectAttributeLink();

        // Options are loaded before item.Values is saved below, so they still hold the old texts
        // that the loop compares against.
        var options = _projectTaskAttributeRepository.GetOptions(item.ProjectId, attribute.Id)
            .ToDictionary(x => x.Id);
        var json = string.Empty;

        // Each value is stamped with the project and the resolved attribute id before saving. When
        // there are no values, json stays empty.
        if (item.Values.FastAny())
        {
            item.Values.ForEach(x =>
            {
                x.ProjectId = item.ProjectId;
                x.AttributeId = attribute.Id;
            });

            _projectTaskAttributeRepository.Save(item.Values);
            json = JsonConvert.SerializeObject(item.Values);
        }

        if (options.FastAny())
        {
            // Example: existing options {1,2,3} and incoming value ids {2,3,4} delete only option
            // 1. With no incoming values, every existing option is deleted.
            var idsToDelete = options.Keys.Select(x => x).ToList();
            if (item.Values.FastAny())
            {
                idsToDelete = idsToDelete.Except(item.Values.Select(x => x.Id)).ToList();
            }

            foreach (var linkValue in item.Values ?? new List<ProjectAttributeLinkValue>())
            {
                // update values in tasks
                if (options.ContainsKey(linkValue.Id))
                {
                    var oldValue = options[linkValue.Id].Value;
                    // Only a changed text triggers UpdateValue, which receives the old and new
                    // text so stored task values can be rewritten.
                    if (linkValue.Value != oldValue)
                    {
                        _projectTaskAttributeRepository.UpdateValue(item.ProjectId, item.AttributeId, oldValue,
                            linkValue.Value);
                    }
                }
            }

            _projectTaskAttributeRepository.DeleteOptions(idsToDelete);
        }

        // Every field of the link is overwritten from item, whether the link was found or newly
        // created, before it is saved.
        link.Id = item.Id;
        link.AttributeId = attribute.Id;
        link.ProjectId = item.ProjectId;
        link.Values = item.Values;
        link.ValueType = item.ValueType;
        link.Name = item.Name;
        link.ValuesJson = json;
        link.Order = item.Order;
        link.Type = item.Type;
        _projectTaskAttributeRepository.Save(link);
        return link;
    }
}
