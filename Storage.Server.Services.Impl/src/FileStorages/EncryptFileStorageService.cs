/*
 * Wraps a persistent file storage so that content is encrypted on the way in and decrypted on the
 * way out, while reads, writes and deletes go to the inner storage. Saves replace the request's
 * stream with an encrypted one and attach the encryption metadata to the request. A sync encrypts
 * the incoming stream and then writes the resulting metadata into the file record in the
 * repository. Reads first resolve metadata, from the request's JSON or else from the file record
 * found by FileId or ExternalId. They decrypt only when that metadata says the content is
 * encrypted; otherwise the inner result is returned unchanged.
 */
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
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
	/// Обёртка шифрования над файловым хранилищем.
	/// При сохранении шифрует поток и записывает метаданные шифрования в запрос,
	/// при чтении расшифровывает данные по метаданным из запроса или из записи файла.
	/// </summary>
	public sealed class EncryptFileStorageService : IPersistFileStorageService, ICommonPersistStorageService
	{
		/// <summary>
		/// The storage that actually holds the bytes; this class only transforms streams and
		/// metadata around its calls.
		/// </summary>
		private readonly IPersistFileStorageService	_inner;
		private readonly IStreamEncryptionService	_streamEncryptionService;
		/// <summary>
		/// Builds encrypt options per storage id and reads or writes encryption metadata inside a
		/// file record's JSON.
		/// </summary>
		private readonly IStorageEncryptionPolicy	_encryptionPolicy;
		private readonly IFileRepository			_fileRepository;

		public EncryptFileStorageService(IPersistFileStorageService inner, IStreamEncryptionService streamEncryptionService, IStorageEncryptionPolicy encryptionPolicy, IFileRepository fileRepository)
		{
			_inner						= inner;
			_streamEncryptionService	= streamEncryptionService;
			_encryptionPolicy			= encryptionPolicy;
			_fileRepository				= fileRepository;
		}

		/// <summary>
		/// Reports true whatever the policy decides for a given storage; whether a file is really
		/// encrypted is read from its metadata.
		/// </summary>
		public bool IsEncryptionEnabled => true;
		/// <summary>
		/// Null when the inner storage does not implement ICommonPersistStorageService.
		/// </summary>
		public long? StorageId => (_inner as ICommonPersistStorageService)?.StorageId;

		#region SyncFileAsync

		public async Task SyncFileAsync(Storage.Server.Contracts.UserTasks.UserTask task, FileOriginalData originalData, Stream fileStream)
		{
			if (originalData == null) throw new ArgumentNullException(nameof(originalData));
			if (fileStream == null) throw new ArgumentNullException(nameof(fileStream));

			var encryptOptions = _encryptionPolicy.CreateEncryptOptions(originalData.StorageId);

			// The produced metadata goes into the record of the synced file (FileId), from which
			// reads without metadata of their own take it. The encrypted stream is disposed only
			// when it is a new wrapper; if Encrypt returns the caller's stream unchanged, the caller
			// keeps ownership of it.
			Stream	innerStream = _streamEncryptionService.Encrypt(fileStream, encryptOptions, out var metadata, CancellationToken.None);
			try
				{ await _inner.SyncFileAsync(task, originalData, innerStream).ConfigureAwait(false); }
			finally
				{ if (!ReferenceEquals(innerStream, fileStream)) await innerStream.DisposeAsync().ConfigureAwait(false); }

			// The record is looked up only after the inner sync finishes; if the sync throws, the
			// finally block still runs and the record is left untouched. A non-numeric FileId or a
			// missing record means the metadata is not stored anywhere.
			var file = long.TryParse(originalData.FileId, out var fileId) ? _fileRepository.Get(fileId) : null;
			if (file != null)
			{
				file.Json			= _encryptionPolicy.UpdateFileEncryptionMetadata(file.Json, metadata);
				file.IsEncrypted	= metadata.IsEncrypted;
				_fileRepository.Update(file);
			}
		}

		#endregion

		#region Selecting

		public string GetId(string internalId) => _inner.GetId(internalId);

		public byte[] Get(PersistStorageRequest request)
		{
			var metadata = ResolveMetadata(request);
			// Null or unencrypted metadata means the stored bytes are plain, so the inner Get is
			// used as is.
			if (metadata == null || !metadata.IsEncrypted)
				return _inner.Get(request);

			// The encrypted path reads through GetStream rather than Get so the decryptor can wrap
			// the stream; the whole decrypted content is buffered in memory before returning.
			using (var encryptedStream = _inner.GetStream(request))
			using (var decryptedStream = _streamEncryptionService.Decrypt(encryptedStream, metadata, CancellationToken.None))
			using (var output = new MemoryStream())
			{
				decryptedStream.CopyTo(output);
				return output.ToArray();
			}
		}

		public Stream GetStream(PersistStorageRequest request)
		{
			var metadata = ResolveMetadata(request);
			if (metadata == null || !metadata.IsEncrypted)
				return _inner.GetStream(request);

			var stream = _inner.GetStream(request);
			// The returned decrypting stream wraps the inner stream, and the caller is responsible
			// for disposing it.
			return _streamEncryptionService.Decrypt(stream, metadata, CancellationToken.None);
		}

		/// <summary>
		/// Not async, so the plaintext path hands back the inner task directly and an
		/// ArgumentNullException from ResolveMetadata reaches the caller synchronously rather than
		/// through the task.
		/// </summary>
		public Task<Stream> GetStreamAsync(PersistStorageRequest request, CancellationToken cancellationToken)
		{
			var metadata = ResolveMetadata(request);
			if (metadata == null || !metadata.IsEncrypted)
				return _inner.GetStreamAsync(request, cancellationToken);

			return GetDecryptedStreamAsync(request, metadata, cancellationToken);
		}

		public string GetFullFileName(PersistStorageRequest request) => _inner.GetFullFileName(request);

		#endregion

		#region Inserting

		public string SaveByInternalId(PersistStorageRequest request)
		{
			// Must run before the inner save, because it swaps request.Stream for the encrypted
			// stream that the inner storage then writes.
			PrepareEncryption(request, CancellationToken.None);

			return _inner.SaveByInternalId(request);
		}

		#endregion

		#region Updating

		public string Save(PersistStorageRequest request)
		{
			PrepareEncryption(request, CancellationToken.None);

			return _inner.Save(request);
		}

		#endregion

		#region Deleting

		public bool Delete(PersistStorageRequest request) => _inner.Delete(request);

		#endregion

		#region Helpers

		/// <summary>
		/// Mutates the request in place: Stream becomes the encrypted stream and EncryptionMetadata
		/// is set with the request's StorageId. The original stream is not disposed here.
		/// </summary>
		private void PrepareEncryption(PersistStorageRequest request, CancellationToken cancellationToken)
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
		/// Precedence: encrypted request metadata wins; otherwise the file record's metadata is
		/// used; otherwise the request metadata is used. For example, if the request JSON yields
		/// IsEncrypted false and the record holds encrypted metadata, the record's metadata is
		/// returned; if no record is found, the unencrypted (or null) request metadata is returned.
		/// </summary>
		private EncryptionMetadata ResolveMetadata(PersistStorageRequest request)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			var requestMetadata = _encryptionPolicy.GetFileEncryptionMetadata(request.StorageId, request.MetadataJson);
			if (requestMetadata != null && requestMetadata.IsEncrypted)
			{
				requestMetadata.StorageId = request.StorageId;
				return requestMetadata;
			}

			var file = ResolveFileEntity(request);
			if (file == null)
				return requestMetadata;

			var fileMetadata = _encryptionPolicy.GetFileEncryptionMetadata(file.StorageId, file.Json);
			if (fileMetadata != null)
				fileMetadata.StorageId = file.StorageId;

			return fileMetadata ?? requestMetadata;
		}

		/// <summary>
		/// FileId is tried before ExternalId, and both are used as the same repository key. For
		/// example, a blank FileId with ExternalId "42" looks up record 42, while non-numeric
		/// values give null.
		/// </summary>
		private FileEntity ResolveFileEntity(PersistStorageRequest request)
		{
			if (!string.IsNullOrWhiteSpace(request.FileId) && long.TryParse(request.FileId, out var fileId))
				return _fileRepository.Get(fileId);

			if (!string.IsNullOrWhiteSpace(request.ExternalId) && long.TryParse(request.ExternalId, out var externalId))
				return _fileRepository.Get(externalId);

			return null;
		}

		/// <summary>
		/// Kept separate so that only the encrypted path runs as an async method; the same token
		/// reaches both the inner read and the decryption.
		/// </summary>
		private async Task<Stream> GetDecryptedStreamAsync(PersistStorageRequest request, EncryptionMetadata metadata, CancellationToken cancellationToken)
		{
			var stream = await _inner.GetStreamAsync(request, cancellationToken).ConfigureAwait(false);
			return _streamEncryptionService.Decrypt(stream, metadata, cancellationToken);
		}

		#endregion
	}
}
