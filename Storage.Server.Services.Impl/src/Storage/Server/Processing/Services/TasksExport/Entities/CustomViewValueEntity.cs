/*
 * Holds a saved task view's export settings: whether closed items are included, grouping, sorting,
 * filters each made of a type and id values, and the displayed fields keyed by name.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Views;

namespace Storage.Server.Processing.Services.TasksExport.Entities;

public sealed class CustomViewValueEntity
{
    public bool IncludeClosed { get; set; }

    public GroupingConfig Grouping { get; set; }

    public SortingConfig Sorting { get; set; }

    public List<FilterConfig> Filters { get; set; }

    public Dictionary<string, GenericFieldView> DisplayedFields { get; set; }
}

public sealed class FilterConfig
{
    public string Type { get; set; }

    public List<long> Values { get; set; }
}
