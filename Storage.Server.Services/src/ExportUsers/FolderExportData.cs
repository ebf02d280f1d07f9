/*
 * Tree node for exporting folders; each node keeps a Children list and a Parent back-reference.
 * AddChild links both directions and copies the parent's CreateBy onto the child. ClearChildren
 * tears a subtree down recursively. CloneLite copies one node without its children, and MapFolder
 * builds a childless node from an export record.
 */
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Import.Entities;

namespace Storage.Server.Services.ExportUsers;

public sealed class FolderExportData
{
	public FolderExportData()
	{
		Children = [];
	}

	public long                     Id         { get; set; }
	public long                     ParentId   { get; set; }
	public string                   Title      { get; set; }
	public int                      FolderType { get; set; }
	public bool                     IsFavorite { get; set; }
	public DocumentDirectory        Folder     { get; set; }
	public List<FolderExportData>   Children   { get; set; }
	public FolderExportData         Parent     { get; set; }

	public void AddChild(FolderExportData child)
	{
		if (child == null)
			return;

		// CreateBy is copied when the child is linked, so a later change to the parent's CreateBy
		// does not reach children that are already attached.
		child.CreateBy = CreateBy;
		Children.Add(child);
		child.Parent = this;
	}

	public void ClearChildren()
	{
		// Recursion clears the deepest nodes first; each node also drops its Parent, which breaks
		// the back-references.
		foreach (var children in Children)
			children.ClearChildren();

		Children.Clear();
		Parent = null;
	}

	public string CreateBy { get; set; }

	/// <summary>
	/// The clone shares the Parent and Folder references but has no children of its own, and the
	/// parent's Children list does not contain the clone.
	/// </summary>
	public FolderExportData CloneLite() =>
		new FolderExportData
		{
			Id = Id,
			ParentId = ParentId,
			Title = Title,
			FolderType = FolderType,
			IsFavorite = IsFavorite,
			Folder = Folder,

			Children = [],

			Parent = Parent,
			CreateBy = CreateBy
		};

	public override string ToString() => $"{Id};{Title}";

	public static FolderExportData MapFolder(ExportFolderInfo folder)
	{
		// Returns null for null input; otherwise the node has no Folder and keeps the empty
		// Children list set by the constructor.
		return folder == null ? null : new FolderExportData
		{
			Id = folder.Id,
			CreateBy = folder.CreateBy,
			ParentId = folder.ParentId,
			Title = folder.Title,
			FolderType = folder.FolderType,
			IsFavorite = folder.IsFavorite
		};
	}
}
