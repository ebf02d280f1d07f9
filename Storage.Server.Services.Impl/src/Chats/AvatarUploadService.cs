using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SkiaSharp;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal.Avatars;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Chats;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Chats;

/// <summary>
/// Stores avatar pictures the way <see cref="IAvatarManager"/> reads them: the source image and its
/// copies scaled to 1024, 512, 144 and 96 pixels go to the default file storage ("Avatar"), their
/// storage ids to the avatar's Json ("PicSource", "Pic1024" ...), and each entity is linked to the
/// avatar; users and contacts get its id as their photo.
/// </summary>
public sealed class AvatarUploadService : IAvatarUploadService
{
    private const string SourceKey = "PicSource";
    private static readonly int[] Sizes = { 1024, 512, 144, 96 };

    private readonly IExternalStorageFactory _storageFactory;
    private readonly IAvatarsRepository _avatarsRepository;
    private readonly IUserService _userService;
    private readonly IContactRepository _contactRepository;
    private readonly IAvatarManager _avatarManager;
    private readonly ILogger<AvatarUploadService> _logger;

    public AvatarUploadService(IExternalStorageFactory storageFactory, IAvatarsRepository avatarsRepository,
        IUserService userService, IContactRepository contactRepository, IAvatarManager avatarManager,
        ILogger<AvatarUploadService> logger)
    {
        _storageFactory = storageFactory;
        _avatarsRepository = avatarsRepository;
        _userService = userService;
        _contactRepository = contactRepository;
        _avatarManager = avatarManager;
        _logger = logger;
    }

    /// <summary>
    /// Stores the picture and makes it the avatar of every entity of the request, replacing the
    /// avatar each had; returns the new avatar's id.
    /// </summary>
    public long UploadAvatar(AvatarUpdateData file)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (file.FileStream == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Avatar file is empty");
        }

        var entities = file.Entities?.Where(x => x != null).ToList() ?? new List<PersistAvatarEntity>(0);
        var source = ReadAll(file.FileStream);
        if (source.Length == 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Avatar file is empty");
        }

        var storage = _storageFactory.GetDefaultAsync().GetAwaiter().GetResult()
                      ?? throw new ApiException(ApiStatusCode.Error, "Default storage is not initialized");

        var mimeType = string.IsNullOrWhiteSpace(file.MimeType) ? "image/jpeg" : file.MimeType.Trim().ToLowerInvariant();
        var baseId = Guid.NewGuid().ToString("N");
        var pictures = new Dictionary<string, string>
        {
            [SourceKey] = Save(storage, $"{baseId}_source", source)
        };

        foreach (var (size, bytes) in Scale(source, mimeType, baseId))
        {
            pictures[$"Pic{size}"] = Save(storage, $"{baseId}_{size}", bytes);
        }

        var first = entities.FirstOrDefault();
        var avatarId = _avatarsRepository.Add(new AvatarsData
        {
            EntityId = first?.Id ?? 0,
            Type = first?.Type ?? AvatarType.User,
            FileName = file.FileName,
            ExternalId = string.IsNullOrWhiteSpace(file.OriginalFileStorageId) ? baseId : file.OriginalFileStorageId,
            MimeType = mimeType,
            FileSize = file.ContentLength > 0 ? file.ContentLength : source.Length,
            Json = JsonConvert.SerializeObject(pictures)
        });

        var previous = CollectAvatars(entities);
        foreach (var entity in entities)
        {
            _avatarsRepository.DeleteRelation(entity);
            _avatarsRepository.AddRelation(new AvatarsDataRelation
            {
                AvatarId = avatarId,
                EntityId = entity.Id,
                Type = entity.Type
            });
            SetPhoto(entity, avatarId);
        }

