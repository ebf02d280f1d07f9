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
		DesktopBtb = 16, // < ServicesProvider 
		/// <summary>Custom tariff priced per unit (PaymentService of another version); the next power of two</summary>
		Custom = 32,
		/// <summary>Misspelt name of Custom used by PaymentService</summary>
		Custome = Custom
	}
}
