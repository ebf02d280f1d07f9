/*
 * Flag set of URL forms; StandardAndShort is 3, both bits set.
 */
using System;

namespace Storage.Server.Contracts.Entities
{
    [Flags]
    public enum LinkUrlType
    {
        Standard = 1 << 0,      //Положительное число
        Short = 1 << 1,         //Отрицательное число
        StandardAndShort = 3
    }
}
