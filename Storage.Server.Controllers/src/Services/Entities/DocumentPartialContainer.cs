/*
 * Tracks one partially written file: its path, a date, the open FileStream, a completion flag and
 * a per-instance lock object.
 */
using System;
using System.IO;

namespace Storage.Server.Controllers.Services.Entities
{
	public sealed class DocumentPartialContainer
	{
		public string Path { get; set; }
		public DateTime Date { get; set; }
		public FileStream Stream { get; set; }
		public bool Completed { get; set; }
		public object Sync { get; } = new();
	}
}
