namespace Storage.Server.Contracts.Payments.Entities
{
	public enum PaymentTariffType
	{
		Free = -1,
		CloudOffice = 0,
		/// <summary>
		/// Power-of-two values except Free; FixedPriceCloudAndDesktop is not created after price
		/// changes.
		/// </summary>
		FixedPriceCloudAndDesktop = 2, // < не создается при смене прайса он был только для годового Cloud тарифов
		CloudAndDesktop = 4, // < сроится c pricecode
		DesktopBtc = 8, // < ToSelf
		DesktopBtb = 16 // < ServicesProvider 
	}
}
