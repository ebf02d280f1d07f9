/*
 * Extension methods that read AccessType flag values as access rights. HasRights decides whether a
 * granted value meets a requested level in a fixed order. It checks exact-match levels first, then
 * a download check, then, for values outside a fixed integer range, strips lock flags via
 * MapAccessRightType. Last, it consults a table of which rights imply which. MapAccessRightType
 * separates lock flags into a caller-owned list, and GetRightsCondition returns the operator text
 * for each kind.
 */
using System.Linq;
using System.Collections.Generic;
using System;

namespace Storage.Server.Contracts
{
  public static class AccessExt
  {
    /// <summary>
    /// Removes Lock, LockPrint, LockDownload and LockCopy from the value and appends each one found
    /// to modelAccessTypes. It then appends the remainder unless the list already holds it, and
    /// returns the remainder. The caller's list is mutated, lock flags are appended without a
    /// duplicate check, and a null list throws ArgumentNullException.
    /// </summary>
    public static AccessType MapAccessRightType(this AccessType accessType, List<AccessType> modelAccessTypes)
    {
      ArgumentNullException.ThrowIfNull(modelAccessTypes);
      // Lock flags are only looked for when the value compares at or above Lock; smaller values go
      // straight to the remainder step unchanged.
      if (accessType >= AccessType.Lock)
      {
        if (accessType.HasFlag(AccessType.Lock))
        {
          accessType &= ~AccessType.Lock;
          modelAccessTypes.Add(AccessType.Lock);
        }

        if (accessType.HasFlag(AccessType.LockPrint))
        {
          accessType &= ~AccessType.LockPrint;
          modelAccessTypes.Add(AccessType.LockPrint);
        }
        if (accessType.HasFlag(AccessType.LockDownload))
        {
          accessType &= ~AccessType.LockDownload;
          modelAccessTypes.Add(AccessType.LockDownload);
        }
        if (accessType.HasFlag(AccessType.LockCopy))
        {
          accessType &= ~AccessType.LockCopy;
          modelAccessTypes.Add(AccessType.LockCopy);

        }
      }

      if (!modelAccessTypes.Contains(accessType))
      {
        modelAccessTypes.Add(accessType);
      }

      return accessType;
    }

