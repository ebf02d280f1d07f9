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
		Toggle = 5,
		/// <summary>A list of check boxes, as 004 ProhibitingPoliciesService names the input of a list parameter: the same as Checkbox.</summary>
		Checklist = Checkbox
	}
}
