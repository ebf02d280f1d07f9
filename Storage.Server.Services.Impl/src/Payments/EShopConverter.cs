/*
 * Declares three e-shop enums: order status, payment state and user type. Every member has an
 * explicit number, so any value stored or compared as an integer depends on those numbers and not
 * on member order. Zero is Unknown for status and payment state, and Physical for user type.
 */
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Exceptions;
using Storage.Server.Contracts.Payments;

namespace Storage.Server.Services.Impl.Payments
{
    public enum EShopOrderStatus
    {
        Unknown = 0,

        AwaitingForPayment = 1,

        InProgress = 2,

        PartlyCompleted = 3,

        Completed = 4,

        Error = 5,

        PartlyCompletedAndHasError = 6,

        Cancelled = 7,

        AwaitingForApproval = 8,

        Created = 9,

        PlacedWithTheVendor = 10,

        PartlyPlacedWithTheVendor = 11,

        Expired = 12
    }

    public enum EShopPaymentState
    {
        Unknown = 0,

        IsNotPaid = 1,

        IsPaid = 2,

        Canceled = 3,

        PartlyPaid = 4
    }

    public enum EShopUserType
    { 
        Physical = 0,

        Juridical = 1
    }
}
