/*
 * Flags for items left out of a result; Subtasks is bit one.
 */
using System;

namespace Storage.Server.Contracts.Projects
{
    [Flags]
    public enum ItemsExcludeFilter
    {
        None = 0,
        Subtasks = 1
    }
}
