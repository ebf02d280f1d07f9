namespace Storage.Server.Contracts.Payments.Repositories.Entities
{
	public enum EmailScheduleType
	{
		/// <summary>
		/// Sent at once when the license expires.
		/// </summary>
		ExpireLicenseZero = 0, //  - присылать уведомление о том, что лицензия истекла (присылать сразу при окончании лицензии)
		ExpireLicenseBeforeOneDay = 1, // - присылать уведомление о том, что лицензия истекает (за один день до окончания лицензии)
		/// <summary>
		/// Value order is not day order: 0 at expiry, 1 one day before, 2 seven days before, 3
		/// fourteen days before, 4 seven days after.
		/// </summary>
		ExpireLicenseBeforeSevenDay = 2, // - присылать уведомление о том, что лицензия истекает (за неделю до окончания лицензии)
		ExpireLicenseBefore14Day = 3, // - присылать уведомление о том, что лицензия истекает (за 14 дней до окончания лицензии)
		ExpireLicenseAfter7Days = 4, //  - присылать уведомление что срок лицензии истек и у пользователя еще есть некоторое время, чтобы ее выкупить (спустя 7 дней после окончания лицензии)
		/// <summary>
		/// Reports the result of applying a license.
		/// </summary>
		ActivationLicense = 5, //  - присылать сообщение о результатах применения лицензии 
	}
}
