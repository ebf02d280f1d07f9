using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Models;

namespace Storage.Server.Dal.ProhibitingPolicies.Services;

/// <summary>
/// Сервис запретов и политик
/// </summary>
public interface IProhibitingPoliciesService
{
	/// <summary>
	/// Добавить политику
	/// </summary>
	ProhibitingPolicy AddPolicy(ProhibitingPolicy policy);

	/// <summary>
	/// Обновить политику
	/// </summary>
	ProhibitingPolicy UpdatePolicy(ProhibitingPolicy policy);

	/// <summary>
	/// Обновить политику
	/// </summary>
	ProhibitingPolicy UpdatePolicy(ProhibitingPolicy policy,
		ICollection<ProhibitingPolicyMember> members);

	/// <summary>
	/// Получить список политик
	/// </summary>
	ICollection<ProhibitingPolicy> GetPolicies(long customerId = 0, long module = 0, long action = 0);

	/// <summary>
	/// Получить политику
	/// </summary>
	ProhibitingPolicy GetPolicyById(long id);

	/// <summary>
	/// Получить список политик
	/// </summary>
	ICollection<ProhibitingPolicy> GetPoliciesByCustomerId(long customerId);

	/// <summary>
	/// Получить список политик с участниками
	/// </summary>
	ICollection<ProhibitingPolicyWithMembers> GetPoliciesByCustomerIdWithMembers(long customerId);

	/// <summary>
	/// Удалить политику
	/// </summary>
	void DeletePolicy(long id);

	/// <summary>
	/// Получить список участинков политики
	/// </summary>
	ICollection<ProhibitingPolicyMember> GetMembers(long policyId);

	/// <summary>
	/// Добавить участников политики
	/// </summary>
	void AddMembers(IEnumerable<ProhibitingPolicyMember> members);

	/// <summary>
	/// Удалить участников политики
	/// </summary>
	void DeleteMembers(long policyId);

	/// <summary>
	/// Удалить участников политики по указанным идентификаторам сущностей
	/// </summary>
	void DeleteMembers(long policyId, IEnumerable<long> entityIds, EntityTypes entityType);

	/// <summary>
	/// Получить список запретов политик
	/// </summary>
	ICollection<ProhibitingPolicyRule> GetProhibitionsByPolicy(long policyId);

	/// <summary>
	/// Добавить запреты политики
	/// </summary>
	void AddProhibitions(IEnumerable<ProhibitingPolicyRule> prohibitations);

	/// <summary>
	/// Удалить все запреты политики
	/// </summary>
	void DeleteAllPolicyProhibitions(long policyId);

	/// <summary>
	/// Удалить запрет политики
	/// </summary>
	void DeleteProhibition(ProhibitingPolicyRule prohibition);
}
