/*
 * Holds a fixed lookup from parameter type to its handler, with Access mapped to an AccessType
 * list handler and SourceDirectory to a DirectoryType list handler.
 */
namespace Storage.Server.Services.Impl.ProhibitingPolicies.ParamHandlers;

using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.ProhibitingPolicies;

public static class ProhibitionParamHandlers
{
  /// <summary>
  /// ToDictionary throws on a repeated ParamType, so each handler added here needs a distinct type.
  /// </summary>
  private static readonly Dictionary<ProhibitionParamTypes, IProhibitionParamHandler> Handlers = new IProhibitionParamHandler[]
  {
    new EnumListParamHandler<AccessType>(ProhibitionParamTypes.Access),
    new EnumListParamHandler<DirectoryType>(ProhibitionParamTypes.SourceDirectory)
  }.ToDictionary(handler => handler.ParamType, handler => handler);

  /// <summary>
  /// Попытка получить обработчик для параметра.
  /// </summary>
  public static bool TryGet(ProhibitionParamTypes paramType, out IProhibitionParamHandler? handler)
  {
    // Types without a handler give false and a null handler.
    return Handlers.TryGetValue(paramType, out handler);
  }
}
