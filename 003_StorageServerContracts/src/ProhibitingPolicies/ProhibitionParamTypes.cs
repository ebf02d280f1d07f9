namespace Storage.Server.Contracts.ProhibitingPolicies
{
	/// <summary>
	/// Starts at 1, so default(ProhibitionParamTypes) is not a named value.
	/// </summary>
	public enum ProhibitionParamTypes
	{
		AccessType = 1,
		DirectoryType = 2
	}
}
