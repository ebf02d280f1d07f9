namespace Storage.Server.Contracts.Payments.Entities
{
	public enum PaymentRequestType
	{
		/// <summary>
		/// The payment page can be embedded in an iframe or a page.
		/// </summary>
		Embedded = 0, // Создать платеж со страницей, на которую можно вебе в iframe окне или странице
		Redirect = 1, // Создать платеж со ссылкой для перенаправления на платежную страцию
		External = 2, // Создать платеж с ссылкой для потправки пользователю для открытия новой вкладке или показа кода маркировки 
		/// <summary>
		/// Value 4 skips 3; no payment is created, only a deal without payment.
		/// </summary>
		WithoutPay = 4 // Платежа не будет создана сделка без оплаты
	}
}
