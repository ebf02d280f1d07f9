/*
 * Folder linked to its parent chain, used to build its path of names.
 */
namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailFolderParent
{
    public long Id { get; set; }
    public string Name { get; set; }

    public long? ParentId { get; set; }

    public EmailFolderParent Parent { get; set; }

    /// <summary>
    /// Recurses through Parent before adding Name, so the root comes first: B under A gives [A, B].
    /// </summary>
    public List<string> GetTree()
    {
        var tree = new List<string>();
        if(Parent != null)
            tree.AddRange(Parent.GetTree());
        tree.Add(Name);
        return tree;
    }
}
