/*
 * Enumerations naming how flexible-table query conditions combine or compare values.
 */
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Services.FlexibleTables.Entities;

public enum FlexibleConditionType
{
		And,
		Or,
		In,
		Like
}

public enum FlexibleCompareType
{
    In,
    Like
}
