using Dapper;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Impl.Core;

public sealed partial class ApplicationRepository
{
	/// <summary>
	/// Inserts the application when its Id is 0 (the new Id is set on it), otherwise updates the
	/// row with that Id; returns the application passed in.
	/// </summary>
	public Application Upsert(Application application)
	{
		ArgumentNullException.ThrowIfNull(application);

		using var c = GetConnection();

		if (application.Id == 0)
		{
			const string insert = @"INSERT INTO [dbo].[Applications] ([Key], [Name], [CustomerId]) OUTPUT INSERTED.[Id] VALUES (@Key, @Name, @CustomerId)";
			application.Id = c.QueryFirst<int>(insert, new { application.Key, application.Name, application.CustomerId }, commandType: System.Data.CommandType.Text);
		}
		else
		{
			const string update = @"UPDATE [dbo].[Applications] SET [Key] = @Key, [Name] = @Name, [CustomerId] = @CustomerId WHERE [Id] = @Id";
			c.Execute(update, new { application.Id, application.Key, application.Name, application.CustomerId }, commandType: System.Data.CommandType.Text);
		}

		return application;
	}

	/// <summary>
	/// Every application; each is also put in the key cache unless its key is there already.
	/// </summary>
	public List<Application> GetAll()
	{
		const string query = @"SELECT [Id], [Key], [Name], [CustomerId] FROM [dbo].[Applications]";

		using var c = GetConnection();

		var result = c.Query<Application>(query, commandType: System.Data.CommandType.Text).ToList();
		foreach (var application in result)
		{
			_dictionary.TryAdd(application.Key, application);
		}

		return result;
	}
}
