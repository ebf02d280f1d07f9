namespace Storage.Server.Contracts.ProhibitingPolicies
{
	/// <summary>
	/// Starts at 1, so default(ProhibitionParamTypes) is not a named value.
	/// </summary>
	public enum ProhibitionParamTypes
	{
		AccessType = 1,
		DirectoryType = 2,

		/// <summary>The access-type list parameter as 004 ProhibitionParamHandlers names it: the same as AccessType.</summary>
		Access = AccessType,
		/// <summary>The access-type list parameter as 004 ProhibitingPoliciesService names it: the same as AccessType.</summary>
		Types = AccessType,
		/// <summary>The folder-type list parameter as 004 ProhibitionParamHandlers and the disk checker name it: the same as DirectoryType.</summary>
		SourceDirectory = DirectoryType,
		/// <summary>The folder-type list parameter as 004 ProhibitingPoliciesService names it: the same as DirectoryType.</summary>
		FileType = DirectoryType
	}
}
