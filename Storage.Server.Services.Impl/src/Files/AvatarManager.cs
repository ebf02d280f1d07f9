/*
 * Serves avatar images from repository records whose Json maps size keys such as Pic144 or
 * PicSource to external storage ids. GetData picks the requested size and reads the file from the
 * default external storage under the avatar storage name. It copies the file into a MemoryStream
 * and caches the bytes under the given key. The entity overload of GetAvatar reads that cache
 * before loading; ClearCache empties it and Dispose disposes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal.Avatars;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;

namespace Storage.Server.Services.Impl.Files;

public sealed class AvatarManager : IAvatarManager
{
    private readonly IExternalStorageFactory _storageFactory;
    private readonly IAvatarsRepository _avatarsRepository;
    private readonly string[] _avatarSizes;
    private readonly ILogger _logger;
    private readonly Cache<string, byte[]> _cacheAvatars = new Cache<byte[]>();

    public AvatarManager(ILoggerFactory loggerFactory, IExternalStorageFactory storageFactory, IAvatarsRepository avatarsRepository)
    {
        _logger = loggerFactory.CreateLogger<IAvatarManager>();
        _storageFactory = storageFactory;
        _avatarsRepository = avatarsRepository;
        // Only these four sizes are honoured; GetData maps any other numPhoto to 144.
        _avatarSizes = new[] { "Pic1024", "Pic512", "Pic144", "Pic96" };
    }

    /// <summary>
    /// Unlike the entity overload, this one always loads through GetData and never reads the cache
    /// first.
    /// </summary>
    public AvatarData? GetAvatar(long userId, int numPhoto)
    {
        var key = GetKey(userId, AvatarType.User, numPhoto);

        var data = _avatarsRepository.GetByUser(userId);
        if (data != null)
        {
            return GetData(numPhoto, data, key);
        }
        
        return null;
    }

    public AvatarData? GetAvatar(long entityId, AvatarType avatarType, int numPhoto)
    {
        var key = GetKey(entityId, avatarType, numPhoto);
        // The repository is queried even on a cache hit, so the returned AvatarData pairs the
        // cached bytes with the current record, which may then be null.
        var bytes = _cacheAvatars[key];
        var data = _avatarsRepository.GetEntity(entityId, avatarType);
        if (bytes != null)
        {
            return new AvatarData { Avatar = data, Stream = new MemoryStream(bytes) };
        }

        if (data == null)
        {
            _logger.LogWarning("Avatar not found {Id}; {AvatarType}; {NumPhoto}", entityId, avatarType, numPhoto);
            return null;
        }
        
        return GetData(numPhoto, data, key);
    }

    /// <summary>
    /// For example, id 42 with AvatarType.User and numPhoto 144 gives "avatar_42_User_144".
    /// </summary>
    private static string GetKey(long id, AvatarType avatarType, long numPhoto)
    {
        return $"avatar_{id}_{avatarType}_{numPhoto}";
    }

    private AvatarData? GetAvatarContact(long id, int numPhoto)
    {
        var key = GetKey(id, AvatarType.Contact, numPhoto);

        var data = _avatarsRepository.GetByContact(id);
        if (data != null)
        {
            return GetData(numPhoto, data, key);
        }
        
        return null;
    }

    public List<AvatarData> GetAvatarContacts(IEnumerable<long> ids)
    {
        var byContact = _avatarsRepository.GetByContact(ids);
        // Only the first record for each contact is used. Because Parallel.ForEach fills a
        // ConcurrentBag, the order of the returned list is unspecified.
        var items = byContact.GroupBy(x => x.ContactId);
        var result = new ConcurrentBag<AvatarData>();
        Parallel.ForEach(items, avatar =>
        {
            // An exception for one contact is swallowed, so processing of the other contacts
            // continues.
            try
            {
                var item = avatar.FirstOrDefault();
                if (item == null)
                {
                    return;
                }
                // FileSize fills the numPhoto slot of the cache key, while GetData is called with
                // 0, which it maps to size 144.
                var key = GetKey(item.ContactId, AvatarType.Contact, item.FileSize);
                var data = GetData(0, item, key);
                if (data?.Stream != null)
                {
                    result.Add(data);
                    var bytes = new byte[data.Stream.Length];
                    data.Stream.ReadAsync(bytes, 0, bytes.Length).Wait();
                    data.Base64 = Convert.ToBase64String(bytes);
                }
            }
            catch (Exception)
            {
                //ignored 
            }
        });
        
        return result.ToList();
    }
    
    private AvatarData? GetAvatarByImageId(long imageId, int numPhoto)
    {
        var data = _avatarsRepository.Get(imageId);
        if (data != null)
        {
            // A fresh Guid is used as the cache key, so bytes cached here never match a
            // GetKey-based lookup.
            var key = Guid.NewGuid().ToString();
            return GetData(numPhoto, data, key);
        }
        
        return null;
    }

    private IEnumerable<string?>? GetAvatarExternalIds(long userId)
    {
        var user = _avatarsRepository.GetByUser(userId);
        if (user == null)
        {
            return null;
        }

        var deserialized = JsonConvert.DeserializeObject<Dictionary<string, string>>(user.Json);
        if (deserialized == null)
        {
            return null;
        }

        // PicSource and any other key outside _avatarSizes are left out.
        return deserialized
            .Where(x => _avatarSizes.Contains(x.Key))
            .Select(x => x.Value);
    }
    
    private AvatarData? GetData(int numPhoto, AvatarEntity avatar, string? key)
    {
        // For example, numPhoto 200 finds no "Pic200" and becomes 144, while 512 stays 512.
        if (_avatarSizes == null || Array.IndexOf(_avatarSizes, $"Pic{numPhoto}") == -1)
        {
            numPhoto = 144;
        }

        if (string.IsNullOrEmpty(avatar?.Json))
        {
            _logger.LogWarning("Avatar json is null or empty {AvatarId}", avatar?.Id);
            return null;
        }

        var result = new AvatarData
        {
            Avatar = avatar
        };

        var deserialized = JsonConvert.DeserializeObject<Dictionary<string, string>>(avatar.Json);
        if (deserialized == null)
        {
            _logger.LogWarning("Avatar Deserialized json is null or empty {AvatarId}", avatar.Id);
            return null;
        }

        // A missing size falls back to PicSource; if that is also absent or empty, the method
        // returns null.
        if (!deserialized.TryGetValue($"Pic{numPhoto}", out string? item))
        {
            _logger.LogWarning("Avatar item not found {AvatarId};", avatar.Id);
            deserialized.TryGetValue("PicSource", out item);
        }
        
        if(string.IsNullOrEmpty(item))
        {
            return null;
        }
        
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Found avatar {AvatarId}; {AvatarContactId} ;{Item}", avatar.Id, avatar.ContactId, item);
        }

        // Blocks on GetDefaultAsync through Result. If the storage or its stream is null, result
        // is still returned with only Avatar set.
        var sourceStream = _storageFactory
            .GetDefaultAsync()
            .Result?
            .GetStream(new PersistStorageRequest { ExternalId = item, StorageName = FileStorageConsts.Avatar })!;

        if (sourceStream != null)
        {
            result.Stream = sourceStream;
            var stream = new MemoryStream();
            // The source stream is disposed after copying. The bytes are cached, and the caller
            // receives a separate MemoryStream rewound to position 0.
            using (sourceStream)
            {
                result.Stream.CopyTo(stream);
            }
            _cacheAvatars.SetValue(key!, stream.ToArray(), 120);
            stream.Position = 0;
            result.Stream = stream;
        }

        return result;
    }
    
    /// <summary>
    /// Reads repository metadata only, with no storage or cache access; each entry's Id is the
    /// entity's ContactId.
    /// </summary>
    public IEnumerable<AvatarMetadata?> GetAvatarsInfo(IEnumerable<long> entityIds, AvatarType avatarType)
    {
        var list = new List<AvatarMetadata>();
        var entities = _avatarsRepository.GetEntities(entityIds, avatarType);
        foreach (var item in entities)
        {
            list.Add(new AvatarMetadata
                     {
                         Id = item.ContactId,
                         Avatar = item
                     });
        }

        return list;
    }

    public void ClearCache()
    {
        _cacheAvatars.Clear();
    }

    public void Dispose()
    {
        _cacheAvatars?.Dispose();
    }
}
