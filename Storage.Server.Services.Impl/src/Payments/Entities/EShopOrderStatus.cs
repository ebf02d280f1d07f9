namespace Storage.Server.Services.Impl.Payments.Entities;

/// <summary>
/// Values are explicit and not ordered by lifecycle: Created is 9, after Completed at 4.
/// </summary>
public enum EShopOrderStatus
{
    Unknown = 0,

    /// <summary> Ожидает производства платежа </summary>
    AwaitingForPayment = 1,

    /// <summary> В процессе исполнения </summary>
    InProgress = 2,

    /// <summary> Исполнен частично (например, не все позиции заказа имеются в наличии) </summary>
    PartlyCompleted = 3,

    /// <summary> Исполнен целиком </summary>
    Completed = 4,

    /// <summary> Ошибка </summary>
    Error = 5,

    /// <summary> Исполнен частично, но есть ошибка </summary>
    PartlyCompletedAndHasError = 6,

    /// <summary> Отменен </summary>
    Cancelled = 7,

    /// <summary> Ожидает подтверждения </summary>
    AwaitingForApproval = 8,

    /// <summary> Создан </summary>
    Created = 9,

    /// <summary> Размещен у вендора </summary>
    PlacedWithTheVendor = 10,

    /// <summary> Частично размещен у вендора </summary>
    PartlyPlacedWithTheVendor = 11,

    /// <summary> Истек срок действия </summary>
    Expired = 12

}
