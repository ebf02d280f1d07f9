/*
 * Reads a ZIP archive whose path comes from the "file" setting and loads address data from its CSV
 * entries. Execute stops early when the repository's IsExists check returns false, when the path
 * is empty, or when the file is absent. The two type tables are read fully into memory and stored
 * through the repository before any other entry is touched. Address, house and hierarchy entries
 * are then streamed line by line and published to the bus in batches of up to 1000 records: all
 * address entries first, then houses, then hierarchy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Processing.Handlers.AddressesLoad;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Addresses.Entities;
using Bsa.Msa.Common.Helpers;

namespace Storage.Server.Processing.Commands;

public sealed class LoadAddressesCommand : ICommand
{
    #region fields

    private readonly string _file;
    /// <summary>
    /// A batch is sent as soon as it holds exactly this many records, so an entry with 2500 lines
    /// yields batches of 1000, 1000 and 500.
    /// </summary>
    private readonly int _batchCount = 1000;

    private readonly IUploadAddressRepository _uploadAddressRepository;
    private readonly IBusManager _bus;
    private readonly ILogger _logger;

    #endregion



    #region .cctor

    public LoadAddressesCommand(ISettings settings, IUploadAddressRepository uploadAddressRepository, 
        ISingleRmqBus bus, ILoggerFactory loggerFactory)
    {
        // The empty default makes Execute return before opening anything when the setting is
        // absent.
        _file = settings.GetAttStrValue("file", string.Empty);
        _uploadAddressRepository = uploadAddressRepository;
        _bus = bus;
        _logger = loggerFactory.CreateLogger<LoadAddressesCommand>();
    }

    #endregion



    #region public functions

    public void Execute()
    {
        // When the repository check is false, nothing is read or published, even if the file
        // setting is filled in.
        if (!_uploadAddressRepository.IsExists())
        {
            _logger.LogInformation("Not need load addresses");

            return;
        }

        if (string.IsNullOrEmpty(_file))
            return;

        if (!File.Exists(_file))
            return;

        // The stream and archive stay open for the whole method because every entry below is
        // opened from this archive.
        using var fileStream = new FileStream(_file, FileMode.Open);
        using var zip = new ZipArchive(fileStream);

        // Both type files must exist; LoadAddresTypes throws otherwise, which aborts before any
        // element batch is published.
        var addrTypes = LoadAddresTypes("AddressTypes.csv", zip);
        var houseTypes = LoadAddresTypes("HouseTypes.csv", zip);

        _uploadAddressRepository.AddAddrTypes(addrTypes);
        _uploadAddressRepository.AddHouseTypes(houseTypes);

        // Matches entries such as Address01.csv; Regex.Match searches anywhere in the name, so a
        // longer name that contains the pattern is also picked up.
        var files = zip
            .Entries
            .Where(x => Regex.Match(x.Name, @"Address\d\d.csv").Success)
            .ToList();

        // Each entry is streamed on its own, so a batch never mixes lines from two entries and
        // every entry flushes its own tail.
        foreach (var file in files)
            LoadAddressElements(file, zip, items =>
            {
                _bus.Publish(new PersistAddressMessage {
                    Elements = items
                });
            });

        files = zip
            .Entries
            .Where(x => Regex.Match(x.Name, @"Houses\d\d.csv").Success)
            .ToList();

        foreach (var file in files)
            LoadAddressElements(file, zip, items =>
            {
                _bus.Publish(new PersistHouseMessage
                {
                    Elements = items
                });
            });

        files = zip
            .Entries
            .Where(x => Regex.Match(x.Name, @"Hierarchy\d\d.csv").Success)
            .ToList();

        foreach (var file in files)
            LoadHierarchy(file, zip, items =>
            {
                _bus.Publish(new PersistAddressRelationMessage
                {
                    Elements = items
                });
            });
    }

    #endregion



    #region private functions

    /// <summary>
    /// Every line, including the first, is parsed as id;name;level;short name. A non-numeric id or
    /// level throws FormatException, and a line with fewer than four fields throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static List<AddressType> LoadAddresTypes(string fileName, ZipArchive zip)
    {
        // The name must match exactly and case-sensitively; ZipArchiveEntry.Name holds only the
        // file name, without any folder path inside the archive.
        var file = zip.Entries.FirstOrDefault(x => x.Name == fileName);

        if (file == null)
            throw new Exception($"Archive dosn't contain file {fileName}");

        var addrTypes = new List<AddressType>();

        using var streamReader = new StreamReader(file.Open());

        string line;
        while ((line = streamReader.ReadLine()) != null)
        {
            var fields = line.Split(';');

            var addrType = new AddressType
            {
                Id = int.Parse(fields[0]),
                Name = fields[1],
                Level = int.Parse(fields[2]),
                ShortName = fields[3],
            };

            addrTypes.Add(addrType);
        }

        return addrTypes;
    }

    /// <summary>
    /// Columns are level;type id;actual;active;parent id;object id;name;post index. An empty level
    /// or type id becomes null, and the flags must parse with bool.Parse. A bad line throws out of
    /// Execute after earlier batches have already been published.
    /// </summary>
    private void LoadAddressElements(ZipArchiveEntry file, ZipArchive zip, Action<List<AddressElement>> send)
    {
        var items = new List<AddressElement>();

        using var streamReader = new StreamReader(file.Open());
        string line;
        while ((line = streamReader.ReadLine()) != null)
        {
            try
            {
                var fields = line.Split(';');

                var addrElement = new AddressElement
                {
                    Level = !string.IsNullOrEmpty(fields[0]) ? int.Parse(fields[0]) : default(int?),
                    TypeId = !string.IsNullOrEmpty(fields[1]) ? int.Parse(fields[1]) : default(int?),
                    IsActual = bool.Parse(fields[2]),
                    IsActive = bool.Parse(fields[3]),
                    ParentId = long.Parse(fields[4]),
                    ObjectId = long.Parse(fields[5]),
                    Name = fields[6],
                    PostIndex = fields[7],
                };

                items.Add(addrElement);
            }
            catch (Exception)
            {
                throw;
            }

            // The count is checked right after each add, so a batch never grows past _batchCount.
            if (items.Count != _batchCount)
                continue;

            send(items);

            // A new list is started instead of clearing the old one, so the list already passed to
            // send keeps its contents.
            items = new List<AddressElement>();
        }

        // финализируем
        if (items.FastAny())
            send(items);
    }

    /// <summary>
    /// Columns are parent id;object id;object type. Enum.Parse accepts either a member name
    /// (case-sensitive) or a numeric value.
    /// </summary>
    private void LoadHierarchy(ZipArchiveEntry file, ZipArchive zip, Action<List<AddressRelation>> send)
    {
        var items = new List<AddressRelation>();

        using var streamReader = new StreamReader(file.Open());
        string line;
        while ((line = streamReader.ReadLine()) != null)
        {
            var fields = line.Split(';');

            var addressRelation = new AddressRelation
            {
                ParentId = long.Parse(fields[0]),
                ObjectId = long.Parse(fields[1]),
                ObjectType = Enum.Parse<AddressObjType>(fields[2]),
            };

            items.Add(addressRelation);

            if (items.Count != _batchCount)
                continue;

            send(items);

            items = new List<AddressRelation>();
        }

        // финализируем
        if (items.FastAny())
            send(items);
    }

    #endregion



    #region IDispose implementation

    public void Dispose()
    {
    }

    #endregion
}