    public static bool HasRights(this AccessType accessType, AccessType accessLevel)
    {
      // Deny and Lock levels are met by any value other than themselves, and OnlyUpload only by
      // OnlyUpload; none of these reach the later checks.
      switch (accessLevel)
      {
        case AccessType.Deny:
        case AccessType.Lock:
          return accessType != accessLevel;
        case AccessType.OnlyUpload:
          return accessLevel == accessType;
      }

      if (accessLevel == AccessType.CanDownload)
      {
        // Any lock or Deny flag rules out downloading, and this is tested before the rights below.
        if (((accessType.HasFlag(AccessType.LockCopy)) || (accessType.HasFlag(AccessType.LockDownload)) || (accessType.HasFlag(AccessType.Lock)) || (accessType.HasFlag(AccessType.Deny))))
        {
          return false;
        }

        // If neither group matches, a CanDownload level falls through to the general checks that
        // follow.
        if (((accessType.HasFlag(AccessType.Comment)) || (accessType.HasFlag(AccessType.FreeBusy)) || (accessType.HasFlag(AccessType.Read) || (accessType.HasFlag(AccessType.Review)) || (accessType.HasFlag(AccessType.Delete)) || (accessType.HasFlag(AccessType.Write)) || (accessType.HasFlag(AccessType.FullInternal) || (accessType.HasFlag(AccessType.Full))))))
        {
          return true;
        }
      }

      if (accessType == accessLevel)
      {
        return true;
      }

      var value = (int)accessType;
      // Only values outside this integer range are split. A Lock or Deny part then refuses the
      // request; otherwise the remaining rights, without lock flags, are used from here on.
      if (value > 512 || value < -1024)
      {
        List<AccessType> modelAccessTypes = [];
        accessType = MapAccessRightType(accessType, modelAccessTypes);
        if (modelAccessTypes.Any(x => x is AccessType.Lock or AccessType.Deny))
        {
          return false;
        }
      }

      // FreeBusy and CanDownload hold negative values, so their bits must not be read as higher rights.
      if ((accessType is AccessType.FreeBusy or AccessType.CanDownload)
          && (accessLevel is AccessType.Write or AccessType.Delete or AccessType.FullInternal or AccessType.Full))
      {
        return false;
      }

      // Each case lists the granted flags that imply the level; a case whose guard fails leaves
      // the switch and ends at the final equality.
      switch (accessLevel)
      {
        case AccessType.FreeBusy
            when (accessType.HasFlag(AccessType.Comment) || (accessType.HasFlag(AccessType.FreeBusy)) || (accessType.HasFlag(AccessType.Read)) || (accessType.HasFlag(AccessType.Review)) || (accessType.HasFlag(AccessType.Delete))
                      || (accessType.HasFlag(AccessType.Write)) || (accessType.HasFlag(AccessType.FullInternal)) || (accessType.HasFlag(AccessType.Full))):
          return true;
        // Read shares Comment's guard, which does not test the Read flag itself; an exact Read is
        // matched by the equality checks instead.
        case AccessType.Read
            when (accessType.HasFlag(AccessType.Comment) || (accessType.HasFlag(AccessType.Review)) || (accessType.HasFlag(AccessType.Delete)) || (accessType.HasFlag(AccessType.Write)) || (accessType.HasFlag(AccessType.FullInternal))
                  || (accessType.HasFlag(AccessType.Full))):
        case AccessType.Comment
            when (accessType.HasFlag(AccessType.Comment) || (accessType.HasFlag(AccessType.Review)) || (accessType.HasFlag(AccessType.Delete)) || (accessType.HasFlag(AccessType.Write)) || (accessType.HasFlag(AccessType.FullInternal))
                  || (accessType.HasFlag(AccessType.Full))):
          return true;
        case AccessType.Review when ((accessType.HasFlag(AccessType.Review)) || (accessType.HasFlag(AccessType.Delete)) || (accessType.HasFlag(AccessType.Write)) || (accessType.HasFlag(AccessType.FullInternal))
                                     || (accessType.HasFlag(AccessType.Full))):
          return true;
        case AccessType.Delete when (accessType.HasFlag(AccessType.Delete) || (accessType.HasFlag(AccessType.Write)) || (accessType.HasFlag(AccessType.FullInternal))
                                     || (accessType.HasFlag(AccessType.Full))):
          return true;
        // Write and Delete each satisfy the other, while Review, Read, Comment and FreeBusy are
        // met by either.
        case AccessType.Write
            when (accessType.HasFlag(AccessType.Write) || (accessType.HasFlag(AccessType.Delete)) || (accessType.HasFlag(AccessType.FullInternal))
                  || (accessType.HasFlag(AccessType.Full))):
          return true;
        case AccessType.FullInternal when ((accessType.HasFlag(AccessType.FullInternal)) || (accessType.HasFlag(AccessType.Full))):
        case AccessType.Full when ((accessType.HasFlag(AccessType.Full))):
          return true;
      }

      // Compares the possibly stripped value, so a combined value reduced to exactly the level
      // still passes.
      return accessType == accessLevel;
    }

    /// <summary>
    /// Deny, OnlyUpload and the four lock kinds get "=", every other kind gets "&gt;=".
    /// </summary>
    public static string GetRightsCondition(this AccessType accessType)
    {
      switch (accessType)
      {
        case AccessType.Deny:
        case AccessType.OnlyUpload:
        case AccessType.Lock:
        case AccessType.LockDownload:
        case AccessType.LockCopy:
        case AccessType.LockPrint:
          return "=";
        default:
          return ">=";
      }
    }
  }
}
