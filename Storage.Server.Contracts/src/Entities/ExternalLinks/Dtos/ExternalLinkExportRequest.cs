namespace Storage.Server.Contracts.Entities.ExternalLinks.Dtos;

/// <summary> Запрос на выгрузку данных по внешним ссылкам </summary>
public sealed class ExternalLinkExportRequest : ExternalLinkListRequest { }
