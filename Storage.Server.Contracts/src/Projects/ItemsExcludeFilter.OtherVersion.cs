/*
 * Flags for items to leave out; None is 0 and Subtasks is bit 1.
 */
using System;

namespace Storage.Server.Contracts.Projects
{
    [Flags]
    public enum ItemsExcludeFilter
    {
        None =     0x00,
        Subtasks = 0x01
    }
}
