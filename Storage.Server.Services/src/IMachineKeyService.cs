namespace Storage.Server.Services;

/// <summary>
/// Служит для генерации hash токена, который передается в audit с parse
/// При изменении настроек parse менять и здесь
/// </summary>
public interface IMachineKeyService
{
    /// <summary>
    /// Генерирует hash токена. При изменении настроек parse менять и здесь
    /// </summary>
    /// <returns></returns>
    string GetMachineKey();
}
