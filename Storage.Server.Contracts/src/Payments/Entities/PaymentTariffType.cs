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
		Custome = Custom,
		/// <summary>Starting tariff given to a customer for a month on a first visit (TariffController); the next power of two</summary>
		Start = 64,
		/// <summary>Tariff that carries no desktop licences (LicensesController refuses activation on it); apart from every other code</summary>
		None = -2
	}
}
