/*
 * Wraps the AWS SDK S3 client for creating clients, reading object size, uploading streams and
 * copying objects inside one bucket. UploadAsync picks a single PUT or a multipart upload from the
 * stream's length. CopyAsync picks a server-side CopyObject or a part-by-part copy from a size the
 * caller passes. Both multipart paths follow the same order: initiate, send parts one after
 * another, then complete with the collected ETags. On any exception they abort the upload and
 * rethrow.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.FileStorages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.FileStorages
{
    /// <summary>
    /// Общие примитивы для работы с S3-клиентом: создание с настройками,
    /// потоковый PUT, multipart-upload, копия объекта.
    /// </summary>
    internal static class S3StorageHelper
    {
        /// <summary>Объекты меньше этого размера заливаются одним PUT-ом.</summary>
        internal const long MultipartThreshold = 20 * 1024 * 1024;
        /// <summary>Размер части multipart-upload (≥ разрешённого S3 минимума в 5&nbsp;MB).</summary>
        internal const int UploadPartSize = 8 * 1024 * 1024;
        /// <summary>Верхняя граница одиночного/CopyObject (S3 ограничение).</summary>
        internal const long MaxSingleCopySize = 5L * 1024 * 1024 * 1024;
        /// <summary>Размер части в multipart-copy.</summary>
        internal const long CopyPartSize = 512L * 1024 * 1024;

        /// <summary>Создаёт клиент с заранее сконфигурированными параметрами, не затрагивая операции.</summary>
        public static AmazonS3Client CreateClient(IS3Settings settings)
        {
            // Rejecting null here means no credentials or region lookup happens on missing
            // settings.
            ArgumentNullException.ThrowIfNull(settings);

            var credentials = new BasicAWSCredentials(settings.Key, settings.Secret);
            var regionEndpoint = Amazon.RegionEndpoint.GetBySystemName(settings.SystemName);

            // With no custom Url the client uses the regional AWS endpoint and no extra config.
            if (string.IsNullOrEmpty(settings.Url))
                return new AmazonS3Client(credentials, regionEndpoint);

            // ForcePathStyle puts the bucket name in the URL path instead of the host name.
            // AuthenticationRegion makes signatures use SystemName even though ServiceURL
            // overrides the endpoint.
            var config = new AmazonS3Config
            {
                RegionEndpoint = regionEndpoint,
                ServiceURL = settings.Url,
                ForcePathStyle = true,
                AuthenticationRegion = settings.SystemName,
                HttpClientFactory = new S3HttpClientFactory()
            };

            return new AmazonS3Client(credentials, config);
        }

        /// <summary>Возвращает размер объекта в байтах или <c>null</c>, если его нет.</summary>
        public static async Task<long?> TryGetSizeAsync(IAmazonS3 client, string bucket, string key,
            CancellationToken cancellationToken)
        {
            try
            {
                // A metadata (HEAD) request reads only headers, so no object body is downloaded.
                var meta = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                {
                    BucketName = bucket,
                    Key = key
                }, cancellationToken).ConfigureAwait(false);

                return meta.Headers.ContentLength;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Only 404 maps to null; any other error, such as 403, propagates to the caller.
                return null;
            }
        }

        /// <summary>Отправляет поток на сервер: для маленьких объектов одним PUT, для больших — multipart.</summary>
        public static async Task UploadAsync(IAmazonS3 client, string bucket, string key, Stream stream,
            ILogger? logger, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);

            // Отправка в multipart, если размер неизвестен (нет CanSeek) или заведомо больше порога.
            if (stream.CanSeek && stream.Length < MultipartThreshold)
            {
                // Example: a seekable 5 MiB stream goes here as one PUT, but exactly 20 MiB fails
                // the strict less-than and goes multipart. Length is the whole stream, not what
                // remains after Position.
                await PutAsync(client, bucket, key, stream, cancellationToken).ConfigureAwait(false);
                return;
            }

            // Non-seekable streams always land here because their length cannot be read. Example:
            // a seekable 30 MiB stream becomes parts of 8, 8, 8 and 6 MiB.
            await MultipartUploadAsync(client, bucket, key, stream, logger, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>Копирует объект на сервере: одним вызовом при малом размере, иначе multipart-copy.</summary>
        public static async Task CopyAsync(IAmazonS3 client, string bucket, string sourceKey,
            string destinationKey, long size, ILogger? logger, CancellationToken cancellationToken)
        {
            // The size comes from the caller and is not re-read from S3. Below 5 GiB a single
            // CopyObject within the same bucket is enough.
            if (size < MaxSingleCopySize)
            {
                var request = new CopyObjectRequest
                {
                    SourceBucket = bucket,
                    SourceKey = sourceKey,
                    DestinationBucket = bucket,
                    DestinationKey = destinationKey
                };
                await client.CopyObjectAsync(request, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The UploadId returned here ties every following CopyPart, Complete and Abort call to
            // this destination object.
            var initiate = await client.InitiateMultipartUploadAsync(new InitiateMultipartUploadRequest
            {
                BucketName = bucket,
                Key = destinationKey
            }, cancellationToken).ConfigureAwait(false);

            try
            {
                var parts = new List<PartETag>();
                var partNumber = 1;
                // Example: size = 5 GiB + 100 MiB gives 11 parts, ten of 512 MiB and a final one
                // of 100 MiB.
                for (var firstByte = 0L; firstByte < size; firstByte += CopyPartSize)
                {
                    // S3 byte ranges are inclusive, hence the -1. Math.Min clips the last range so
                    // it ends at size - 1.
                    var copyRequest = new CopyPartRequest
                    {
                        SourceBucket = bucket,
                        SourceKey = sourceKey,
                        DestinationBucket = bucket,
                        DestinationKey = destinationKey,
                        UploadId = initiate.UploadId,
                        PartNumber = partNumber,
                        FirstByte = firstByte,
                        LastByte = Math.Min(firstByte + CopyPartSize, size) - 1
                    };
                    // Parts are copied on the server one at a time, so no object data passes
                    // through this process.
                    var copyResponse = await client.CopyPartAsync(copyRequest, cancellationToken)
                        .ConfigureAwait(false);
                    parts.Add(new PartETag
                    {
                        PartNumber = partNumber,
                        ETag = copyResponse.ETag
                    });
                    partNumber++;
                }

                await CompleteAsync(client, bucket, destinationKey, initiate.UploadId, parts, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Any failure, cancellation included, aborts the upload so that no unfinished
                // parts stay stored. The bare throw keeps the original exception and its stack.
                await AbortQuietlyAsync(client, bucket, destinationKey, initiate.UploadId, logger).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>Возвращает содержимое потока, предварительно сбросив позицию в <c>0</c> (если возможно).</summary>
        public static byte[]? ReadAllBytes(Stream? stream)
        {
            // A null stream gives null rather than an empty array.
            if (stream == null) return null;
            // Rewinding matters for the CopyTo branch; a non-seekable stream is read from its
            // current position.
            if (stream.CanSeek) stream.Position = 0;
            // MemoryStream.ToArray returns the whole content regardless of Position.
            if (stream is MemoryStream ms) return ms.ToArray();
            // This copy is synchronous and holds the full content in memory.
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        private static async Task PutAsync(IAmazonS3 client, string bucket, string key, Stream stream,
            CancellationToken cancellationToken)
        {
            // UseChunkEncoding = false sends the body without aws-chunked signing. AutoCloseStream
            // = false leaves the stream open, so the caller still owns it after the PUT.
            var request = new PutObjectRequest
            {
                InputStream = stream,
                BucketName = bucket,
                Key = key,
                UseChunkEncoding = false,
                AutoCloseStream = false
            };
            await client.PutObjectAsync(request, cancellationToken).ConfigureAwait(false);
        }

        private static async Task MultipartUploadAsync(IAmazonS3 client, string bucket, string key,
            Stream stream, ILogger? logger, CancellationToken cancellationToken)
        {
            var initiate = await client.InitiateMultipartUploadAsync(new InitiateMultipartUploadRequest
            {
                BucketName = bucket,
                Key = key
            }, cancellationToken).ConfigureAwait(false);

            try
            {
                var parts = new List<PartETag>();
                // One 8 MiB buffer is reused for every part, so memory use does not grow with the
                // stream's size.
                var buffer = new byte[UploadPartSize];
                var partNumber = 1;
                int read;
                // The loop ends when ReadBlockAsync returns 0 at end of stream. Because that
                // method fills the buffer fully, every part except the last is exactly
                // UploadPartSize.
                while ((read = await ReadBlockAsync(stream, buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // This MemoryStream wraps the buffer without copying it. The next iteration
                    // may overwrite the buffer only because UploadPartAsync has already been
                    // awaited.
                    using var partStream = new MemoryStream(buffer, 0, read, writable: false);
                    var partRequest = new UploadPartRequest
                    {
                        BucketName = bucket,
                        Key = key,
                        UploadId = initiate.UploadId,
                        PartNumber = partNumber,
                        InputStream = partStream,
                        PartSize = read,
                        UseChunkEncoding = false
                    };
                    var partResponse = await client.UploadPartAsync(partRequest, cancellationToken)
                        .ConfigureAwait(false);
                    parts.Add(new PartETag
                    {
                        PartNumber = partNumber,
                        ETag = partResponse.ETag
                    });
                    partNumber++;
                }

                // S3 запрещает завершать multipart с пустым списком частей.
                // Такое возможно, если исходный поток оказался пустым:
                // отменяем инициированный upload и делаем обычный PUT пустого объекта.
                if (parts.Count == 0)
                {
                    // Aborting first leaves no pending upload behind the empty PUT.
                    await AbortQuietlyAsync(client, bucket, key, initiate.UploadId, logger).ConfigureAwait(false);
                    using var empty = new MemoryStream();
                    await PutAsync(client, bucket, key, empty, cancellationToken).ConfigureAwait(false);
                    return;
                }

                // The object becomes visible under the key only after Complete succeeds.
                await CompleteAsync(client, bucket, key, initiate.UploadId, parts, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // As in CopyAsync: abort the upload, then rethrow the original exception.
                await AbortQuietlyAsync(client, bucket, key, initiate.UploadId, logger).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>Читает блок фиксированного размера или меньше, если поток закончился.</summary>
        private static async Task<int> ReadBlockAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            var total = 0;
            while (total < buffer.Length)
            {
                // ReadAsync may return fewer bytes than asked even before the end, so reading
                // continues into the remaining slice. Without this, middle parts could fall under
                // S3's 5 MB minimum part size.
                var count = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), cancellationToken)
                    .ConfigureAwait(false);
                // Zero means end of stream, and the partly filled block is returned as is.
                if (count == 0)
                    break;
                total += count;
            }
            return total;
        }

        private static Task CompleteAsync(IAmazonS3 client, string bucket, string key, string uploadId,
            List<PartETag> parts, CancellationToken cancellationToken)
        {
            // PartETags must list every uploaded part; both callers build it in ascending
            // PartNumber order.
            var request = new CompleteMultipartUploadRequest
            {
                BucketName = bucket,
                Key = key,
                UploadId = uploadId,
                PartETags = parts
            };
            return client.CompleteMultipartUploadAsync(request, cancellationToken);
        }

        private static async Task AbortQuietlyAsync(IAmazonS3 client, string bucket, string key, string uploadId, ILogger? logger)
        {
            try
            {
                // CancellationToken.None lets the abort still be sent when the caller's token is
                // already cancelled, which may be why the catch was reached.
                await client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
                {
                    BucketName = bucket,
                    Key = key,
                    UploadId = uploadId
                }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The failure is only logged and swallowed, so the caller's rethrow surfaces the
                // original error, not the abort error.
                logger?.LogWarning(ex, "S3 multipart upload abort failed. Key:{Key};UploadId:{UploadId}", key,
                    uploadId);
            }
        }
    }
}
