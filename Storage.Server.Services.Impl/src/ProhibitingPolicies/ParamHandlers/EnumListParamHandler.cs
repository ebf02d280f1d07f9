/*
 * Validates a list-of-enum prohibition parameter and trims it to the values an allowed parameter
 * permits, writing the result back into the parameter.
 */
namespace Storage.Server.Services.Impl.ProhibitingPolicies.ParamHandlers;

using System;
using System.Collections.Generic;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;

public sealed class EnumListParamHandler<TEnum>(ProhibitionParamTypes paramType) : IProhibitionParamHandler
    where TEnum : struct, Enum
{
  /// <summary>
  /// Тип параметра.
  /// </summary>
  public ProhibitionParamTypes ParamType { get; } = paramType;

  /// <summary>
  /// Нормализация значения параметра.
  /// </summary>
  public void Normalize(ModuleActionEntityParam param, ModuleActionEntityParam allowedParam)
  {
    ArgumentNullException.ThrowIfNull(param);
    ArgumentNullException.ThrowIfNull(allowedParam);

    // A null allowed list becomes empty, which strips every value below.
    var allowedValues = allowedParam.GetValue<List<TEnum>>() ?? new List<TEnum>();
    var values = param.GetValue<List<TEnum>>() ?? throw new ArgumentException($"Param {ParamType} value is empty");

    foreach (var value in values)
    {
      // Any undefined enum value throws before filtering, so no value is removed and Value is not
      // reassigned.
      if (!Enum.IsDefined(value))
      {
        throw new ArgumentException($"Params {Convert.ToInt32(value)} is unknown {typeof(TEnum).Name}");
      }
    }

    // For example, allowed [A, B] and values [B, C] leave [B]; duplicates in values are kept.
    values.RemoveAll(value => !allowedValues.Contains(value));
    param.Value = values;
  }
}
