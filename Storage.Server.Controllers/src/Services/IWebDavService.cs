/*
 * Declares the WebDAV operations for a signed-in User, shaped for controllers: most return an
 * action result, listing returns an XML document and lookup returns a found item. The methods that
 * create, list, write or place items also take a base path.
 */
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Contracts.Models;
using System.IO;
using System.Xml.Linq;

namespace Storage.Server.Controllers.Services;

public interface IWebDavService
{
	WebDavFoundItem GetLastElement(string path, User user);

	IActionResult MkCol(string path, User user, string basePath);

	IActionResult Delete(string path, User user);

	XDocument GetWebDavItem(string path, User user, string basePath, int depth);

	IActionResult GetFileData(string path, User user);

	IActionResult WriteFileData(string path, User user, string basePath, Stream stream);

	IActionResult Copy(
		string pathFrom,
		string pathTo,
		bool overwrite,
		User user,
		string basePath,
		ApiContext context = null);

	IActionResult Rename(string pathFrom, string pathTo, User user, string basePath);

	IActionResult Move(string pathFrom, string pathTo, bool overwrite, User user, string basePath);
}
