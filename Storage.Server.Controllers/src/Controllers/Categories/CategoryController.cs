using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Services.Categories;

namespace Storage.Server.Controllers.Controllers.Categories;

/// <summary>
/// Работа с категориями
/// </summary>
[ApiController]
[Route ("api/v1/[controller]")]
public sealed class CategoryController : BaseController2
{
	private readonly ICategoryService _categoryService;
	private readonly ICategoryLinkService _categoryLinkService;

	/// <inheritdoc />
	public CategoryController (ICategoryService categoryService, ICategoryLinkService categoryLinkService)
	{
		_categoryService = categoryService;
		_categoryLinkService = categoryLinkService;
	}

	/// <summary>
	/// Создание/редактирование категории
	/// </summary>
	/// <param name="item">Категория</param>
	[HttpPost]
	[Route ("")]
	public IActionResult Create ([FromBody] Category item)
	{
		// Create also edits: Save receives the whole item, so an existing id in the body updates
		// that category.
		ArgumentNullException.ThrowIfNull (item);
		var dbItem = _categoryService.Save (item, CurrentUser);
		return Ok (dbItem);
	}

	/// <summary>
	/// Получение категории
	/// </summary>
	/// <param name="id">Id категории</param>
	[HttpGet]
	[Route ("")]
	public IActionResult Get (long id)
	{
		var category = _categoryService.Get (id, CurrentUser);
		return Ok (category);
	}

	/// <summary>
	/// Получение категорий по сущности
	/// </summary>
	[HttpGet]
	[Route ("ByEntity")]
	public IActionResult GetByEntity ([FromQuery] CategoryEntityRequest request)
	{
		// Query binding usually yields an instance even with no parameters, so in that case this
		// branch is not hit and ids of 0 reach the service.
		if (request == null)
		{
			return BadRequest ("Empty request");
		}

		var items = _categoryService.GetByEntity (request.EntityId, request.EntityType, CurrentUser, request.Size, request.Offset);
		return Ok (items);
	}

	/// <summary>
	/// Общий список
	/// </summary>
	[HttpGet]
	[Route ("AllAvailable")]
	public IActionResult GetAllAvailable ()
	{
		var items = _categoryService.GetAvailable (CurrentUser);
		return Ok (items);
	}

	/// <summary>
	/// Список категорий по типу
	/// </summary>
	/// <param name="type"></param>
	[HttpGet]
	[Route ("ByType")]
	public IActionResult GetByType (CategoryType type = CategoryType.File)
	{
		var items = _categoryService.GetByType (type, CurrentUser);
		return Ok (items);
	}

	/// <summary>
	/// Привязка категории к документу
	/// </summary>
	/// <param name="request"></param>
	[HttpPost]
	[Route ("Assign")]
	public IActionResult AssignCategory ([FromBody] CategoryEntityRequest request)
	{
		if (request == null)
		{
			return BadRequest ("Empty request");
		}

		// An unset CategoryId or EntityId binds to 0 and is passed on as is; no range check
		// happens here.
		_categoryLinkService.AssignCategory (request.CategoryId, request.EntityId, request.EntityType, CurrentUser);
		return Ok ();
	}

	/// <summary>
	/// Отвязка категории от документа
	/// </summary>
	/// <param name="request"></param>
	[HttpDelete]
	[Route ("Unassign")]
	public IActionResult UnassignCategory ([FromBody] CategoryEntityRequest request)
	{
		if (request == null)
		{
			return BadRequest ("Empty request");
		}

		// DELETE with a JSON body: clients and proxies that drop bodies on DELETE will send an
		// empty request and get 400.
		_categoryLinkService.RemoveLink (request.CategoryId, request.EntityId, request.EntityType, CurrentUser);
		return Ok ();
	}

	/// <summary>
	/// Удаление категорий
	/// </summary>
	/// <param name="ids">Id категорий</param>
	[HttpDelete]
	[Route ("")]
	public IActionResult Delete ([FromBody] List<long> ids)
	{
		// Null or empty ids are passed straight to the service; no guard here.
		_categoryService.Remove (ids, CurrentUser);
		return Ok ();
	}

	/// <summary>
	/// Права на категорию
	/// </summary>
	/// <param name="id">Id категории</param>
	[HttpGet]
	[Route ("{id:long}/Rights")]
	public IActionResult GetRights (long id)
	{
		return Ok (_categoryService.GetRights (id, CurrentUser));
	}

	/// <summary>
	/// Сохранение прав на категорию
	/// </summary>
	/// <param name="id">Id категории</param>
	/// <param name="request">Запрос</param>
	[HttpPut]
	[Route ("{id:long}/Rights")]
	public IActionResult SaveRights (long id, [FromBody] SaveCategoryRightsRequest request)
	{
		return Ok (_categoryService.SaveRights (id, request, CurrentUser));
	}
}

/// <summary>
/// Shared by query-bound reads and body-bound assign/unassign, so CategoryId is unused by ByEntity
/// and Size/Offset by assign/unassign.
/// </summary>
public class CategoryEntityRequest
{
	public long CategoryId { get; set; }
	public long EntityId { get; set; }
	public EntityTypes EntityType { get; set; }

	/// <summary>
	/// Page size defaults to 100 when the client omits it; Offset defaults to 0, the first page.
	/// </summary>
	public int Size { get; set; } = 100;
	public int Offset { get; set; }
}
