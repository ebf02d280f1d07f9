/*
 * Adds encryption to a folder-based persistent storage, in which files are addressed by directory
 * id, file id and an optional storage name. Saves encrypt the request stream and attach metadata
 * to the request. Syncs encrypt the stream and then store the metadata in the file record. Reads
 * look up the file record by file id and decrypt only when its metadata marks the content as
 * encrypted. Move, copy, existence checks and deletes are forwarded unchanged, and a migration
 * read decrypts with metadata supplied by the caller.
 */
using Storage.Server.Dal.Files;
using Storage.Server.Services.Encryption;
using Storage.Server.Services.FileStorages;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.FileStorages
{
	/// <summary>
	/// Обёртка шифрования над папочным хранилищем.
	/// При сохранении шифрует поток и записывает метаданные шифрования в запрос,
	/// при чтении расшифровывает данные по метаданным из записи файла.
	/// </summary>
	public sealed class EncryptFolderStorageService : IPersistFolderStorageService, ICommonPersistStorageService
	{
		/// <summary>
		/// The storage that actually holds the bytes; every operation ends in a call to it.
		/// </summary>
		private readonly IPersistFolderStorageService	_inner;
		private readonly IStreamEncryptionService		_streamEncryptionService;
		private readonly IStorageEncryptionPolicy		_encryptionPolicy;
		private readonly IFileRepository				_fileRepository;

		public EncryptFolderStorageService(IPersistFolderStorageService inner, IStreamEncryptionService streamEncryptionService, IStorageEncryptionPolicy encryptionPolicy, IFileRepository fileRepository)
		{
			_inner						= inner;
			_streamEncryptionService	= streamEncryptionService;
			_encryptionPolicy			= encryptionPolicy;
			_fileRepository				= fileRepository;
		}

		/// <summary>
		/// Always true for this wrapper; the per-file decision comes from the metadata in the file
		/// record.
		/// </summary>
		public bool IsEncryptionEnabled => true;
		/// <summary>
		/// Null when the inner storage does not implement ICommonPersistStorageService.
		/// </summary>
		public long? StorageId => (_inner as ICommonPersistStorageService)?.StorageId;

		#region SyncFileAsync

		public async Task SyncFileAsync(Storage.Server.Contracts.UserTasks.UserTask task, FolderOriginalData folderOriginalData, Stream fileStream)
		{
			if (folderOriginalData == null) throw new ArgumentNullException(nameof(folderOriginalData));
			if (fileStream == null) throw new ArgumentNullException(nameof(fileStream));

			var encryptOptions = _encryptionPolicy.CreateEncryptOptions(folderOriginalData.StorageId);

			// The metadata from encryption goes into the file record once the content is synced, as
			// reads take it from there; the caller's stream is disposed only if Encrypt returned a
			// different stream object.
			Stream	innerStream = _streamEncryptionService.Encrypt(fileStream, encryptOptions, out var metadata, CancellationToken.None);
			try
				{ await _inner.SyncFileAsync(task, folderOriginalData, innerStream).ConfigureAwait(false); }
			finally
				{ if (!ReferenceEquals(innerStream, fileStream)) await innerStream.DisposeAsync().ConfigureAwait(false); }

			// FileId is passed straight to the repository; if no record exists, the metadata from
			// this sync is dropped and later reads treat the file as plain.
			var file = _fileRepository.Get(folderOriginalData.FileId);
			if (file != null)
			{
				file.Json			= _encryptionPolicy.UpdateFileEncryptionMetadata(file.Json, metadata);
				file.IsEncrypted	= metadata.IsEncrypted;
				_fileRepository.Update(file);
			}
		}

		#endregion

		#region GetFullFileName

		/// <summary>
		/// Forwarded as is; the file name is not affected by encryption.
		/// </summary>
		public string GetFullFileName(long directoryId, long fileId, string storageName = null)
		{
			return _inner.GetFullFileName(directoryId, fileId, storageName);
		}

		#endregion


		#region Moving

		/// <summary>
		/// The stored bytes are moved as they are, without decrypting or re-encrypting, and the
		/// file record is not touched here.
		/// </summary>
		public string Move(PersistFolderStorageRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			return _inner.Move(request);
		}

		#endregion

		#region Copying

		/// <summary>
		/// Like Move, this copies the stored bytes as they are; it does not write any metadata for
		/// the copy.
		/// </summary>
		public string Copy(PersistFolderStorageRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			return _inner.Copy(request);
		}

		#endregion

		#region Inserting

		public string Save(PersistFolderStorageRequest request)
		{
			// Runs before the inner save so that the inner storage writes the encrypted stream and
			// sees the metadata on the request.
			PrepareEncryption(request, CancellationToken.None);

			return _inner.Save(request);
		}
		#endregion

		#region Selecting

		public byte[] Get(long directoryId, long fileId, string storageName = null)
		{
			// Metadata is resolved by fileId only; directoryId and storageName play no part in the
			// lookup.
			var metadata = ResolveMetadata(fileId);
			if (metadata == null || !metadata.IsEncrypted)
				return _inner.Get(directoryId, fileId, storageName);

			using (var encryptedStream = _inner.GetStream(directoryId, fileId, storageName))
			using (var decryptedStream = _streamEncryptionService.Decrypt(encryptedStream, metadata, CancellationToken.None))
			using (var output = new MemoryStream())
			{
				decryptedStream.CopyTo(output);
				return output.ToArray();
			}
		}

		public string GetId(long internalId)
		{
			return _inner.GetId(internalId);
		}

		public Stream GetStream(long directoryId, long fileId, string storageName = null)
		{
			var metadata = ResolveMetadata(fileId);
			if (metadata == null || !metadata.IsEncrypted)
				return _inner.GetStream(directoryId, fileId, storageName);

			var stream = _inner.GetStream(directoryId, fileId, storageName);
			return _streamEncryptionService.Decrypt(stream, metadata, CancellationToken.None);
		}

		/// <summary>
		/// Uses the caller's metadata instead of the file record, so it decrypts even when that
		/// metadata has IsEncrypted false. It returns null when the inner storage returns no
		/// stream.
		/// </summary>
		public Stream GetMigrationStream(long directoryId, long fileId, EncryptionMetadata metadata, string storageName = null)
		{
			if (metadata == null) throw new ArgumentNullException(nameof(metadata));

			var stream = _inner.GetStream(directoryId, fileId, storageName);
			return stream == null ? null : _streamEncryptionService.Decrypt(stream, metadata, CancellationToken.None);
		}

		public async Task<Stream> GetStreamAsync(long directoryId, long fileId, CancellationToken cancellationToken, string storageName = null)
		{
			var metadata = ResolveMetadata(fileId);
			// A missing record or unencrypted metadata returns the inner stream unchanged.
			if (metadata == null || !metadata.IsEncrypted)
				return await _inner.GetStreamAsync(directoryId, fileId, cancellationToken, storageName).ConfigureAwait(false);

			var stream = await _inner.GetStreamAsync(directoryId, fileId, cancellationToken, storageName).ConfigureAwait(false);
			// The decrypting stream wraps the inner one and belongs to the caller.
			return _streamEncryptionService.Decrypt(stream, metadata, cancellationToken);
		}

		public bool IsExists(long directoryId, long fileId, string storageName = null)
		{
			return _inner.IsExists(directoryId, fileId, storageName);
		}

		#endregion

		#region Deleting

		/// <summary>
		/// Only the stored content is deleted through the inner storage; the file record and its
		/// metadata are not changed here.
		/// </summary>
		public bool Delete(long directoryId, long fileId, string storageName = null)
		{
			return _inner.Delete(directoryId, fileId, storageName);
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Mutates the request: Stream is replaced by the encrypted stream and EncryptionMetadata
		/// is attached with the request's StorageId. Callers pass CancellationToken.None.
		/// </summary>
		private void PrepareEncryption(PersistFolderStorageRequest request, CancellationToken cancellationToken)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (request.Stream == null) throw new ArgumentNullException("request.Stream");

			var encryptOptions	= _encryptionPolicy.CreateEncryptOptions(request.StorageId);
			var encryptedStream	= _streamEncryptionService.Encrypt(request.Stream, encryptOptions, out var metadata, cancellationToken);
			metadata.StorageId	= request.StorageId;

			request.Stream				= encryptedStream;
			request.EncryptionMetadata	= metadata;
		}

		/// <summary>
		/// Reads metadata from the file record's JSON and stamps it with the record's StorageId. It
		/// returns null both when there is no record and when the policy finds no metadata.
		/// </summary>
		private EncryptionMetadata ResolveMetadata(long fileId)
		{
			var file = _fileRepository.Get(fileId);
			if (file == null)
				return null;

			var metadata = _encryptionPolicy.GetFileEncryptionMetadata(file.StorageId, file.Json);
			if (metadata != null)
				metadata.StorageId = file.StorageId;

			return metadata;
		}

		#endregion
	}
}
