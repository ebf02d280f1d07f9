namespace Storage.Server.Contracts.ProhibitingPolicies
{
	/// <summary>
	/// Input control used to show a policy parameter.
	/// </summary>
	public enum ProhibitingParamInputTypes
	{
		Unknown = 0,
		Checkbox = 1,
		Radio = 2,
		Text = 3,
		Number = 4,
		Toggle = 5
	}
}