        previous.Remove(avatarId);
        RemoveUnlinked(previous.Values);
        _avatarManager.ClearCache();
        return avatarId;
    }

    /// <summary>
    /// Unlinks the entities from their avatars and clears their photo; an avatar left linked to
    /// nothing is removed with its stored pictures.
    /// </summary>
    public void DeleteAvatar(IEnumerable<PersistAvatarEntity> entities)
    {
        var list = entities?.Where(x => x != null).ToList();
        if (list == null || list.Count == 0)
        {
            return;
        }

        var avatars = CollectAvatars(list);
        foreach (var entity in list)
        {
            _avatarsRepository.DeleteRelation(entity);
            SetPhoto(entity, null);
        }

        RemoveUnlinked(avatars.Values);
        _avatarManager.ClearCache();
    }

    /// <summary> The avatars the entities are linked to now, by id. </summary>
    private Dictionary<long, AvatarEntity> CollectAvatars(IEnumerable<PersistAvatarEntity> entities)
    {
        var avatars = new Dictionary<long, AvatarEntity>();
        foreach (var entity in entities)
        {
            foreach (var avatar in _avatarsRepository.GetEntities(entity.Id, entity.Type) ?? Enumerable.Empty<AvatarEntity>())
            {
                avatars[avatar.Id] = avatar;
            }
        }

        return avatars;
    }

    /// <summary>
    /// Removes, with their stored pictures, those of the avatars that no entity is linked to any
    /// more; an avatar still linked to another entity (a user's contact, say) is kept.
    /// </summary>
    private void RemoveUnlinked(IEnumerable<AvatarEntity> avatars)
    {
        var orphans = avatars.Where(x => _avatarsRepository.Get(x.Id) == null).ToList();
        if (orphans.Count > 0)
        {
            DeletePictures(orphans);
            _avatarsRepository.DeleteAvatars(orphans.Select(x => x.Id).ToList());
        }
    }

    private void SetPhoto(PersistAvatarEntity entity, long? avatarId)
    {
        switch (entity.Type)
        {
            case AvatarType.User:
                _userService.UpdateAvatar(entity.Id, avatarId);
                break;
            case AvatarType.Contact:
                _contactRepository.UpdateAvatar(entity.Id, avatarId);
                break;
        }
    }

    private static string Save(IPersistFileStorageService storage, string externalId, byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        return storage.Save(new PersistStorageRequest
        {
            ExternalId = externalId,
            StorageName = FileStorageConsts.Avatar,
            Stream = stream
        });
    }

    /// <summary>
    /// The picture scaled (keeping its proportions, never enlarged) so its longer side is each of
    /// the sizes, in the source's format (PNG for formats Skia does not write); none when the bytes
    /// are no image Skia can read, in which case readers fall back to the source picture.
    /// </summary>
    private IEnumerable<(int Size, byte[] Bytes)> Scale(byte[] source, string mimeType, string baseId)
    {
        var result = new List<(int, byte[])>(Sizes.Length);
        try
        {
            using var bitmap = SKBitmap.Decode(source);
            if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0)
            {
                _logger.LogWarning("Avatar {AvatarId} ({MimeType}) is not a readable image; only the source is stored", baseId, mimeType);
                return result;
            }

            var format = mimeType switch
            {
                "image/jpeg" or "image/jpg" => SKEncodedImageFormat.Jpeg,
                "image/webp" => SKEncodedImageFormat.Webp,
                _ => SKEncodedImageFormat.Png
            };

            foreach (var size in Sizes)
            {
                var scale = Math.Min(1d, (double)size / Math.Max(bitmap.Width, bitmap.Height));
                var width = Math.Max(1, (int)Math.Round(bitmap.Width * scale));
                var height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));

                using var resized = bitmap.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKCubicResampler.Mitchell));
                if (resized == null)
                {
                    continue;
                }

                using var image = SKImage.FromBitmap(resized);
                using var data = image.Encode(format, 90);
                if (data != null)
                {
                    result.Add((size, data.ToArray()));
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Avatar {AvatarId} could not be scaled; only the source is stored", baseId);
        }

        return result;
    }

    private void DeletePictures(IEnumerable<AvatarEntity> avatars)
    {
        var storage = _storageFactory.GetDefaultAsync().GetAwaiter().GetResult();
        if (storage == null)
        {
            return;
        }

        foreach (var avatar in avatars)
        {
            Dictionary<string, string> pictures;
            try
            {
                pictures = string.IsNullOrEmpty(avatar.Json)
                    ? null
                    : JsonConvert.DeserializeObject<Dictionary<string, string>>(avatar.Json);
            }
            catch (JsonException e)
            {
                _logger.LogWarning(e, "Avatar {AvatarId} has unreadable Json", avatar.Id);
                continue;
            }

            foreach (var externalId in pictures?.Values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct() ?? Enumerable.Empty<string>())
            {
                storage.Delete(new PersistStorageRequest { ExternalId = externalId, StorageName = FileStorageConsts.Avatar });
            }
        }
    }

    private static byte[] ReadAll(Stream stream)
    {
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }

        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
