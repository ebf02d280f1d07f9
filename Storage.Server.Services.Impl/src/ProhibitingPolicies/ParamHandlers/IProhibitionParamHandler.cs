namespace Storage.Server.Services.Impl.ProhibitingPolicies.ParamHandlers;

using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;

/// <summary>
/// Checks one policy parameter against the parameter the module allows and brings it into the
/// allowed form; throws <see cref="System.ArgumentException"/> when the value is not acceptable.
/// </summary>
public interface IProhibitionParamHandler
{
  /// <summary>
  /// Тип параметра, который обрабатывает обработчик.
  /// </summary>
  ProhibitionParamTypes ParamType { get; }

  /// <summary>
  /// Нормализация значения параметра по разрешённому шаблону.
  /// </summary>
  void Normalize(ModuleActionEntityParam param, ModuleActionEntityParam allowedParam);
}
