/*
 * Declares the storage-level WebDAV operations, each acting on a path for a user given as
 * IUserInfo. Results come back as found items, write results, a status code, a flag or response
 * items, and only file reads return an action result.
 */
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Services.Entities;
using System.IO;
using System.Net;

namespace Storage.Server.Controllers.Services;

public interface IWebDavRepository
{
	WebDavFoundItem Rename(string pathFrom, string pathTo, IUserInfo user);

	bool Copy(string pathFrom, string pathTo, bool overwrite, IUserInfo user);

	WebDavWriteResult WriteFileData(string path, IUserInfo user, Stream stream);

	HttpStatusCode Move(string pathFrom, string pathTo, bool overwrite, IUserInfo user);

	void Delete(string path, IUserInfo user);

	WebDavFoundItem GetLastElement(string path, IUserInfo user);

	WebDavResponseItem MkCol(string path, IUserInfo user);

	WebDavResponseItem GetWebDavItem(string path, IUserInfo user, int depth);

	IActionResult GetFileData(string path, IUserInfo user);
}
